/*
 * Looks up, checks and starts Windows services through WMI, either on the local machine or on a
 * remote one named in ConfigInfo. GetServiceInstance and IsServiceExists build the same root\cimv2
 * scope and query Win32_Service by exact name, escaping the name with EscapeWql first.
 * StartService takes the object found by GetServiceInstance, switches manual or disabled services
 * to automatic start, then starts or resumes the service. Failures in the WMI calls are rethrown
 * as a new Exception that carries the original as its inner exception.
 */
using System;
using System.Management;

namespace Kingdee.DeskTool.Detector.Common
{
    public class ServiceHelper
    {
        /// <summary>
        /// Serializes StartService calls within this process, so two threads never change the start
        /// mode or start a service at the same time.
        /// </summary>
        private static readonly object objectLock = new object();
        /// <summary>
        /// 获得服务实例
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static ManagementObject GetServiceInstance(string serviceName)
        {
            ManagementObject moService = null;
            try
            {
                // The placeholder is filled with the host name; for a machine named srv1 the
                // result is \\srv1\root\cimv2.
                string strPath = "\\\\{0}\\root\\cimv2";
                ManagementScope scope = null;
                // A local scope uses the current user's credentials, while a remote one connects
                // with the user name and password from ConfigInfo.
                if (ConfigInfo.IsLocalHost)
                {
                    strPath = string.Format(strPath, "localhost");
                    scope = new ManagementScope(strPath);
                }
                else
                {
                    strPath = string.Format(strPath, ConfigInfo.MachineName);
                    ConnectionOptions connOptions = new ConnectionOptions();
                    connOptions.Username = ConfigInfo.UserName;
                    connOptions.Password = ConfigInfo.Password;
                    scope = new ManagementScope(strPath, connOptions);
                }

                // Only name, State and StartMode are selected, which are the properties
                // StartService reads.
                ObjectQuery query = new ObjectQuery("select name,State,StartMode from Win32_Service where name = '" + EscapeWql(serviceName) + "'");                
                //init managmentObject searchear                
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    using (ManagementObjectCollection collection = searcher.Get())
                    {
                        System.Collections.IEnumerator enumerator = collection.GetEnumerator();
                        // Only the first match is kept; when no service has that name, the method
                        // returns null.
                        if (enumerator.MoveNext())
                        {                        
                            moService = enumerator.Current as ManagementObject;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The new exception keeps the original message and sets the original exception as
                // its inner exception.
                throw new Exception(ex.Message, ex);
            }
            return moService;
        }

        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="moService">服务实例</param>
        /// <returns></returns>
        public static bool StartService(ManagementObject moService)
        {
            bool result = false;
            try
            {
                lock (objectLock)
                {
                    // A null instance, for example from an unknown service name, makes the method
                    // return false without calling WMI.
                    if (moService != null)
                    {
                        bool startResult = true;
                        string startMode = moService["StartMode"].ToString().ToLower();
                        // Manual or disabled services are first set to Automatic, which changes
                        // their configured start mode for good; if that call returns a nonzero
                        // ReturnValue, the start is not attempted and the method returns false.
                        if (startMode == "manual" || startMode == "disabled")
                        {
                            ManagementBaseObject methodParams = moService.GetMethodParameters("ChangeStartMode");
                            methodParams["StartMode"] = "Automatic";
                            ManagementBaseObject outParams = moService.InvokeMethod("ChangeStartMode", methodParams, null);
                            if (outParams["ReturnValue"].ToString() != "0")
                            {
                                startResult = false;
                            }
                        }

                        if (startResult)
                        {
                            // The state comes from the instance fetched earlier, so it reflects
                            // the service as it was at lookup time.
                            string state = moService["State"].ToString().ToLower();
                            string methodName = "";
                            // A paused service is resumed, and every other state, running
                            // included, gets StartService.
                            switch (state)
                            {
                                case "paused":
                                    methodName = "ResumeService";
                                    break;
                                case "stopped":
                                    methodName = "StartService";
                                    break;
                                default:
                                    methodName = "StartService";
                                    break;
                            }

                            ManagementBaseObject outParams = moService.InvokeMethod(methodName, null, null);
                            // Only a ReturnValue of "0" counts as success; any other code leaves
                            // the result false.
                            if (outParams["ReturnValue"].ToString() == "0")
                            {
                                result = true;//启动成功
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
            return result;
        }
        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="serviceName">服务名称</param>
        /// <returns></returns>
        public static bool StartService(string serviceName)
        {
            // Looks up the service and starts it in one call; an unknown name yields null and so
            // returns false.
            return StartService(GetServiceInstance(serviceName));
        }

        public static bool IsServiceExists(string serviceName)
        {
            bool result = false;
            try
            {
                string strPath = "\\\\{0}\\root\\cimv2";
                ManagementScope scope = null;
                if (ConfigInfo.IsLocalHost)
                {
                    strPath = string.Format(strPath, "localhost");
                    scope = new ManagementScope(strPath);
                }
                else
                {
                    strPath = string.Format(strPath, ConfigInfo.MachineName);
                    ConnectionOptions connOptions = new ConnectionOptions();
                    connOptions.Username = ConfigInfo.UserName;
                    connOptions.Password = ConfigInfo.Password;
                    scope = new ManagementScope(strPath, connOptions);
                }

                ObjectQuery query = new ObjectQuery("select name from Win32_Service where name = '" + EscapeWql(serviceName) + "'");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    using (ManagementObjectCollection collection = searcher.Get())
                    {
                        // True when at least one service matches the name exactly.
                        if (collection.Count > 0)
                        {
                            result = true;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }

        }

        /// <summary>
        /// 转义WQL字符串中的特殊字符
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        internal static string EscapeWql(string value)
        {
            // A null name is passed through unchanged.
            if (value == null)
            {
                return value;
            }
            // Backslashes are doubled before quotes are escaped, because the reverse order would
            // double the backslash just added before each quote; O'Brien becomes O\'Brien and a\b
            // becomes a\\b.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
