/*
 * Tests the SQL Server database detectors against a local SqlServer.exe process that serves an XML
 * data file written by the test. StartServer writes the file, launches the process on a free port,
 * and fills ConfigInfo with a connection string and a connection result before any detector is
 * created. Each test then calls Check, and sometimes Repair, and reads the data file back through
 * Server, Option and Database to see what the detectors changed. WriteServer can rewrite the file
 * while the process runs, so one test can check several server states in turn. Dispose stops the
 * process after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Kingdee.DeskTool.Detector.Common;
using Xunit;

namespace K3ServiceTool.Tests
{
    /// <summary>
    /// The database detectors against the SQL Server stand-in, started on a free port for each test.
    /// </summary>
    public class DatabaseDetectorTests : MachineTest, IDisposable
    {
        /// <summary>
        /// Version properties shared by most tests; the repair tests rely on it having an Edition
        /// and a ProductLevel as well as the version.
        /// </summary>
        private const string Version2005 =
            "<Property Name='ProductVersion' Value='9.00.5000.00' /><Property Name='Edition' Value='Standard Edition' /><Property Name='ProductLevel' Value='SP4' />";

        /// <summary>
        /// Every option starts at Config 0 and Run 0, so any 1 read back afterwards was set by a
        /// detector.
        /// </summary>
        private const string Options =
            "<Option Name='show advanced options' Minimum='0' Maximum='1' Config='0' Run='0' />" +
            "<Option Name='awe enabled' Minimum='0' Maximum='1' Config='0' Run='0' Advanced='1' />" +
            "<Option Name='max degree of parallelism' Minimum='0' Maximum='64' Config='0' Run='0' Advanced='1' />" +
            "<Option Name='xp_cmdshell' Minimum='0' Maximum='1' Config='0' Run='0' Advanced='1' />";

        /// <summary>
        /// Memory of 4096 MB on an x86 platform. Tests swap the size with Replace, which changes
        /// both Internal and the first number in Character but not the byte count in parentheses.
        /// </summary>
        private const string Memory32Bit4GB =
            "<Msver Name='PhysicalMemory' Internal='4096' Character='4096 (4294967296)' /><Msver Name='Platform' Internal='0' Character='NT INTEL X86' />";

        /// <summary>
        /// Drive C has 1500 MB free and drive D has 51200 MB. AIS2010 has one of its two tables
        /// below 80% scan density, and AIS2011's only table is at 98%. The two AIS databases differ
        /// in recovery model, auto-shrink and auto-update statistics, so each per-database detector
        /// reports one of them as wrong.
        /// </summary>
        private const string Databases =
            "<Drive Name='C' FreeMB='1500' /><Drive Name='D' FreeMB='51200' />" +
            "<Database Name='master' Drive='C' SizeMB='5.25' Recovery='SIMPLE' AutoShrink='0' AutoUpdateStatistics='1' />" +
            "<Database Name='tempdb' Drive='C' SizeMB='8.5' Recovery='SIMPLE' AutoShrink='0' AutoUpdateStatistics='1' />" +
            "<Database Name='AIS2010' Drive='D' SizeMB='1024' Recovery='FULL' AutoShrink='1' AutoUpdateStatistics='0'>" +
            "<Table Name='t_ICItem' ScanDensity='45.5' /><Table Name='t_Voucher' ScanDensity='92' /></Database>" +
            "<Database Name='AIS2011' Drive='D' SizeMB='512' Recovery='BULK_LOGGED' AutoShrink='0' AutoUpdateStatistics='1'>" +
            "<Table Name='t_ICItem' ScanDensity='98' /></Database>";

        /// <summary>
        /// Process handle for the running server. It stays null until StartServer succeeds, which
        /// is why Dispose checks it.
        /// </summary>
        private Process m_server;
        /// <summary>
        /// Path of the XML file the server reads. WriteServer and Server both depend on StartServer
        /// having set it first.
        /// </summary>
        private string m_serverData;

        /// <summary>
        /// The password defaults to the one WriteServer puts in the file, so only a test that
        /// passes another value gets a refused login.
        /// </summary>
        private void StartServer(string content, string password = "K3Server!")
        {
            m_serverData = Path.Combine(Folder, "sqlserver.xml");
            WriteServer(content);
            int port;
            // The data path is quoted so the process still gets one argument if Folder contains
            // spaces. The out port is the free port the process was started on.
            m_server = StartServer(Path.Combine("stubs", "SqlServer"), "SqlServer.exe", out port, "\"" + m_serverData + "\"");
            // Pooling is off so no pooled connection is reused from an earlier test's server on
            // another port.
            ConfigInfo.ConnectString = "Data Source=127.0.0.1," + port + ";User ID=sa;Password=" + password + ";Pooling=false";
            // The connection result is computed once here. The detectors read this flag rather
            // than testing the connection again, which is what the refused-login theory checks.
            ConfigInfo.CanConnectToDataBase = DetectorHost.Program.CanConnect(ConfigInfo.ConnectString);
            // FragDataBases is reset for every test because
            // FragDetectorRebuildsTheIndexesOfFragmentedDatabases sets it partway through.
            ConfigInfo.FragDataBases = "";
        }

        /// <summary>
        /// The stand-in reads its data file at each batch, so a running server sees a rewrite.
        /// </summary>
        private void WriteServer(string content)
        {
            // The root element carries the credentials the server checks logins against, and the
            // content goes inside it unchanged.
            File.WriteAllText(m_serverData, "<SqlServer User='sa' Password='K3Server!'>" + content + "</SqlServer>");
        }

        public void Dispose()
        {
            if (m_server != null)
            {
                Stop(m_server);
            }
        }

        private XElement Server
        {
            // The file is reloaded on every access, so assertions see the changes the server
            // process wrote back after a Repair.
            get { return XDocument.Load(m_serverData).Root; }
        }

        private string Option(string name, string value)
        {
            // Single throws if the option is missing or listed twice, so a detector that dropped
            // or duplicated an option fails the test.
            return (string)Server.Elements("Option").Single(o => (string)o.Attribute("Name") == name).Attribute(value);
        }

        private string Database(string name, string value)
        {
            return (string)Server.Elements("Database").Single(d => (string)d.Attribute("Name") == name).Attribute(value);
        }

        /// <summary>
        /// The {0} slot after /fastdetect takes extra boot switches, such as " /3GB" or " /PAE", or
        /// an empty string for none.
        /// </summary>
        private const string BootIni = "<File Path='C:\\boot.ini'>[boot loader]\ntimeout=30\n[operating systems]\nmulti(0)disk(0)rdisk(0)partition(1)\\WINDOWS=\"Windows Server 2003, Standard\" /fastdetect{0}\n</File>";

        [Fact]
        public void AWEDetectorReadsBootIniAndEnablesAwe()
        {
            StartServer(Version2005 + Options + Memory32Bit4GB + string.Format(BootIni, ""));
            IDetector detector = Detector("DataBase.AWEDetector");

            // With 4096 MB on 32-bit and no boot switches, Check reports AWE as off and offers a
            // repair.
            Assert.EndsWith("没有开启AWE", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.ToDo, detector.RepairMode);
            // xp_cmdshell is still 0 after Check, so whatever Check switched on to read boot.ini
            // was switched back off.
            Assert.Equal("0", Option("xp_cmdshell", "Run"));
            Assert.True(detector.Repair().RepairStatus);
            Assert.Equal("1", Option("awe enabled", "Run"));

            Assert.EndsWith("已开启了AWE。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.CanNotToDo, detector.RepairMode);
            // After Repair and a second Check, xp_cmdshell is back at 0 and only awe enabled stays
            // changed.
            Assert.Equal("0", Option("xp_cmdshell", "Run"));
        }

        [Fact]
        public void AWEDetectorCountsWholeGigabytesOfMemory()
        {
            // Memory becomes 3584 MB and boot.ini carries /3GB, so the first message names the
            // /3GB switch.
            StartServer(Version2005 + Options + Memory32Bit4GB.Replace("4096", "3584") + string.Format(BootIni, " /3GB"));
            IDetector detector = Detector("DataBase.AWEDetector");

            Assert.Equal("SQL Server的操作系统架构为32-bit，内存大小为3584MB，已开启了 /3GB。", Messages(detector.Check()));

            // At 2560 MB, with no boot.ini in the data at all, the detector reports that none of
            // the memory switches is needed.
            WriteServer(Version2005 + Options + Memory32Bit4GB.Replace("4096", "2560"));
            Assert.Equal("SQL Server的操作系统架构为32-bit，内存大小为2560MB，不需要开启/3GB、/PAE、/AWE。", Messages(detector.Check()));
        }

        [Fact]
        public void AWEDetectorTurnsOffOnlyTheCmdShellItTurnedOn()
        {
            // With the awe enabled option removed, Check must fail, and it must still leave
            // xp_cmdshell at 0.
            StartServer(Version2005 + Options.Replace("<Option Name='awe enabled' Minimum='0' Maximum='1' Config='0' Run='0' Advanced='1' />", "") + Memory32Bit4GB + string.Format(BootIni, ""));
            IDetector detector = Detector("DataBase.AWEDetector");

            Assert.False(detector.Check().CheckStatus);
            Assert.Equal("0", Option("xp_cmdshell", "Run"));

            // Here xp_cmdshell and show advanced options already start at 1. After a passing Check
            // they are still 1, so the detector only turns off what it turned on itself.
            string shown = Options.Replace("Name='xp_cmdshell' Minimum='0' Maximum='1' Config='0' Run='0'", "Name='xp_cmdshell' Minimum='0' Maximum='1' Config='1' Run='1'")
                .Replace("Name='show advanced options' Minimum='0' Maximum='1' Config='0' Run='0'", "Name='show advanced options' Minimum='0' Maximum='1' Config='1' Run='1'");
            WriteServer(Version2005 + shown + Memory32Bit4GB + string.Format(BootIni, ""));
            Assert.True(detector.Check().CheckStatus);
            Assert.Equal("1", Option("xp_cmdshell", "Run"));
            Assert.Equal("1", Option("show advanced options", "Run"));
        }

        [Fact]
        public void PAEDetectorFindsThePaeSwitchInBootIni()
        {
            StartServer(Version2005 + Options + Memory32Bit4GB + string.Format(BootIni, " /PAE"));
            IDetector detector = Detector("System.PAEDetector");

            Assert.Equal("SQL Server的操作系统架构为32-bit，内存大小为4096MB，已开启了 /PAE。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.None, detector.RepairMode);
            Assert.Equal("0", Option("xp_cmdshell", "Run"));

            // The rewrite drops the boot.ini file and keeps only a drive C entry, which gives the
            // "BOOT.ini not found" message and the Manual repair mode.
            WriteServer(Version2005 + Options + Memory32Bit4GB + "<Drive Name='C' FreeMB='1' />");
            Assert.Equal("没有找到启动操作系统的配置文件'BOOT.ini'。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.Manual, detector.RepairMode);

            // A 10.50 product version gives the same /PAE message as 9.00, and xp_cmdshell is
            // again left at 0.
            WriteServer(Version2005.Replace("9.00.5000.00", "10.50.1600.1") + Options + Memory32Bit4GB + string.Format(BootIni, " /PAE"));
            Assert.Equal("SQL Server的操作系统架构为32-bit，内存大小为4096MB，已开启了 /PAE。", Messages(detector.Check()));
            Assert.Equal("0", Option("xp_cmdshell", "Run"));
        }

        [Fact]
        public void AutoShrinkDetectorTurnsAutoShrinkOff()
        {
            StartServer(Version2005 + Databases);
            IDetector detector = Detector("DataBase.AutoShrinkDetector");

            // Only AIS2010 has AutoShrink='1'. The system databases master and tempdb are left out
            // of the report.
            Assert.Equal("数据库 [AIS2010] 的自动收缩属性已启用，建议取消。\n数据库 [AIS2011] 未启用自动收缩属性。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.ToDo, detector.RepairMode);
            detector.Repair();
            Assert.Equal("0", Database("AIS2010", "AutoShrink"));

            // Once both databases pass, their names are joined into one bracket with ", " instead
            // of one line each.
            Assert.Equal("数据库 [AIS2010, AIS2011] 未启用自动收缩属性。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.NoToDo, detector.RepairMode);
        }

        [Fact]
        public void AutoUpdateStatisticsDetectorTurnsItOn()
        {
            StartServer(Version2005 + Databases);
            IDetector detector = Detector("DataBase.AutoUpdateStatisticsDetector");

            Assert.Contains("数据库 [AIS2010] 未启用自动更新统计信息属性", Messages(detector.Check()));
            detector.Repair();
            Assert.Equal("1", Database("AIS2010", "AutoUpdateStatistics"));

            Assert.Equal("数据库 [AIS2010, AIS2011] 的自动更新统计信息属性已启用。", Messages(detector.Check()));
        }

        [Fact]
        public void FragDetectorRebuildsTheIndexesOfFragmentedDatabases()
        {
            StartServer(Version2005 + Databases);
            IDetector detector = Detector("DataBase.FragDetector");

            // In AIS2010, one of two tables is below 80% scan density, which gives 50% and is
            // above the 30% limit. In AIS2011, no table is below 80%, so no rebuild is needed.
            Assert.Equal("数据库 [AIS2010] 目前扫描密度低于80%的表占50%，建议重建索引。\n数据库 [AIS2011] 扫描密度低于80%的表没有超过30%，不需要重建索引。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.Server, detector.RepairMode);
            Assert.True(detector.Repair().RepairStatus);
            // After Repair, every table under AIS2010 reads 100. Table elements are matched to
            // their database through their parent element.
            Assert.All(Server.Descendants("Table").Where(t => t.Parent.Attribute("Name").Value == "AIS2010"), t => Assert.Equal("100", (string)t.Attribute("ScanDensity")));

            // Setting FragDataBases to AIS2010 limits the next Check to that database, so AIS2011
            // no longer appears in the message.
            ConfigInfo.FragDataBases = "AIS2010";
            Assert.Equal("数据库 [AIS2010] 扫描密度低于80%的表没有超过30%，不需要重建索引。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.No, detector.RepairMode);
        }

        [Fact]
        public void K3DBDiskDetectorReportsDatabaseAndDiskSizes()
        {
            // The name containing an apostrophe is written with double quotes in the XML. It
            // checks that such a name reaches the report unchanged.
            StartServer(Version2005 + Databases + "<Database Name=\"AIS'2012\" Drive='C' SizeMB='256' />");

            // Sizes are scaled by 1024 and shown with two decimals. 1024 MB gives 1.00 GB, D's
            // 51200 MB free gives 50.00 GB, 512 MB stays 512.00 MB, and C's 1500 MB free gives
            // 1500/1024 = 1.4648, shown as 1.46 GB.
            Assert.Equal("数据库[AIS2010]所占空间为1.00 GB，所在磁盘剩余空间为50.00 GB。\n数据库[AIS2011]所占空间为512.00 MB，所在磁盘剩余空间为50.00 GB。\n数据库[AIS'2012]所占空间为256.00 MB，所在磁盘剩余空间为1.46 GB。",
                Messages(Detector("DataBase.K3DBDiskDetector").Check()));
        }

        [Fact]
        public void ParallelismDetectorTurnsParallelismOff()
        {
            StartServer(Version2005 + Options + "<Msver Name='ProcessorCount' Internal='4' Character='4' />");
            IDetector detector = Detector("DataBase.ParallelismDetector");

            // The server has 4 processors and max degree of parallelism is 0, so Check recommends
            // turning parallelism off.
            Assert.Equal("SQL Server的CPU个数为4，建议取消并行。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.Server, detector.RepairMode);
            Assert.True(detector.Repair().RepairStatus);
            // Repair leaves max degree of parallelism at 1 and show advanced options back at 0.
            Assert.Equal("1", Option("max degree of parallelism", "Run"));
            Assert.Equal("0", Option("show advanced options", "Run"));

            Assert.Equal("SQL Server的CPU个数为4，没有启用并行。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.No, detector.RepairMode);
        }

        [Fact]
        public void RecoveryDetectorSetsFullAndBulkLoggedDatabasesSimple()
        {
            StartServer(Version2005 + Databases);
            IDetector detector = Detector("DataBase.RecoveryDetector");

            string messages = Messages(detector.Check());
            // Contains is used because the full message holds more text than these two phrases.
            Assert.Contains("数据库 [AIS2010] 的故障还原模式为[FULL]", messages);
            Assert.Contains("数据库 [AIS2011] 的故障还原模式为[BULK_LOGGED]", messages);
            Assert.Equal(enu_RepairMode.ToDo, detector.RepairMode);
            detector.Repair();
            Assert.Equal("SIMPLE", Database("AIS2010", "Recovery"));
            Assert.Equal("SIMPLE", Database("AIS2011", "Recovery"));

            Assert.Equal("数据库 [AIS2010, AIS2011] 的故障还原模式已经设置为简单模式。", Messages(detector.Check()));
        }

        [Fact]
        public void SQLVersionDetectorNamesTheVersionAndServicePack()
        {
            StartServer(Version2005);

            Assert.Equal("SQL Server的版本为 2005 Standard Edition，您安装的补丁版本为SP4。", Messages(Detector("DataBase.SQLVersionDetector").Check()));
        }

        [Fact]
        public void SupportMemoryDetectorNamesTheEditionsMemoryLimit()
        {
            StartServer("<Property Name='ProductVersion' Value='9.00.5000.00' /><Property Name='Edition' Value='Express Edition' />");

            // For an Express Edition of version 9.00, the expected memory limit is 1GB. No
            // ProductLevel is given here.
            Assert.Equal("SQL Server的版本为 2005 Express Edition，可支持的最大内存为1GB。", Messages(Detector("DataBase.SupportMemoryDetector").Check()));
        }

        [Fact]
        public void TempdbSpaceDetectorWarnsOfALowDisk()
        {
            StartServer(Version2005 + Databases);

            // tempdb is on drive C, and C's 1500 MB free is shown as 1.46 GB with a warning.
            Assert.Equal("Tempdb数据库所在磁盘(C:)剩余空间大小为1.46 GB，建议调整到空间更大的磁盘上。", Messages(Detector("DataBase.TempdbSpaceDetector").Check()));
        }

        [Theory]
        [InlineData("DataBase.AWEDetector")]
        [InlineData("DataBase.AutoShrinkDetector")]
        [InlineData("DataBase.AutoUpdateStatisticsDetector")]
        [InlineData("DataBase.FragDetector")]
        [InlineData("DataBase.K3DBDiskDetector")]
        [InlineData("DataBase.ParallelismDetector")]
        [InlineData("DataBase.RecoveryDetector")]
        [InlineData("DataBase.SQLVersionDetector")]
        [InlineData("DataBase.SupportMemoryDetector")]
        [InlineData("DataBase.TempdbSpaceDetector")]
        [InlineData("System.PAEDetector")]
        public void ARefusedLoginLeavesTheDetectorsOnConnectionFailed(string className)
        {
            // The wrong password makes the login fail, so CanConnectToDataBase is false before any
            // detector is created.
            StartServer(Version2005 + Databases, "wrong");
            Assert.False(ConfigInfo.CanConnectToDataBase);

            CheckInfo checkInfo = Detector(className).Check();
            // Each detector gives a single connection-failed message and does nothing else.
            Assert.Equal("数据库连接失败，请检查数据库设置是否正确。", checkInfo.Message.Single());
        }
    }
}
