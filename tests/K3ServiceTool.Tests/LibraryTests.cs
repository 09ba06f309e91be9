/*
 * Exercises library calls on their own against the machine each MachineTest builds: WMI rows
 * written to the data file, keys in the emptied test registry, and a local HTTP service reached
 * through http_proxy. Each test sets that state, calls a static helper and asserts on its result,
 * often changing the state mid-test to check a second case. Tests that read Data back check what a
 * helper wrote into the data file.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Kingdee.DeskTool.Detector.Common;
using Microsoft.Win32;
using Xunit;

namespace K3ServiceTool.Tests
{
    /// <summary>
    /// Part 003's own public calls, which no detector makes.
    /// </summary>
    public class LibraryTests : MachineTest
    {
        [Fact]
        public void ComputerInfoReadsTheMachineFacts()
        {
            // The first adapter is not IP-enabled, so GetMAC must skip it and return the second
            // one's address.
            Machine("<Wmi><Win32_Processor AddressWidth='64' />" +
                "<Win32_NetworkAdapterConfiguration IPEnabled='false' MacAddress='00:15:5D:00:00:01' />" +
                "<Win32_NetworkAdapterConfiguration IPEnabled='true' MacAddress='00:15:5D:00:00:02' /></Wmi>");
            Assert.Equal(64, ComputerInfo.GetOSBit());
            Assert.Equal("00:15:5D:00:00:02", ComputerInfo.GetMAC());

            // With no processor row GetOSBit falls back to 32, and with no adapter GetMAC gives
            // the empty string.
            Machine("<Wmi />");
            Assert.Equal(32, ComputerInfo.GetOSBit());
            Assert.Equal("", ComputerInfo.GetMAC());
        }

        [Fact]
        public void GetIpAsksTheLocationServiceThroughTheProxy()
        {
            // The areas file maps an address to an area code and name, and its path is the
            // argument after the port.
            string areas = Path.Combine(Folder, "areas.txt");
            File.WriteAllText(areas, "127.0.0.1 110000 北京市\n", Encoding.UTF8);
            int port;
            Process service = StartServer(Path.Combine("stubs", "IpService"), "IpService.exe", out port, "\"" + areas + "\"");
            try
            {
                Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
                IpInfor mapped = ComputerInfo.GetIp();
                Assert.Equal("127.0.0.1", mapped.Cip);
                Assert.Equal("110000", mapped.Cid);
                Assert.Equal("北京市", mapped.Cname);

                File.WriteAllText(areas, "10.1.2.3 310000 上海市\n", Encoding.UTF8);
                IpInfor unmapped = ComputerInfo.GetIp();
                Assert.Equal("127.0.0.1", unmapped.Cip);
                Assert.Equal("440300", unmapped.Cid);
            }
            finally
            {
                Stop(service);
            }
            // With the service killed, nothing listens on the proxy port, and GetIp returns null.
            Assert.Null(ComputerInfo.GetIp());
        }

        [Fact]
        public void RegUtilsSetsAndDeletesTheAutoRunValue()
        {
            const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            string program = Path.Combine(Folder, "K3ServiceTool.exe");

            // The program file does not exist yet, so no Run value is written.
            RegUtils.SetAutoRun("K3ServiceTool", program, true);
            Assert.Null(GetValue(Registry.LocalMachine, run, "K3ServiceTool"));

            File.WriteAllText(program, "");
            RegUtils.SetAutoRun("K3ServiceTool", program, true);
            Assert.Equal(program, GetValue(Registry.LocalMachine, run, "K3ServiceTool"));

            // The lower-case name still removes the value stored as K3ServiceTool.
            RegUtils.DeleteKey("k3servicetool");
            Assert.Null(GetValue(Registry.LocalMachine, run, "K3ServiceTool"));
        }

        /// <summary>
        /// Mono's registry gives key names in lower case.
        /// </summary>
        [Fact]
        public void HotFixesComeFromTheRegistryLocallyOrRemotelyAndFromWmi()
        {
            // Two hotfix keys in the registry but one Win32_QuickFixEngineering row, so the
            // registry and WMI lists differ.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\HotFix\KB925902").Close();
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\HotFix\KB931836").Close();
            Machine("<Wmi><Win32_QuickFixEngineering HotFixID='KB925902' Description='Security Update' /></Wmi>");

            // The same two names must come back locally and, after Remote, through the remote
            // path.
            Assert.Equal(new[] { "KB925902", "KB931836" }, ComplusHelper.GetHotFix().OrderBy(k => k), StringComparer.OrdinalIgnoreCase);
            Remote();
            Assert.Equal(new[] { "KB925902", "KB931836" }, ComplusHelper.GetHotFix().OrderBy(k => k), StringComparer.OrdinalIgnoreCase);

            // GetFixList reads WMI rows, not registry keys, as Hashtables keyed by property name.
            Hashtable fix = ComplusHelper.GetFixList().Single();
            Assert.Equal("KB925902", fix["HotFixID"]);
            Assert.Equal("Security Update", fix["Description"]);
        }

        [Fact]
        public void ServiceHelperFindsAndStartsServicesByName()
        {
            Machine("<Wmi><Win32_Service Name='KDHRHost' State='Stopped' StartMode='Disabled' /><Win32_Service Name='MSDTC' State='Paused' StartMode='Auto' /></Wmi>");
            Assert.True(ServiceHelper.IsServiceExists("KDHRHost"));
            Assert.False(ServiceHelper.IsServiceExists("K3'Host"));

            // Starting a disabled service sets StartMode to Auto as well as State to Running, both
            // written back to the data file.
            Assert.True(ServiceHelper.StartService("KDHRHost"));
            Assert.Equal("Running", (string)Data.Descendants("Win32_Service").First().Attribute("State"));
            Assert.Equal("Auto", (string)Data.Descendants("Win32_Service").First().Attribute("StartMode"));
            // Starting a service that is already running returns false.
            Assert.False(ServiceHelper.StartService("KDHRHost"));

            // A paused service can be started too.
            Assert.True(ServiceHelper.StartService("MSDTC"));
            Assert.Equal("Running", (string)Data.Descendants("Win32_Service").Last().Attribute("State"));
        }

        [Fact]
        public void RegistryReaderGivesTheKeyThatTheMachineHolds()
        {
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\KINGDEE\KDPRODUCT").Close();
            Assert.Equal(@"HKEY_LOCAL_MACHINE\SOFTWARE\KINGDEE\KDPRODUCT", (string)RegistryHelper.GetLocalSubKeyValue(Registry.LocalMachine, @"SOFTWARE\KINGDEE\KDPRODUCT"), true);
            // A missing key gives the empty string, not null.
            Assert.Equal("", RegistryHelper.GetLocalSubKeyValue(Registry.LocalMachine, @"SOFTWARE\KINGDEE\None"));
        }
    }
}
