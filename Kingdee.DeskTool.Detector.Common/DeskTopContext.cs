/*
 * Gives the program one shared DeskTopInfor, created once by a static initializer and returned by
 * KdSerDeskTopInfor to every caller, through which the log folder path under the program directory
 * is obtained.
 */
using System.IO;

namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// 桌面程序的运行上下文
    /// </summary>
    public class DeskTopContext
    {
        /// <summary>
        /// Static and never reassigned, so all callers read the same instance.
        /// </summary>
        private static DeskTopInfor m_kdSerDeskTopInfor = new DeskTopInfor();

        /// <summary>
        /// 当前程序的信息
        /// </summary>
        public static DeskTopInfor KdSerDeskTopInfor
        {
            get { return m_kdSerDeskTopInfor; }
        }
    }

    /// <summary>
    /// 程序的信息
    /// </summary>
    public class DeskTopInfor
    {
        /// <summary>
        /// 日志目录：程序目录下的SysLoger，不存在时创建
        /// </summary>
        public string LogPath
        {
            get
            {
                string logPath = Path.Combine(PathUtils.BaseDirectory(), DeskTopConstValue.DEFAULT_LOG_FOLD);
                Directory.CreateDirectory(logPath);
                return logPath;
            }
        }
    }
}
