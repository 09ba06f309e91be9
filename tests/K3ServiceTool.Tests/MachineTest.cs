using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Kingdee.DeskTool.Detector.Common;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace K3ServiceTool.Tests
{
    /// <summary>
    /// Every test runs on a machine of its own making: Mono's registry in a temporary folder (set
    /// before the first registry use, when Mono fixes its store), emptied for each test, and a
    /// Windows-host data file of its own.
    /// </summary>
    public abstract class MachineTest
    {
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "k3tests-" + Guid.NewGuid().ToString("N"));

        static MachineTest()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        }

        protected MachineTest()
        {
            Folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            DataFile = Path.Combine(Folder, "machine.xml");
            Environment.SetEnvironmentVariable("WINDOWSHOST_DATA", DataFile);
            Machine("");
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.CurrentUser.DeleteSubKeyTree("Software", false);
            ConfigInfo.IsLocalHost = true;
            ConfigInfo.MachineName = "";
            ConfigInfo.ConnectString = "";
            ConfigInfo.CanConnectToDataBase = false;
        }

        protected string Folder { get; private set; }

        protected string DataFile { get; private set; }

        /// <summary>
        /// Writes the machine data file from its sections' XML.
        /// </summary>
        protected void Machine(string sections)
        {
            File.WriteAllText(DataFile, "<Machine>" + sections + "</Machine>");
        }

        protected XDocument Data
        {
            get { return XDocument.Load(DataFile); }
        }

        /// <summary>
        /// Copies a part's build output, as its build lays it out, into the test's folder.
        /// </summary>
        protected string CopyBuildOutput(string part)
        {
            string app = Path.Combine(Folder, Path.GetFileName(part));
            FileUtils.CopyFile(BuildOutput(part), app);
            return app;
        }

        /// <summary>
        /// The build output folder of a project, built beside this one.
        /// </summary>
        protected static string BuildOutput(string project)
        {
            return AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "K3ServiceTool.Tests"), project);
        }

        /// <summary>
        /// Starts a program under Mono as a user does, with this process's settings and the given
        /// NAME=value ones; returns what it printed.
        /// </summary>
        protected static string Run(string program, params string[] environment)
        {
            ProcessStartInfo start = Mono(program, "");
            foreach (string setting in environment)
            {
                start.EnvironmentVariables[setting.Substring(0, setting.IndexOf('='))] = setting.Substring(setting.IndexOf('=') + 1);
            }
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// Starts a stand-in server from its build output on a free loopback port, once it says it
        /// listens; the port goes before the other arguments.
        /// </summary>
        protected static Process StartServer(string project, string program, out int port, string arguments)
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Process server = Process.Start(Mono(Path.Combine(BuildOutput(project), program), port + " " + arguments));
            server.StandardOutput.ReadLine();
            return server;
        }

        private static ProcessStartInfo Mono(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            return start;
        }

        protected static void Stop(Process server)
        {
            server.Kill();
            server.WaitForExit();
            server.Dispose();
        }

        protected static void Remote()
        {
            ConfigInfo.MachineName = "k3server";
            ConfigInfo.UserName = "administrator";
            ConfigInfo.Password = "secret";
            ConfigInfo.IsLocalHost = false;
        }

        protected static void SetValue(RegistryKey root, string keyName, string valueName, object value)
        {
            using (RegistryKey key = root.CreateSubKey(keyName))
            {
                key.SetValue(valueName, value);
            }
        }

        protected static object GetValue(RegistryKey root, string keyName, string valueName)
        {
            using (RegistryKey key = root.OpenSubKey(keyName))
            {
                return key == null ? null : key.GetValue(valueName);
            }
        }

        /// <summary>
        /// The detector as the host creates it.
        /// </summary>
        protected static IDetector Detector(string className)
        {
            return DetectorHost.Program.Create("Kingdee.DeskTool.Detector." + className);
        }

        protected static string Messages(CheckInfo checkInfo)
        {
            Assert.True(checkInfo.CheckStatus, checkInfo.ErrorMessage);
            return string.Join("\n", checkInfo.Message);
        }
    }
}
