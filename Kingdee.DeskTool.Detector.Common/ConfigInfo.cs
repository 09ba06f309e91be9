/*
 * Holds process-wide connection and environment settings in static fields, so every caller reads
 * and writes one shared copy with no locking. IISHelper and RegistryHelper read IsLocalHost to
 * choose between the local machine and a remote one. On the remote path they use MachineName,
 * UserName and Password, so these must be set before those helpers are called.
 */
namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// 数据库的连接定义
    /// </summary>
    public class ConfigInfo
    {
        private static string m_connString = "";
        private static string m_fragDBs = "";

        /// <summary>
        /// 碎片库连接字符串
        /// </summary>
        public static string FragDataBases
        {
            get { return m_fragDBs; }
            set { m_fragDBs = value; }
        }

        /// <summary>
        /// Defaults to false until a caller sets CanConnectToDataBase; nothing in this class
        /// changes it.
        /// </summary>
        private static bool m_canConnectToDataBase;
        private static string m_userName = "";
        private static string m_password = "";
        private static string m_machineName = "";
        /// <summary>
        /// Starts as true, so the helpers work against the local machine unless a caller switches
        /// this off.
        /// </summary>
        private static bool m_isLocalHost = true;

        /// <summary>
        /// Unlike the string fields above it has no initializer, so CurrentLanguage returns null
        /// until it is set.
        /// </summary>
        private static string m_currentLanguage;

        /// <summary>
        /// 当前语言
        /// </summary>
        public static string CurrentLanguage
        {
            get { return m_currentLanguage; }
            set { m_currentLanguage = value; }
        }

        /// <summary>
        /// 连接字符串
        /// </summary>
        public static string ConnectString
        {
            get { return m_connString; }
            set { m_connString = value; }
        }

        /// <summary>
        /// 用户名
        /// </summary>
        public static string UserName
        {
            get { return m_userName; }
            set { m_userName = value; }
        }

        /// <summary>
        /// 密码
        /// </summary>
        public static string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }

        /// <summary>
        /// 机器名称
        /// </summary>
        public static string MachineName
        {
            get { return m_machineName; }
            set { m_machineName = value; }
        }

        /// <summary>
        /// 本地主机
        /// </summary>
        public static bool IsLocalHost
        {
            get { return m_isLocalHost; }
            set { m_isLocalHost = value; }
        }


        public static bool CanConnectToDataBase
        {
            get { return ConfigInfo.m_canConnectToDataBase; }
            set { ConfigInfo.m_canConnectToDataBase = value; }
        }
    }
}
