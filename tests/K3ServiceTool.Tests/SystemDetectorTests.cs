/*
 * Creates detectors as the host does and checks their messages, repair modes and results against
 * the registry and ConfigInfo.MachineName.
 */
using Kingdee.DeskTool.Detector.Common;
using Microsoft.Win32;
using Xunit;

namespace K3ServiceTool.Tests
{
    public class SystemDetectorTests : MachineTest
    {
        [Fact]
        public void DotNetFrameworkDetectorReadsTheInstallFlag()
        {
            IDetector detector = Detector("System.DotNetFrameworkDetector");
            Assert.Contains("没有安装", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.Manual, detector.RepairMode);
            // Without the install flag, the detector wants manual repair and Repair reports
            // failure.
            Assert.False(detector.Repair().RepairStatus);

            // An Install value of 1 turns the check to installed, with no repair needed.
            SetValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727", "Install", 1);
            Assert.Equal("Microsoft .NET Framework v2.0.50727已安装。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.None, detector.RepairMode);
        }

        [Fact]
        public void NetworkPackageDetectorPingsTheTargetThreeTimes()
        {
            IDetector detector = Detector("System.NetworkPackageDetector");
            ConfigInfo.MachineName = "localhost";
            Assert.Equal("网络正常，未发生网络丢包现象。", Messages(detector.Check()));
            Assert.Equal(enu_RepairMode.None, detector.RepairMode);

            // The reserved .invalid name never resolves, so the pings fail and the check reports
            // its own failure message.
            ConfigInfo.MachineName = "no-such-host.invalid";
            CheckInfo failed = detector.Check();
            Assert.False(failed.CheckStatus);
            Assert.Equal("检测网络丢包失败。", failed.Message[0]);
        }
    }
}
