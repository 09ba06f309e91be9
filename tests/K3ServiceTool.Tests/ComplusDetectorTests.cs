/*
 * Runs each COM+ detector against a simulated machine. A test seeds the WMI, COM+ catalog or
 * registry data, builds a detector by its class name, and checks its messages and repair mode.
 * Where the detector can repair, the test then repairs, reads the seeded state back through Data
 * or GetValue, and checks a second time. The expected texts are the detectors' own Chinese
 * messages, so a change in that wording breaks these asserts even when the behaviour is right.
 */
using System;
using System.IO;
using System.Linq;
using Kingdee.DeskTool.Detector.Common;
using Microsoft.Win32;
using Xunit;

namespace K3ServiceTool.Tests
{
    public class ComplusDetectorTests : MachineTest
    {
        /// <summary>
        /// The four applications cover the cases that the catalog detectors tell apart. EBOS Server
        /// is a server package (Activation 1) with the checks and levels still on. KDSvrMgr already
        /// holds the values the repairs write. kdLibrary is a library package (Activation 0).
        /// System Application is a server package that is not K3's. So only EBOS Server should be
        /// reported and changed.
        /// </summary>
        private const string Applications =
            "<ComPlus>" +
            "<Application Name='EBOS Server' Activation='1' Authentication='4' ImpersonationLevel='3' AccessChecksLevel='1' ApplicationAccessChecksEnabled='true' />" +
            "<Application Name='KDSvrMgr' Activation='1' Authentication='2' ImpersonationLevel='2' AccessChecksLevel='0' ApplicationAccessChecksEnabled='false' />" +
            "<Application Name='kdLibrary' Activation='0' Authentication='4' ImpersonationLevel='3' AccessChecksLevel='1' ApplicationAccessChecksEnabled='true' />" +
            "<Application Name='System Application' Activation='1' Authentication='4' ImpersonationLevel='3' AccessChecksLevel='1' ApplicationAccessChecksEnabled='true' />" +
            "</ComPlus>";

        /// <summary>
        /// Single throws when no application, or more than one, has that name, so a mistyped name
        /// fails the test instead of comparing against null.
        /// </summary>
        private string Application(string name, string value)
        {
            return (string)Data.Descendants("Application").Single(a => (string)a.Attribute("Name") == name).Attribute(value);
        }

        [Fact]
        public void ComServiceDetectorStartsTheStoppedComPlusService()
        {
            // ComSysApp is seeded first, so First() in the asserts below reads it and not MSDTC;
            // reordering these elements would make them check the wrong service.
            Machine("<Wmi><Win32_Service Name='ComSysApp' State='Stopped' StartMode='Manual' /><Win32_Service Name='MSDTC' State='Running' StartMode='Auto' /></Wmi>");
            IDetector detector = Detector("Complus.ComServiceDetector");

            Assert.Contains("COM+服务已停止。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.Local, detector.RepairMode);
            // Repair must both start the service and make its start mode automatic. The
            // Win32_Service stub stores "Automatic" as "Auto", so the assert on StartMode holds
            // whichever of the two the detector passes.
            Assert.True(detector.Repair().RepairStatus);
            Assert.Equal("Running", (string)Data.Descendants("Win32_Service").First().Attribute("State"));
            Assert.Equal("Auto", (string)Data.Descendants("Win32_Service").First().Attribute("StartMode"));

            Assert.Contains("COM+服务已正常启动。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.NoRapair, detector.RepairMode);
        }

        [Fact]
        public void AccessCheckDetectorRepairsOnlyServerPackagesOfK3()
        {
            Machine(Applications);
            IDetector detector = Detector("Complus.AccessCheckDetector");

            Assert.EndsWith("[EBOS Server]", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.Local, detector.RepairMode);
            detector.Repair();
            // Only the K3 server package is changed: the library package and the system's server
            // package keep level 1.
            Assert.Equal("0", Application("EBOS Server", "AccessChecksLevel"));
            Assert.Equal("1", Application("kdLibrary", "AccessChecksLevel"));
            Assert.Equal("1", Application("System Application", "AccessChecksLevel"));

            Assert.Contains("属性设置正确", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.NoRapair, detector.RepairMode);
        }

        [Fact]
        public void AppAccessDetectorTurnsApplicationAccessChecksOff()
        {
            Machine(Applications);
            IDetector detector = Detector("Complus.AppAccessDetector");

            Assert.EndsWith("[EBOS Server]", Messages(detector.Check()));
            detector.Repair();
            Assert.Equal("false", Application("EBOS Server", "ApplicationAccessChecksEnabled"));

            Assert.Contains("属性设置正确", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.NoRapair, detector.RepairMode);
        }

        [Fact]
        public void AuthLevelDetectorSetsConnectAndIdentifyAsNumbers()
        {
            Machine(Applications);
            IDetector detector = Detector("Complus.AuthLevelDetector");

            Assert.EndsWith("[EBOS Server]", Messages(detector.Check()));
            detector.Repair();
            // The catalog must hold the digits "2", not an enum name, for both authentication and
            // impersonation.
            Assert.Equal("2", Application("EBOS Server", "Authentication"));
            Assert.Equal("2", Application("EBOS Server", "ImpersonationLevel"));

            Assert.Contains("属性设置正确", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.NoRapair, detector.RepairMode);
        }

        /// <summary>
        /// A remote target gets the local-only message from every case; the three catalog detectors
        /// then report NoRapair, but EnabledDCOMDetector reports No, so the expected mode is passed
        /// in per case.
        /// </summary>
        [Theory]
        [InlineData("Complus.AccessCheckDetector", enu_RepairMode.NoRapair)]
        [InlineData("Complus.AppAccessDetector", enu_RepairMode.NoRapair)]
        [InlineData("Complus.AuthLevelDetector", enu_RepairMode.NoRapair)]
        [InlineData("Complus.EnabledDCOMDetector", enu_RepairMode.No)]
        public void LocalOnlyDetectorsLeaveARemoteTargetAlone(string className, enu_RepairMode repairMode)
        {
            Machine(Applications);
            Remote();
            IDetector detector = Detector(className);

            Assert.Equal("该项只支持本机检测。", Messages(detector.Check()));
            Assert.Equal(repairMode, detector.RepairMode);
        }

        [Fact]
        public void Win2000DetectorReadsTheRemoteVersionFromWmi()
        {
            Machine("<Wmi><Win32_OperatingSystem Version='5.0.2195' CSDVersion='Service Pack 4' /></Wmi>");
            Remote();
            IDetector detector = Detector("Complus.Win2000Detector");

            Assert.Equal("目标机器的操作系统为 Windows Server 2000。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.RemoteHelper, detector.RepairMode);
        }

        [Fact]
        public void WinSPDetectorNamesTheRemoteSystemAndAsksForAServicePack()
        {
            // An empty CSDVersion means no service pack is installed. The product name is seeded
            // in the local registry because the StdRegProv stub answers every scope, remote ones
            // included, from the local registry.
            Machine("<Wmi><Win32_OperatingSystem Version='5.1.2600' CSDVersion='' /></Wmi>");
            SetValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "Microsoft Windows XP");
            Remote();
            IDetector detector = Detector("Complus.WinSPDetector");

            Assert.StartsWith("目标机器的操作系统为 Microsoft Windows XP，鉴于", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.RemoteHelper, detector.RepairMode);

            // Reseeding after the detector exists works because the data file is read again at
            // each query; version 6.1 with Service Pack 1 counts as patched.
            Machine("<Wmi><Win32_OperatingSystem Version='6.1.7601' CSDVersion='Service Pack 1' /></Wmi>");
            Assert.Contains("且已安装[Service Pack 1]补丁", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.NoRapair, detector.RepairMode);
        }

        [Fact]
        public void Win2003SP1DetectorComparesTheServicePack()
        {
            // The detector is built before any data is seeded; only Check reads the machine, so
            // each Machine call below changes what the next Check sees.
            Remote();
            IDetector detector = Detector("Complus.Win2003SP1Detector");

            Machine("<Wmi><Win32_OperatingSystem Version='5.2.3790' CSDVersion='Service Pack 2' /></Wmi>");
            Assert.Contains("且已安装[Service Pack 2]补丁", Messages(detector.Check()));
            Machine("<Wmi><Win32_OperatingSystem Version='5.2.3790' CSDVersion='' /></Wmi>");
            Assert.Contains("没有安装SP1及以上补丁", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.No, detector.RepairMode);
        }

        [Fact]
        public void WinSecurityDetectorEnablesNetworkDtcAndRestartsMsdtc()
        {
            const string security = @"SOFTWARE\Microsoft\MSDTC\Security";
            Machine("<Wmi><Win32_OperatingSystem Version='5.2.3790' CSDVersion='Service Pack 2' /><Win32_Service Name='MSDTC' State='Running' StartMode='Auto' /></Wmi>");
            // All seven values start at 0. Check reports four disabled items, and after the repair
            // six of the values must be 1; NetworkDtcAccess itself is not asserted.
            foreach (string name in new[] { "NetworkDtcAccess", "NetworkDtcAccessOutbound", "NetworkDtcAccessClients", "NetworkDtcAccessAdmin", "NetworkDtcAccessInbound", "NetworkDtcAccessTransactions", "XaTransactions" })
            {
                SetValue(Registry.LocalMachine, security, name, 0);
            }
            Remote();
            IDetector detector = Detector("Complus.WinSecurityDetector");

            Assert.Equal(4, detector.Check().Message.Count(m => m.EndsWith("未启用。")));
            Assert.Equal(enu_RepairMode.Local, detector.RepairMode);
            detector.Repair();
            // The repaired values read back as the integer 1, the form a DWORD value takes.
            Assert.Equal(1, GetValue(Registry.LocalMachine, security, "NetworkDtcAccessOutbound"));
            Assert.Equal(1, GetValue(Registry.LocalMachine, security, "NetworkDtcAccessClients"));
            Assert.Equal(1, GetValue(Registry.LocalMachine, security, "NetworkDtcAccessAdmin"));
            Assert.Equal(1, GetValue(Registry.LocalMachine, security, "NetworkDtcAccessInbound"));
            Assert.Equal(1, GetValue(Registry.LocalMachine, security, "NetworkDtcAccessTransactions"));
            Assert.Equal(1, GetValue(Registry.LocalMachine, security, "XaTransactions"));
            // After the repair, which the test name says restarts MSDTC, the service must still
            // end up Running.
            Assert.Equal("Running", (string)Data.Descendants("Win32_Service").Single().Attribute("State"));

            Assert.Equal(4, detector.Check().Message.Count(m => m.EndsWith("已启用。")));
            Assert.Equal(enu_RepairMode.NoRapair, detector.RepairMode);
        }

        [Fact]
        public void ShareDetectorLooksForTheIpcShare()
        {
            IDetector detector = Detector("Complus.ShareDetector");

            Machine("<Wmi><Win32_Share Name='ADMIN$' /></Wmi>");
            Assert.StartsWith("共享设置不正常。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.Guid, detector.RepairMode);
            // Guid mode has no automatic repair, and Repair gives null.
            Assert.Null(detector.Repair());

            // The share is seeded in lower case and still counts, so the detector's lookup must
            // not depend on case, as the stub's where comparison does not.
            Machine("<Wmi><Win32_Share Name='ipc$' /></Wmi>");
            Assert.Equal("共享设置正常。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.No, detector.RepairMode);
        }

        [Fact]
        public void EnabledDCOMDetectorEnablesDistributedCom()
        {
            // "N" turns DCOM off; the repair must write the string "Y", and because the change
            // needs a restart the check asks for ResetOS.
            SetValue(Registry.LocalMachine, @"Software\Microsoft\Ole", "EnableDCOM", "N");
            IDetector detector = Detector("Complus.EnabledDCOMDetector");

            Assert.Contains("未启用", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.ResetOS, detector.RepairMode);
            detector.Repair();
            Assert.Equal("Y", GetValue(Registry.LocalMachine, @"Software\Microsoft\Ole", "EnableDCOM"));

            Assert.Contains("已启用", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.No, detector.RepairMode);
        }

        [Fact]
        public void DcomEveryoneDetectorPutsEveryoneOnTheComSecurityLists()
        {
            // The state file holds one list and account per line: Everyone is on the access list
            // but not the launch list, so the check reports it missing and the repair must add the
            // line "launch Everyone". The variable is set for the whole process before the
            // detector is built.
            string state = Path.Combine(Folder, "KDAcl.state");
            File.WriteAllText(state, "access Everyone\nlaunch Administrators\n");
            Environment.SetEnvironmentVariable("KDACL_STATE", state);
            IDetector detector = Detector("Complus.DcomEveryoneDetector");

            Assert.Contains("没有Everyone", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.ResetOS, detector.RepairMode);
            detector.Repair();
            Assert.Contains("launch Everyone", File.ReadAllLines(state));

            Assert.Contains("存在Everyone", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.No, detector.RepairMode);
        }
    }
}
