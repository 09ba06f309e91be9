/*
 * Replaces the installed program files with an update staged in a per-application temp folder,
 * then restarts the tool. Main stops K3ServiceUpdater and reads applicationId from the local
 * UpdateList.xml to locate the staging folder. It reads SysVersion from the staged UpdateList.xml,
 * copies the staged tree over the install directory and deletes the staging folder. A failure
 * there is logged and Main returns without relaunching; otherwise UpdateVersionXml stamps the
 * local UpdateList.xml and K3ServiceToolControler.exe is started.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using K3ServiceReload.PublicClass;

namespace K3ServiceReload
{
    class Program
    {
        /// <summary>
        /// Holds the staged version between Main and UpdateVersionXml; it stays empty until the
        /// staged file is read.
        /// </summary>
        static string SysVersion = string.Empty;

        static string tempUpdatePath = string.Empty;
        static readonly string exePath = AppDomain.CurrentDomain.BaseDirectory + "\\";
        static string localXmlFile = AppDomain.CurrentDomain.BaseDirectory + "\\UpdateList.xml";
        static XmlFiles updaterXmlFiles = null;
        static void Main(string[] args)
        {

            KillProcess("K3ServiceUpdater");

            updaterXmlFiles = new XmlFiles(localXmlFile);
            // Example: with Temp set to C:\T and applicationId A, the staging folder is
            // C:\T\_A_y_x_m_\. A missing Application element or attribute throws here, outside the
            // try, so nothing is copied or logged.
            tempUpdatePath = Environment.GetEnvironmentVariable("Temp") + "\\_" + updaterXmlFiles.FindNode("//Application").Attributes["applicationId"].Value + "_y_x_m_\\"; 
            //复制文件
            try
            {
                //获取临时升级文件版本
                string tempUpdateXml = tempUpdatePath + "\\UpdateList.xml";
                XmlFiles tempXmlFiles = new XmlFiles(tempUpdateXml);
                // Read before the copy and delete below, because this file's folder is removed
                // afterwards.
                SysVersion = tempXmlFiles.GetNodeValue("//SysVersion");
                Thread.Sleep(100);
                // The staged UpdateList.xml is copied too, so UpdateVersionXml later edits the
                // staged copy.
                CopyFile(tempUpdatePath, AppDomain.CurrentDomain.BaseDirectory);
                Thread.Sleep(200);
                Directory.Delete(tempUpdatePath, true);
                Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                LogInfo.LogWriter("updatereload", "reload:" + ex.Message + "\r\n" + (ex.InnerException != null ? ex.InnerException.ToString() : string.Empty));
                // Returning here skips both the version stamp and the restart of the tool.
                return;
            }

            UpdateVersionXml();
            Thread.Sleep(500);
            Process.Start(exePath + "K3ServiceToolControler.exe");
        }

        /// <summary>
        /// Sets the LastUpdateTime child of the Updater element to today's short date in the
        /// current culture and its SysVersion child to the saved version, then saves the file in
        /// place. Every child of AutoUpdater and of Updater is cast to XmlElement, so a non-element
        /// node there, such as an XML comment, throws.
        /// </summary>
        private static void UpdateVersionXml()
        {
            object locker = new object();
            lock (locker)
            {
                string xmlName = Application.StartupPath + "\\UpdateList.xml";
                XmlDocument xd = new XmlDocument();
                xd.Load(xmlName);
                XmlNodeList list = xd.SelectSingleNode("AutoUpdater").ChildNodes;
                foreach (XmlNode node in list)
                {
                    XmlElement xe = (XmlElement)node;
                    if (xe.Name == "Updater")
                    {
                        XmlNodeList childList = xe.ChildNodes;
                        foreach (XmlNode childNode in childList)
                        {
                            XmlElement childElement = (XmlElement)childNode;
                            if (childElement.Name == "LastUpdateTime")
                            {
                                childElement.InnerText = DateTime.Now.ToShortDateString();
                            }
                            else if (childElement.Name == "SysVersion")
                            {
                                childElement.InnerText = SysVersion;
                            }
                        }
                    }
                }
                xd.Save(Application.StartupPath + "\\UpdateList.xml");
            }
        }



        /// <summary>
        /// Creates each missing ancestor folder of path unless path is an existing file; the last
        /// segment is not created. Example: C:\a\b\f.txt creates C:\, C:\a\ and C:\a\b\ as needed.
        /// </summary>
        private void CreateDirtory(string path)
        {
            if (!File.Exists(path))
            {
                string[] paths = path.Split('\\');
                string dir = string.Empty;
                for (int i = 0; i < paths.Length - 1; i++)
                {
                    dir += paths[i].Trim() + "\\";
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                }
            }
        }



        /// <summary>
        /// Recursively mirrors sourcePath into objPath, overwriting existing files. Example: a
        /// source file ...\bin\x.dll ends in objPath\bin\x.dll, because the bin folder recurses
        /// into objPath\bin.
        /// </summary>
        public static void CopyFile(string sourcePath, string objPath)
        {
            if (!Directory.Exists(objPath))
            {
                //没有就创建一个相同的文件夹
                Directory.CreateDirectory(objPath);
            }
            string[] fileNames = Directory.GetFiles(sourcePath);  //获得需要复制的文件
            for (int i = 0; i < fileNames.Length; i++)
            {
                string[] paths = fileNames[i].Split('\\', '/');
                File.Copy(fileNames[i], objPath + "\\" + paths[paths.Length - 1], true);
            }
            string[] subFolderNames = Directory.GetDirectories(sourcePath); //获得子文件名，准备递归调用
            for (int i = 0; i < subFolderNames.Length; i++)
            {
                string[] paths = subFolderNames[i].Split('\\', '/');
                CopyFile(subFolderNames[i], objPath + "\\" + paths[paths.Length - 1]);
            }
        }
        /// <summary>
        /// Kills the process at once if the close request fails, and waits without limit so its
        /// files are released before the copy. Any exception is swallowed, so Main always goes on
        /// to the copy.
        /// </summary>
        public static void KillProcess(string processName)
        {
            try
            {
                // 得到所有打开的进程 
                foreach (Process thisproc in Process.GetProcessesByName(processName))
                {
                    if (thisproc.ProcessName.ToLower() == processName.ToLower())
                    {
                        // 关闭请求5秒内未退出则结束进程；等它退出后才复制它的文件
                        if (!thisproc.CloseMainWindow() || !thisproc.WaitForExit(5000))
                        {
                            thisproc.Kill();

                        }
                        thisproc.WaitForExit();
                    }
                }
            }
            catch (Exception)
            {
            } 
        }
    }
}
