/*
 * Tests the IIS and web-server detectors against a machine described by registry values set
 * through SetValue and by XML passed to Machine, which holds IIS metabase keys, WMI objects and
 * services. After Check and Repair, each test reads the changes back from Data: added ACEs,
 * rewritten metabase properties, started services and launched command lines.
 * InstallIisAndFramework supplies the IIS version and the framework registry values that several
 * detectors look up before doing anything else. TrustDomainDetector works on the current user's
 * Internet Settings registry keys instead of on Data.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Kingdee.DeskTool.Detector.Common;
using Microsoft.Win32;
using Xunit;

namespace K3ServiceTool.Tests
{
    public class IISDetectorTests : MachineTest
    {
        private const string Framework = @"C:\WINDOWS\Microsoft.NET\Framework\";

        /// <summary>
        /// Sets up IIS version 6.0, marks frameworks v2.0.50727 and v1.1.4322 as installed, and
        /// sets the framework root used to build aspnet_isapi and aspnet_regiis paths.
        /// </summary>
        private static void InstallIisAndFramework()
        {
            SetValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\InetStp", "VersionString", "Version 6.0");
            SetValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727", "Install", 1);
            SetValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v1.1.4322", "Install", 1);
            SetValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\.NETFramework", "InstallRoot", Framework);
        }

        private static string Values(params string[] values)
        {
            // Each string becomes its own Value element through XElement, so characters such as
            // commas and backslashes are escaped as XML needs.
            return string.Concat(values.Select(v => new XElement("Value", v).ToString()));
        }

        private string[] Property(string keyPath, string name)
        {
            // Finds the metabase key by path, then the property by name, and returns its values in
            // document order. Single throws if either is missing or duplicated.
            return Data.Descendants("Key").Single(k => (string)k.Attribute("Path") == keyPath)
                .Elements("Property").Single(p => (string)p.Attribute("Name") == name)
                .Elements("Value").Select(v => v.Value).ToArray();
        }

        private XElement[] Aces(string path)
        {
            // Returns the ACEs of one security setting in order. Tests read Last() because a
            // repair is expected to append a new ACE rather than edit the existing one.
            return Data.Descendants("Win32_LogicalFileSecuritySetting").Single(s => (string)s.Attribute("Path") == path).Elements("Ace").ToArray();
        }

        [Fact]
        public void AspNetTempDirPermisionDetectorGivesNetworkServiceFullControl()
        {
            string temp = Framework + @"v2.0.50727\Temporary ASP.NET Files";
            InstallIisAndFramework();
            // Windows NT version 5.2 goes together with the NETWORK SERVICE account used by the
            // ACE below.
            SetValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentVersion", "5.2");
            // The only ACE grants NETWORK SERVICE a mask other than the one Repair writes, so
            // Check reports that full control is missing.
            Machine("<Wmi><Win32_LogicalDisk Name='C:' FileSystem='NTFS' /><Win32_Directory Name='" + temp + "' />" +
                "<Win32_LogicalFileSecuritySetting Path='" + temp + "'><Ace Name='NETWORK SERVICE' Domain='NT AUTHORITY' SID='' AccessMask='1179817' AceFlags='3' AceType='0' /></Win32_LogicalFileSecuritySetting></Wmi>");
            IDetector detector = Detector("IIS.AspNetTempDirPermisionDetector");

            Assert.Contains("没有完全控制权限", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.NeedRepair, detector.RepairMode);
            Assert.True(detector.Repair().RepairStatus);
            // Repair adds a new NETWORK SERVICE ACE with the new mask and keeps the inheritance
            // flags at 3.
            XElement added = Aces(temp).Last();
            Assert.Equal("NETWORK SERVICE", (string)added.Attribute("Name"));
            Assert.Equal("2032127", (string)added.Attribute("AccessMask"));
            Assert.Equal("3", (string)added.Attribute("AceFlags"));

            Assert.Contains("有完全控制权限", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.NoNeedRepair, detector.RepairMode);
        }

        [Fact]
        public void AspNetVersionDetectorRegistersTheSitesThroughAspnetRegiis()
        {
            InstallIisAndFramework();
            SetValue(Registry.LocalMachine, @"SOFTWARE\KINGDEE\WebConfig", "K3NETSite", "K3WEB");
            SetValue(Registry.LocalMachine, @"SOFTWARE\KINGDEE\WebConfig", "BaseSite", "K3BASE");
            SetValue(Registry.LocalMachine, @"SOFTWARE\KINGDEE\WebConfig", "K3PortalSite", "K3PORTAL");
            // Both sites map .aspx to the v1.1.4322 ISAPI DLL. No K3PORTAL key exists, even though
            // the registry names it as a site.
            Machine("<Iis><Key Path='W3SVC/1/ROOT/K3WEB'><Property Name='ScriptMaps'>" +
                Values(".asp,C:\\WINDOWS\\system32\\inetsrv\\asp.dll,5", ".aspx," + Framework + "v1.1.4322\\aspnet_isapi.dll,1") + "</Property></Key>" +
                "<Key Path='W3SVC/1/ROOT/K3BASE'><Property Name='ScriptMaps'>" +
                Values(".asp,C:\\WINDOWS\\system32\\inetsrv\\asp.dll,5", ".aspx," + Framework + "v1.1.4322\\aspnet_isapi.dll,1") + "</Property></Key></Iis>");
            IDetector detector = Detector("IIS.AspNetVersionDetector");

            string messages = Messages(detector.Check());
            Assert.Contains("站点 [K3WEB] 的ASP.NET版本没有设置为 [v2.0.50727]", messages);
            // Only K3WEB is expected to be flagged, even though K3BASE has the same script maps.
            Assert.DoesNotContain("K3BASE", messages);
            Assert.Contains("K/3站点 [K3PORTAL] 不存在。", messages);
            Assert.Equal(enu_RepairMode.NeedRepair, detector.RepairMode);
            Assert.True(detector.Repair().RepairStatus);

            string[] commands = Data.Descendants("Win32_Process").Select(p => (string)p.Attribute("CommandLine")).ToArray();
            // Repair runs exactly two commands, in this order: registering v2.0.50727 with -ir,
            // then pointing only the K3WEB path at it with -s.
            Assert.Equal(new[] { Framework + @"v2.0.50727\aspnet_regiis.exe -ir", Framework + @"v2.0.50727\aspnet_regiis.exe -s W3SVC/1/ROOT/K3WEB" }, commands);
        }

        [Fact]
        public void IISDetectorRepairsTheSiteSettings()
        {
            SetValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\InetStp", "VersionString", "Version 6.0");
            SetValue(Registry.LocalMachine, @"SOFTWARE\KINGDEE\WebConfig", "K3NETSite", "K3WEB");
            // An empty BaseSite value is reported as a missing site, alongside the site names that
            // were never set.
            SetValue(Registry.LocalMachine, @"SOFTWARE\KINGDEE\WebConfig", "BaseSite", "");
            // K3WEB starts with AccessFlags 513, AuthFlags 1 and DefaultAppPool. Repair must
            // change AuthFlags and AppPoolId, and the [纯脚本] line is not reported.
            Machine("<Iis><Key Path='W3SVC/1/ROOT/K3WEB'><Property Name='AccessFlags'><Value>513</Value></Property>" +
                "<Property Name='AuthFlags'><Value>1</Value></Property><Property Name='AppPoolId'><Value>DefaultAppPool</Value></Property></Key></Iis>");
            IDetector detector = Detector("IIS.IISDetector");

            string messages = Messages(detector.Check());
            Assert.Contains("[K3WEB]站点的身份验证没有", messages);
            Assert.Contains("[K3WEB]站点的[应用程序池]没有设置为[KingdeeK3Net]", messages);
            Assert.DoesNotContain("[纯脚本]", messages);
            Assert.Contains("K/3站点 [BaseSite, EISSite,", messages);
            Assert.Equal(enu_RepairMode.ONE_TO_REPAIR, detector.RepairMode);
            Assert.True(detector.Repair().RepairStatus);
            Assert.Equal(new[] { "5" }, Property("W3SVC/1/ROOT/K3WEB", "AuthFlags"));
            Assert.Equal(new[] { "KingdeeK3Net" }, Property("W3SVC/1/ROOT/K3WEB", "AppPoolId"));

            Assert.DoesNotContain("[K3WEB]", Messages(detector.Check()));
            // Once the K3WEB problems are repaired, only the missing sites remain, and the mode
            // becomes SELECT_TO_REPAIR.
            Assert.Equal(enu_RepairMode.SELECT_TO_REPAIR, detector.RepairMode);
        }

        [Fact]
        public void WebServiceExtensionDetectorAddsAndEnablesTheExtensions()
        {
            InstallIisAndFramework();
            // windir is set because the detector builds expected extension paths from it.
            Environment.SetEnvironmentVariable("windir", @"C:\Windows");
            // Each list entry starts with a 0 or 1 flag. ASP starts at 0, ASP.NET v2.0 starts at
            // 1, and v1.1.4322 is not listed.
            Machine("<Iis><Key Path='W3SVC'><Property Name='WebSvcExtRestrictionList'>" +
                Values("0,*.exe", "0,C:\\WINDOWS\\system32\\inetsrv\\asp.dll,0,ASP,Active Server Pages", "1," + Framework + "v2.0.50727\\aspnet_isapi.dll,0,ASP.NET v2.0.50727,ASP.NET v2.0.50727") +
                "</Property></Key></Iis>");
            IDetector detector = Detector("IIS.WebServiceExtensionDetector");

            string messages = Messages(detector.Check());
            Assert.Contains("Web服务扩展中没有 [ASP.NET v1.1.4322]", messages);
            Assert.Contains("Web服务扩展中 [Active Server Pages] 被禁止", messages);
            Assert.Equal(enu_RepairMode.RepairModeAfter, detector.RepairMode);
            Assert.True(detector.Repair().RepairStatus);
            string[] list = Property("W3SVC", "WebSvcExtRestrictionList");
            // Repair flips the ASP entry at index 1 to 1 in place and appends v1.1.4322 at index
            // 3, after the three original entries at 0 to 2.
            Assert.Equal("1,C:\\WINDOWS\\system32\\inetsrv\\asp.dll,0,ASP,Active Server Pages", list[1]);
            Assert.Equal("1,C:\\WINDOWS\\Microsoft.NET\\Framework\\v1.1.4322\\aspnet_isapi.dll,0,ASP.NET v1.1.4322,ASP.NET v1.1.4322", list[3]);

            Assert.Equal("Web服务扩展设置正常。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.NoRepair, detector.RepairMode);
        }

        [Theory]
        [InlineData("IIS.HrJobProcessServiceDetector", "HrJobProcess", enu_RepairMode.NeedRepair, enu_RepairMode.NoNeedRepair)]
        [InlineData("IIS.KDHRHostServiceDetector", "KDHRHost", enu_RepairMode.RepairModeAfter, enu_RepairMode.NoRepair)]
        [InlineData("IIS.KDSvrMgrServiceDetector", "KDSvrMgrService", enu_RepairMode.RepairModeAfter, enu_RepairMode.NoRepair)]
        [InlineData("IIS.K3NetServiceDetector", "KDSvrMgr", enu_RepairMode.NeedRepair, enu_RepairMode.NoNeedRepair)]
        public void ServiceDetectorsStartTheirStoppedService(string className, string serviceName, enu_RepairMode stopped, enu_RepairMode running)
        {
            // The service is both stopped and disabled, so starting it during Repair has to deal
            // with the start mode too.
            Machine("<Wmi><Win32_Service Name='" + serviceName + "' State='Stopped' StartMode='Disabled' /></Wmi>");
            IDetector detector = Detector(className);

            detector.Check();
            Assert.Equal(stopped, detector.RepairMode);
            Assert.True(detector.Repair().RepairStatus);
            // Single also checks that Repair did not add a second service entry.
            Assert.Equal("Running", (string)Data.Descendants("Win32_Service").Single().Attribute("State"));

            Assert.Contains("已正常启动", Messages(detector.Check()));
            Assert.Equal(running, detector.RepairMode);
        }

        [Fact]
        public void K3DiskDetectorReportsTheSizesOfTheK3Disk()
        {
            SetValue(Registry.LocalMachine, @"SOFTWARE\KINGDEE\KDPRODUCT", "Path", @"D:\Program Files\Kingdee\K3ERP");
            // The K3 path in the registry points to drive D. Drive C is given tiny sizes so that
            // using the wrong disk would show up in the message.
            Machine("<Wmi><Win32_LogicalDisk Name='C:' Size='1' FreeSpace='1' /><Win32_LogicalDisk Name='D:' Size='42949672960' FreeSpace='1572864000' /></Wmi>");

            // 42949672960 bytes / 1024³ = 40.00 GB, and 1572864000 / 1024³ = 1.4648, shown as 1.46
            // GB.
            Assert.Equal("K/3系统所在磁盘空间大小为40.00 GB，剩余大小为1.46 GB。", Messages(Detector("IIS.K3DiskDetector").Check()));
        }

        [Fact]
        public void KDHRDirPermisionDetectorGivesUsersWriteAccess()
        {
            SetValue(Registry.LocalMachine, @"SOFTWARE\KINGDEE\KDHR", "Path", @"C:\KDHR");
            string[] folders = { @"C:\KDHR\SITEFILE\WebUI\KDNote", @"C:\KDHR\SITEFILE\WebUI\UKDWEB\M_PA\Upload", @"C:\KDHR\SITEFILE\WebUI\RCManage\Photos" };
            // Each of the three folders under the KDHR path gets one Users ACE with the same mask,
            // so each folder gets its own message.
            Machine("<Wmi><Win32_LogicalDisk Name='C:' FileSystem='NTFS' /><Win32_Account Name='Users' />" +
                string.Concat(folders.Select(f => "<Win32_LogicalFileSecuritySetting Path='" + f + "'><Ace Name='Users' SID='' AccessMask='131241' AceFlags='3' AceType='0' /></Win32_LogicalFileSecuritySetting>")) + "</Wmi>");
            IDetector detector = Detector("IIS.KDHRDirPermisionDetector");

            Assert.Equal(3, detector.Check().Message.Count(m => m.StartsWith("Users用户对目录[")));
            Assert.Equal(enu_RepairMode.RepairModeAfter, detector.RepairMode);
            Assert.True(detector.Repair().RepairStatus);
            // Repair appends one ACE to each folder, and each new ACE has the same mask.
            Assert.All(folders, f => Assert.Equal("131519", (string)Aces(f).Last().Attribute("AccessMask")));

            Assert.Equal("Users用户对KDHR站点的目录有写入权限。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.NoRepair, detector.RepairMode);
        }

        [Theory]
        [InlineData("k3server", @"ZoneMap\Domains\k3server")]
        [InlineData("192.168.10.20", @"ZoneMap\Ranges\Range2")]
        public void TrustDomainDetectorAddsTheTargetToTrustedSites(string machineName, string zoneKey)
        {
            const string settings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\";
            // The Domains key exists but is empty, so the host-name case starts with no entry.
            Registry.CurrentUser.CreateSubKey(settings + @"ZoneMap\Domains").Close();
            SetValue(Registry.CurrentUser, settings + @"ZoneMap\Ranges\Range1", ":Range", "10.0.0.5");
            SetValue(Registry.CurrentUser, settings + @"ZoneMap\Ranges\Range1", "http", 2);
            ConfigInfo.MachineName = machineName;
            IDetector detector = Detector("IIS.TrustDomainDetector");

            Assert.Equal("[" + machineName + "]不是本机的可信站点。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.NeedRepair, detector.RepairMode);
            Assert.True(detector.Repair().RepairStatus);
            // A host name is stored as its own key under Domains, and an address as the next
            // numbered Range key. Either way, its http value is 2.
            Assert.Equal(2, GetValue(Registry.CurrentUser, settings + zoneKey, "http"));

            Assert.Equal("[" + machineName + "]是本机的可信站点。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.NoNeedRepair, detector.RepairMode);
            ConfigInfo.MachineName = "10.0.0.5";
            Assert.Equal("[10.0.0.5]是本机的可信站点。", Messages(detector.Check()));
        }
    }
}
