/*
 * Runs the built K3ServiceReload program in each test's folder, with Temp pointing under it, and
 * checks what it does with the staged update tree. With a staging folder, its files are copied
 * over the program folder, the staging folder is removed, UpdateList.xml gets today's date and the
 * controller start is printed. Without one, a monthly log records the missing path and nothing is
 * started or stamped. The last test calls FileUtils.CopyFile directly on a nested tree.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Kingdee.DeskTool.Detector.Common;
using Xunit;

namespace K3ServiceTool.Tests
{
    public class ReloadTests : MachineTest
    {
        /// <summary>
        /// LastUpdateTime is empty so the reload's stamp shows, and SysVersion must survive it.
        /// </summary>
        private const string Staged = "<AutoUpdater><Application applicationId='K3ServiceTool' /><Updater><LastUpdateTime></LastUpdateTime><SysVersion>2.0.1</SysVersion></Updater></AutoUpdater>";

        private string Staging
        {
            // The staging folder the reload looks for under its Temp setting.
            get { return Path.Combine(Folder, "temp", "_K3ServiceTool_y_x_m_"); }
        }

        private string RunReload()
        {
            string app = CopyBuildOutput("K3ServiceReload");
            // Temp is set only in the child process's environment.
            Assert.Contains("K3ServiceToolControler started", Run(Path.Combine(app, "K3ServiceReload.exe"), "Temp=" + Path.Combine(Folder, "temp")));
            return app;
        }

        [Fact]
        public void ReloadCopiesTheStagedTreeAndStampsUpdateList()
        {
            Directory.CreateDirectory(Path.Combine(Staging, "sub"));
            File.WriteAllText(Path.Combine(Staging, "UpdateList.xml"), Staged);
            File.WriteAllText(Path.Combine(Staging, "a.txt"), "A");
            File.WriteAllText(Path.Combine(Staging, "sub", "b.txt"), "B");

            string app = RunReload();

            Assert.Equal("A", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Equal("B", File.ReadAllText(Path.Combine(app, "sub", "b.txt")));
            Assert.False(Directory.Exists(Staging));
            XElement updater = XDocument.Load(Path.Combine(app, "UpdateList.xml")).Root.Element("Updater");
            // The stamp is compared with today's short date in this process's culture.
            Assert.Equal(DateTime.Now.ToShortDateString(), (string)updater.Element("LastUpdateTime"));
            Assert.Equal("2.0.1", (string)updater.Element("SysVersion"));
        }

        [Fact]
        public void ReloadWithoutAStagingFolderLogsAndLeavesUpdateListAlone()
        {
            string app = CopyBuildOutput("K3ServiceReload");
            // Kept to show that the reload leaves the file unchanged when nothing is staged.
            string before = File.ReadAllText(Path.Combine(app, "UpdateList.xml"));

            Assert.DoesNotContain("K3ServiceToolControler started", Run(Path.Combine(app, "K3ServiceReload.exe"), "Temp=" + Path.Combine(Folder, "temp")));

            Assert.Equal(before, File.ReadAllText(Path.Combine(app, "UpdateList.xml")));
            // The log name carries year and month, unlike LogManager's daily file.
            string log = File.ReadAllText(Path.Combine(app, "SysLoger", "updatereload" + DateTime.Now.ToString("yyyyMM") + ".log"));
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
