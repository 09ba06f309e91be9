/*
 * Appends log entries to one text file per day under a folder path taken from the desktop context
 * when a logger is built. The Error, Infor and Warn methods each format a labelled, timestamped
 * entry and hand it to LogWriter. LogWriter creates or appends the day's file under a shared lock
 * and drops every exception.
 */
using System;
using System.IO;
namespace Kingdee.DeskTool.Detector.Common.Log
{
    public class FileLoger : ILog
    {
        public FileLoger()
        {
             // The path is stored in a static field, so every instance writes to the folder seen
             // by the most recently constructed logger.
             LogPath = DeskTopContext.KdSerDeskTopInfor.LogPath;
        }

        private static string LogPath = string.Empty;

        /// <summary>
        /// One lock for every logger, so two threads never write the day's file at once.
        /// </summary>
        private static readonly object m_lock = new object();

        private void LogWriter(string sMsg)
        {   
            try
            {
                // Empty messages are skipped and no file is touched.
                if (sMsg != "")
                {
                    // The file name is the current date as year, month and day digits plus .log,
                    // so a new file starts each day.
                    string fileName = DateTime.Now.ToString("yyyyMMdd") + ".log";
                    FileInfo objFile = new FileInfo(Path.Combine(LogPath, fileName));

                    if (!objFile.Exists)
                    {
                        //如果此文件不存在则创建
                        lock (m_lock)
                        {
                            using (StreamWriter sw = objFile.CreateText())
                            {
                                sw.WriteLine(sMsg);
                                sw.Close();
                            }
                        }
                    }

                    else //如果存在了则直接追加内容
                    {
                        lock (m_lock)
                        {
                            using (StreamWriter sw = objFile.AppendText())
                            {
                                sw.WriteLine(sMsg);
                                sw.Close();
                            }
                        }
                    }
                }
            }
            catch
            {
                //这里的异常是用户不care的，不用处理
            }
        }

        public void Error(object message)
        {
            // The entry is the label, the timestamp in the current culture's default format, a
            // line break, the message and a line break; WriteLine then adds one more, which leaves
            // a blank line between entries.
            LogWriter("Error:   " + DateTime.Now + "\n" + message + "\n");
        }

        public void Infor(object message)
        {
            LogWriter("Infor:   " + DateTime.Now + "\n" + message + "\n");
        }

        public void Warn(object message)
        {
            LogWriter("Warn:   " + DateTime.Now + "\n" + message + "\n");
        }

    }
}
