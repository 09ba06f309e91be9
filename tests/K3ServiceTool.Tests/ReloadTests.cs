using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Kingdee.DeskTool.Detector.Common;
using Xunit;

namespace K3ServiceTool.Tests
{
    public class ReloadTests : MachineTest
    {
        private const string Staged = "<AutoUpdater><Application applicationId='K3ServiceTool' /><Updater><LastUpdateTime></LastUpdateTime><SysVersion>2.0.1</SysVersion></Updater></AutoUpdater>";

        private string App
        {
            get { return Path.Combine(Folder, "app"); }
        }

        private string Staging
        {
            get { return Path.Combine(Folder, "temp", "_K3ServiceTool_y_x_m_"); }
        }

        /// <summary>
        /// Runs part 001 from a copy of its build output, as a user starts it under Mono.
        /// </summary>
        private void RunReload()
        {
            FileUtils.CopyFile(AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "K3ServiceTool.Tests"), "001_K3ServiceReload"), App);
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(App, "K3ServiceReload.exe"));
            start.UseShellExecute = false;
            start.EnvironmentVariables["Temp"] = Path.Combine(Folder, "temp");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process reload = Process.Start(start))
            {
                reload.WaitForExit();
                Assert.Equal(0, reload.ExitCode);
            }
        }

        [Fact]
        public void ReloadCopiesTheStagedTreeAndStampsUpdateList()
        {
            Directory.CreateDirectory(Path.Combine(Staging, "sub"));
            File.WriteAllText(Path.Combine(Staging, "UpdateList.xml"), Staged);
            File.WriteAllText(Path.Combine(Staging, "a.txt"), "A");
            File.WriteAllText(Path.Combine(Staging, "sub", "b.txt"), "B");

            RunReload();

            Assert.Equal("A", File.ReadAllText(Path.Combine(App, "a.txt")));
            Assert.Equal("B", File.ReadAllText(Path.Combine(App, "sub", "b.txt")));
            Assert.False(Directory.Exists(Staging));
            XElement updater = XDocument.Load(Path.Combine(App, "UpdateList.xml")).Root.Element("Updater");
            Assert.Equal(DateTime.Now.ToShortDateString(), (string)updater.Element("LastUpdateTime"));
            Assert.Equal("2.0.1", (string)updater.Element("SysVersion"));
        }

        [Fact]
        public void ReloadWithoutAStagingFolderLogsAndLeavesUpdateListAlone()
        {
            RunReload();

            string before = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "K3ServiceTool.Tests"), "001_K3ServiceReload"), "UpdateList.xml"));
            Assert.Equal(before, File.ReadAllText(Path.Combine(App, "UpdateList.xml")));
            string log = File.ReadAllText(Path.Combine(App, "SysLoger", "updatereload" + DateTime.Now.ToString("yyyyMM") + ".log"));
            Assert.Contains("reload:", log);
            Assert.Contains("_K3ServiceTool_y_x_m_", log);
        }

        [Fact]
        public void FileUtilsCopiesANestedTree()
        {
            string source = Path.Combine(Folder, "source");
            Directory.CreateDirectory(Path.Combine(source, "a", "b"));
            File.WriteAllText(Path.Combine(source, "top.txt"), "top");
            File.WriteAllText(Path.Combine(source, "a", "b", "deep.txt"), "deep");

            FileUtils.CopyFile(source, Path.Combine(Folder, "target"));

            Assert.Equal("top", File.ReadAllText(Path.Combine(Folder, "target", "top.txt")));
            Assert.Equal("deep", File.ReadAllText(Path.Combine(Folder, "target", "a", "b", "deep.txt")));
        }
    }
}
