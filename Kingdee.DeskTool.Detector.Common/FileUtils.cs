/*
 * Creates directory chains and copies directory trees on disk, splitting paths on both backslash
 * and forward slash and always rejoining them with backslashes.
 */
using System;
using System.IO;

namespace Kingdee.DeskTool.Detector.Common
{
    public class FileUtils
    {
        /// <summary>
        /// 创建文件目录
        /// </summary>
        /// <param name="path"></param>
        public static void CreateDirtory(string path)
        {
            // Nothing happens when path is an existing file. Otherwise the last segment is taken
            // as a file name and never created: for C:\a\b\f.txt the loop checks C:\, C:\a\ and
            // C:\a\b\ and creates any that are missing. A trailing separator leaves an empty last
            // segment, so b is created too.
            if (!File.Exists(path))
            {
                string[] paths = path.Split('\\', '/');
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
        /// 拷贝文件
        /// </summary>
        /// <param name="sourcePath">来源目录</param>
        /// <param name="objPath">复制目录</param>
        public static void CopyFile(string sourcePath, string objPath)
        {
            // The copy is recursive: the target folder is created first, existing files are
            // overwritten, and each subfolder recurses into a same-named target subfolder.
            if (!Directory.Exists(objPath))
            {
                Directory.CreateDirectory(objPath);
            }
            string[] strFiles = Directory.GetFiles(sourcePath);
            foreach (string file in strFiles)
            {
                // The file name is the last part after the last separator, \ or /.
                string[] paths = file.Split('\\', '/');
                File.Copy(file, objPath + "\\" + paths[paths.Length - 1],true);
            }
            string[] strDirs = Directory.GetDirectories(sourcePath);
            foreach (string dir in strDirs)
            {
                string[] paths = dir.Split('\\', '/');
                CopyFile(dir, objPath + "\\" + paths[paths.Length - 1]);
            }
        }
    }
}
