/*
 * Builds IIS directory entries through the IIS ADSI provider, choosing localhost or
 * ConfigInfo.MachineName from ConfigInfo.IsLocalHost. For a remote machine it attaches
 * ConfigInfo's user name and password. It also detects an IIS install by reading the InetStp
 * VersionString through RegistryHelper's local or remote reader. Any exception that escapes a
 * method is rewrapped as a plain Exception carrying the original message, with the original as
 * inner exception, so callers see that type rather than the specific one.
 */
using System;
using System.DirectoryServices;

namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// 描述系统环境的类
    /// </summary>
    public class IISHelper
    {
        /// <summary>
        /// 取得IIS根目录
        /// </summary>
        public static DirectoryEntry GetIISRootFolder()
        {
            try
            {
                DirectoryEntry directoryEntry = null;
                if (ConfigInfo.IsLocalHost)
                {
                    directoryEntry = new DirectoryEntry("IIS://localhost/W3SVC");
                }
                else
                {
                    directoryEntry = new DirectoryEntry(string.Format("IIS://{0}/W3SVC",
                        ConfigInfo.MachineName));
                    directoryEntry.Username = ConfigInfo.UserName;
                    directoryEntry.Password = ConfigInfo.Password;
                }
                return directoryEntry;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// 取得IIS网站
        /// </summary>
        /// <param name="webSiteName">IIS网站名称</param>
        public static DirectoryEntry GetIISWebSite(string webSiteName)
        {
            try
            {
                DirectoryEntry directoryEntry = null;
                if (ConfigInfo.IsLocalHost)
                {
                    directoryEntry = new DirectoryEntry(string.Format("IIS://localhost/W3SVC/1/ROOT/{0}",
                        webSiteName));
                }
                else
                {
                    directoryEntry = new DirectoryEntry(
                        string.Format("IIS://{0}/W3SVC/1/ROOT/{1}", ConfigInfo.MachineName, webSiteName));
                    directoryEntry.Username = ConfigInfo.UserName;
                    directoryEntry.Password = ConfigInfo.Password;
                }
                // Creating a DirectoryEntry does not contact the provider, but reading Name does.
                // A path that cannot be resolved throws here, and the method then returns null
                // instead of an entry.
                try
                {
                    string IISName = directoryEntry.Name;
                }
                catch
                {
                    directoryEntry = null;
                }
                return directoryEntry;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// 取得IIS的信息
        /// </summary>
        /// <param name="iisPath">IIS路径</param>
        public static PropertyCollection GetIISInfo(string iisPath)
        {
            try
            {
                // Uses iisPath exactly as given, with no machine name or credentials from
                // ConfigInfo.
                DirectoryEntry directoryEntry = new DirectoryEntry(iisPath);
                if (directoryEntry != null)
                    return directoryEntry.Properties;
                else
                    return null;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// 判断是否安装了IIS
        /// </summary>
        public static bool IsIISInstalled()
        {
            bool isIISInstall = false;
            try
            {
                string iisVersion = "";
                if (ConfigInfo.IsLocalHost)
                {
                    // Both registry readers return an empty string for a missing key or value, so
                    // an absent InetStp entry yields false rather than an exception.
                    iisVersion = RegistryHelper.GetLocalRegistryValue(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\InetStp",
                     "VersionString").ToString();
                }
                else
                {
                    iisVersion = RegistryHelper.GetRemoteRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\InetStp",
                    "VersionString", Microsoft.Win32.RegistryValueKind.String).ToString();
                }

                if (iisVersion.Length > 0)
                {
                    isIISInstall = true;
                }
                return isIISInstall;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
