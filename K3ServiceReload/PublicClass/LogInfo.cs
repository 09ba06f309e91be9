/*
 * Appends timestamped messages to per-type monthly log files in a SysLoger folder under the
 * application base directory, creating each file on its first message.
 */
using System;
using System.IO;

namespace K3ServiceReload.PublicClass
{
    public class LogInfo
    {
        private static readonly string LogPath = AppDomain.CurrentDomain.BaseDirectory + "SysLoger";

        public static void LogWriter(string type, string sMsg)
        {
            // Any exception while building the path or writing is swallowed, so a call never
            // throws to its caller.
            try
            {
                // Empty messages write nothing.
                if (sMsg != "")
                {
                    // The type plus year and month, so each type rolls to a new file monthly.
                    string fileName = type + DateTime.Now.ToString("yyyyMM") + ".log";
                    // The timestamp uses the current culture's default format and is joined to the
                    // message without a separator.
                    sMsg = DateTime.Now.ToString() + sMsg;

                    FileInfo finfo = new FileInfo(Path.Combine(LogPath, fileName));
                    if (!finfo.Exists)//判断如果文件不存时，则建立此文件
                    {
                        lock (finfo)
                        {
                            using (StreamWriter w = finfo.CreateText())
                            {
                                w.WriteLine(sMsg);
                                w.Close();
                            }
                        }
                    }
                    else//将日志信息追加到文件后面
                    {
                        lock (finfo)
                        {
                            using (StreamWriter w = finfo.AppendText())
                            {
                                w.WriteLine(sMsg);
                                w.Close();
                            }
                        }
                    }
                }

            }
            catch
            {

            }
        }
    }
}
