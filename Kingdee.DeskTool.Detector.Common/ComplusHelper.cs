/*
 * Reads and repairs the DCOM, MSDTC and COM+ settings a K/3 deployment relies on, either on this
 * machine or on ConfigInfo.MachineName. Most public methods branch on ConfigInfo.IsLocalHost and
 * use RegistryHelper, the registry, Environment, WMI (with ConfigInfo's user name and password
 * when remote) or a COM+ catalog. The COM+ checks come in Get and Repair pairs that walk the
 * Applications collection filtered by IsNeedDeal. A Get method maps every accepted app to true
 * when its setting already has the wanted value and to false otherwise. A Repair method changes
 * only the mismatched apps, reports just those, and holds a shared static lock while it works.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Management;
using System.Collections.Generic;


namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// DCOM帮助类
    /// </summary>
    public class ComplusHelper
    {
        /// <summary>
        /// Taken by all three Repair methods, so within this process only one of them changes and
        /// saves the COM+ catalog at a time.
        /// </summary>
        private static object m_objLock = new object();

        /// <summary>
        /// Native exports from KDAcl.dll. The library must be found on the DLL search path at the
        /// first call.
        /// </summary>
        [DllImport("KDAcl.dll", EntryPoint = "AddEveryoneRight")]
        protected static extern uint AddEveryoneRight();
        /// <summary>
        /// ExistEveryoneRight reads the answer from bRight and discards the int return value.
        /// </summary>
        [DllImport("KDAcl.dll", EntryPoint = "EveryoneHasRight", CallingConvention = CallingConvention.StdCall)]
        protected static extern int EveryoneHasRight(ref bool bRight);
        /// <summary>
        /// 是否已经配置everyone全部权限
        /// </summary>
        /// <returns></returns>
        public static bool ExistEveryoneRight() 
        {
            // The native return code is not checked, so the answer is whatever the call wrote into
            // result, or false if it wrote nothing.
            bool result = false;

            EveryoneHasRight(ref result);

            return result;
        }
        /// <summary>
        /// 配置everyone全部权限
        /// </summary>
        /// <returns></returns>
        public static bool SetEveryoneRight() 
        {
            bool result = false;

            // Any nonzero native code is reported only as false.
            uint returnCode = AddEveryoneRight();
            //C++对应的DLL接口中返回0表示配置everyone权限成功
            if (returnCode == 0)
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// 获得DTC注册表的键名
        /// </summary>
        /// <param name="property"></param>
        /// <returns></returns>
        public static string GetDtcKeyName(NetworkDtc property)
        {
            // Maps each NetworkDtc value to a value name under the MSDTC Security key. A value
            // that matches no case yields an empty string, which the callers still pass on as the
            // registry value name.
            string keyName = "";
            switch (property)
            {
                case NetworkDtc.Access:
                    keyName = "NetworkDtcAccess";
                    break;
                case NetworkDtc.AccessAdmin:
                    keyName = "NetworkDtcAccessAdmin";
                    break;
                case NetworkDtc.AccessClients:
                    keyName = "NetworkDtcAccessClients";
                    break;
                case NetworkDtc.AccessInbound:
                    keyName = "NetworkDtcAccessInbound";
                    break;
                case NetworkDtc.AccessOutbound:
                    keyName = "NetworkDtcAccessOutbound";
                    break;
                case NetworkDtc.AccessTip:
                    keyName = "NetworkDtcAccessTip";
                    break;
                case NetworkDtc.AccessTransactions:
                    keyName = "NetworkDtcAccessTransactions";
                    break;
                case NetworkDtc.DomainControllerState:
                    keyName = "DomainControllerState";
                    break;
                case NetworkDtc.XaTransactions:
                    keyName = "XaTransactions";
                    break;
            }
            return keyName;
        }

        #region AllowDtcAccess
        /// <summary>
        /// 判断DTC访问是否允许
        /// </summary>
        /// <param name="property"></param>
        /// <returns></returns>
        public static bool AllowDtcAccess(NetworkDtc property)
        {
            // True only when the named value under HKLM\SOFTWARE\Microsoft\MSDTC\Security parses
            // as 1. A missing value, null, or any other number gives false, because GetInt turns
            // unparseable input into 0.
            bool result = false;
            string localKeyStr = @"SOFTWARE\Microsoft\MSDTC\Security";

            string kName = GetDtcKeyName(property);
            object value = null;
            if (ConfigInfo.IsLocalHost)
            {
                value = RegistryHelper.GetLocalRegistryValue(Microsoft.Win32.Registry.LocalMachine, localKeyStr, kName);
            }
            else
            {
                // Remote reads state DWord as the expected kind; the local read passes no kind.
                value = RegistryHelper.GetRemoteRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, localKeyStr, kName, Microsoft.Win32.RegistryValueKind.DWord);
            }
            if (GetInt(value) == 1)
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }
        #endregion


        /// <summary>
        /// DTC访问权限配置
        /// </summary>
        /// <param name="property"></param>
        /// <param name="enabled"></param>
        public static void EnableDtcAccess(NetworkDtc property, bool enabled)
        {
            // Writes 1 or 0 as a DWORD to the same MSDTC Security value that AllowDtcAccess reads,
            // either locally or on ConfigInfo.MachineName.
            string localKeyStr = @"SOFTWARE\Microsoft\MSDTC\Security";

            string kName = GetDtcKeyName(property);

            int value;
            if (enabled)
            {
                value = 1;
            }
            else
            {
                value = 0;
            }
            if (ConfigInfo.IsLocalHost)
            {
                RegistryHelper.SetLocalRegistryValue(Microsoft.Win32.Registry.LocalMachine, localKeyStr, kName, value, Microsoft.Win32.RegistryValueKind.DWord);
            }
            else 
            { 
                RegistryHelper.SetRemoteRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, localKeyStr, kName, value, Microsoft.Win32.RegistryValueKind.DWord);
            }
            
        }

        #region IsEnabledDCOM
        /// <summary>
        /// 判断是否启用在此计算机上启用分布式 COM
        /// </summary>
        /// <returns></returns>
        public static bool IsEnabledDCOM()
        {
            // Checks the string value EnableDCOM under HKLM\Software\Microsoft\Ole.
            bool result = false;
            string localKeyStr = @"Software\Microsoft\Ole";
            string kName = "EnableDCOM";
            object value = null;
            string tmpValue = null;
            if (ConfigInfo.IsLocalHost)
            {
                value = RegistryHelper.GetLocalRegistryValue(Microsoft.Win32.Registry.LocalMachine, localKeyStr, kName);
            }
            else
            {
                value = RegistryHelper.GetRemoteRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, localKeyStr, kName, Microsoft.Win32.RegistryValueKind.String);
            }
            // A missing value or a non-string value becomes null here.
            tmpValue = value as string;
            
            // Compares ignoring case, so both Y and y count as enabled; null compares unequal to
            // y, so it gives false.
            if (String.Compare(tmpValue, "y", true) == 0)
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }
        #endregion

        #region EnableDCOM
        /// <summary>
        /// 启用DCOM
        /// </summary>
        /// <param name="enabled"></param>
        public static void EnableDCOM(bool enabled)
        {
            // Writes Y or N as a string value, the form that IsEnabledDCOM reads back
            // case-insensitively.
            string localKeyStr = @"Software\Microsoft\Ole";
            string kName = "EnableDCOM";
            string value = null;
            if (enabled)
            {
                value = "Y";
            }
            else
            {
                value = "N";
            }

            if (ConfigInfo.IsLocalHost)
            {
                RegistryHelper.SetLocalRegistryValue(Microsoft.Win32.Registry.LocalMachine, localKeyStr, kName, value, Microsoft.Win32.RegistryValueKind.String);

            }
            else 
            { 
                RegistryHelper.SetRemoteRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, localKeyStr, kName, value, Microsoft.Win32.RegistryValueKind.String);
            }
        }
        #endregion

        #region GetOSName
        /// <summary>
        /// 获取操作系统名称
        /// </summary>
        /// <returns></returns>
        public static string GetOSName()
        {
            // The result is the ProductName value from HKLM\SOFTWARE\Microsoft\Windows
            // NT\CurrentVersion, or null when that value is missing or not a string. GetOSVersion
            // runs first and never stores null, so Split always has a string; remotely, its WMI
            // query runs before the registry is read.
            string strOsName = "Unknown";
            Hashtable htVer = GetOSVersion();
            string osVer = htVer["Version"] as string;

            string[] strSplit = osVer.Split('.');

            if (strSplit.Length > 0)
            {
                string localKeyStr = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
                string kName = "ProductName";
                if (ConfigInfo.IsLocalHost)
                {
                    strOsName = RegistryHelper.GetLocalRegistryValue(Microsoft.Win32.Registry.LocalMachine, localKeyStr, kName) as string;
                }
                else
                {
                    strOsName = RegistryHelper.GetRemoteRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, localKeyStr, kName, Microsoft.Win32.RegistryValueKind.String) as string;
                }
            }
            return strOsName;
        }
        #endregion


        /// <summary>
        /// 获取补丁
        /// </summary>
        /// <returns></returns>
        public static List<string> GetHotFix()
        {
            // Lists the subkey names under the HotFix key. Locally, a missing key leaves the list
            // empty. Remotely, the list comes from the WMI StdRegProv EnumKey method, called with
            // ConfigInfo's credentials.
            List<string> list = new List<string>();
            string localKeyStr = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\HotFix";

            string[] keyNames = null;
            if (ConfigInfo.IsLocalHost)
            {
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(localKeyStr);
                if (rk != null)
                {
                    keyNames = rk.GetSubKeyNames();
                    rk.Close();
                }
            }
            else
            {
                ConnectionOptions connOptions = new ConnectionOptions();
                connOptions.Username = ConfigInfo.UserName;
                connOptions.Password = ConfigInfo.Password;
                // StdRegProv is opened in root\default, unlike the cimv2 queries elsewhere in this
                // class.
                ManagementScope scope = new ManagementScope("\\\\" + ConfigInfo.MachineName + "\\root\\default", connOptions);
                ManagementClass mc = new ManagementClass(scope, new ManagementPath("StdRegProv"), null);

                // Predefined handle value that StdRegProv expects for HKEY_LOCAL_MACHINE.
                uint HKEY_LOCAL_MACHINE = 0x80000002;     
                ManagementBaseObject inParams = mc.GetMethodParameters("EnumKey");
                inParams["hDefKey"] = HKEY_LOCAL_MACHINE;
                inParams["sSubKeyName"] = localKeyStr;
                
                ManagementBaseObject outParams = mc.InvokeMethod("EnumKey", inParams, null);

                // sNames is null when the key is missing, and then the list stays empty.
                keyNames = outParams["sNames"] as string[];
            }

            if (keyNames != null && keyNames.Length > 0)
            {
                list.AddRange(keyNames);
            }
            return list;
        }

        /// <summary>
        /// 获得全部WMI查找补丁
        /// </summary>
        /// <returns></returns>
        public static List<Hashtable> GetFixList()
        {
            // Returns one Hashtable per Win32_QuickFixEngineering instance, keyed by every WMI
            // property name and holding its raw value, which may be null. Locally it queries
            // \\localhost\root\cimv2 with no explicit credentials; remotely it queries the target
            // machine with ConfigInfo's user name and password.
            List<Hashtable> list = new List<Hashtable>();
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

            SelectQuery query = new SelectQuery("select * from Win32_QuickFixEngineering");
            ManagementObjectSearcher mos = new ManagementObjectSearcher(scope, query);
            foreach (ManagementObject mo in mos.Get())
            {
                Hashtable ht = new Hashtable();
                foreach (PropertyData pd in mo.Properties)
                {
                    ht.Add(pd.Name, pd.Value);
                }
                list.Add(ht);
            }
            return list;
        }

        /// <summary>
        /// 是否共享IpC
        /// </summary>
        /// <returns></returns>
        public static bool IsShareIPC()
        {
            // True as soon as a Win32_Share instance is named IPC$, compared ignoring case. The
            // loop stops at that share. It returns false when no share matches, including when the
            // share list is empty.
            bool result = false;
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

            SelectQuery query = new SelectQuery("select * from Win32_Share");
            ManagementObjectSearcher mos = new ManagementObjectSearcher(scope, query);

            foreach (ManagementObject mo in mos.Get())
            {
                string name = mo["Name"] as string;
                if (String.Compare(name, "IPC$", true) == 0)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// 获取操作系统的版本号和SP版本
        /// </summary>
        /// <returns></returns>
        public static Hashtable GetOSVersion()
        {
            // Returns a Hashtable whose Version and SP entries are never null. Locally, Version is
            // Major.Minor.Build from Environment.OSVersion, for example 6.1.7601, and SP is its
            // ServicePack text. Remotely, both come from Win32_OperatingSystem, and finding no
            // instance leaves both empty.
            Hashtable ht = new Hashtable();
            string version = "";
            string csdVersion = "";
            if (ConfigInfo.IsLocalHost)
            {
                version = string.Format("{0}.{1}.{2}", Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, Environment.OSVersion.Version.Build);
                csdVersion = System.Environment.OSVersion.ServicePack;
            }
            else
            {
                ManagementScope scope = null;
                string strPath = string.Format("\\\\{0}\\root\\cimv2", ConfigInfo.MachineName);
                ConnectionOptions connOptions = new ConnectionOptions();
                connOptions.Username = ConfigInfo.UserName;
                connOptions.Password = ConfigInfo.Password;
                scope = new ManagementScope(strPath, connOptions);

                // Only the first OS instance is read.
                SelectQuery query = new SelectQuery("Win32_OperatingSystem");
                ManagementObjectSearcher mos = new ManagementObjectSearcher(scope, query);
                foreach (ManagementObject mo in mos.Get())
                {
                    version = mo["Version"] as string;
                    csdVersion = mo["CSDVersion"] as string;
                    break;
                }
            }
            // A null WMI property becomes an empty string, so callers such as GetOSName can split
            // Version without a null check.
            ht["Version"] = version == null ? "" : version;
            ht["SP"] = csdVersion == null ? "" : csdVersion;
            return ht;
        }

        #region 传输安全级别

        /// <summary>
        /// 显示传输安全级别
        /// </summary>
        /// <returns></returns>
        public static Hashtable GetAuthLevel()
        {
            // Maps each app that IsNeedDeal accepts to true when its Authentication is the Connect
            // level and its ImpersonationLevel is Identify, and to false otherwise. This method
            // only reads; RepairAuthLevel applies the same test and writes.
            Hashtable result = new Hashtable();

            COMAdmin.COMAdminCatalogCollection appCollection = GetCatalogCollection();
            // COM+ catalog collections are empty until Populate loads them, so this call must come
            // before enumeration.
            appCollection.Populate();
            System.Collections.IEnumerator enumerator = appCollection.GetEnumerator();

            while (enumerator.MoveNext())
            {
                COMAdmin.ICatalogObject app = (COMAdmin.ICatalogObject)enumerator.Current;
                if (IsNeedDeal(app))
                {

                    int Authentication = GetInt(app.get_Value("Authentication"));
                    int ImpersonationLevel = GetInt(app.get_Value("ImpersonationLevel"));
                    if (Authentication == (int)COMAdmin.COMAdminAuthenticationLevelOptions.COMAdminAuthenticationLevelConnect
                        && ImpersonationLevel == (int)COMAdmin.COMAdminImpersonationLevelOptions.COMAdminImpersonationIdentify)
                    {
                        // Add throws on a duplicate name, so two apps with the same name would
                        // abort the scan.
                        result.Add(app.Name as string, true);
                    }
                    else
                    {
                        result.Add(app.Name as string, false);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 修复传输安全级别
        /// </summary>
        /// <returns></returns>
        public static Hashtable RepairAuthLevel()
        {
            // An empty result means every accepted app already had both wanted values.
            lock (m_objLock)
            {
                Hashtable result = new Hashtable();

                COMAdmin.COMAdminCatalogCollection appCollection = GetCatalogCollection();
                appCollection.Populate();
                System.Collections.IEnumerator enumerator = appCollection.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    COMAdmin.ICatalogObject app = (COMAdmin.ICatalogObject)enumerator.Current;
                    if (IsNeedDeal(app))
                    {

                        int Authentication = GetInt(app.get_Value("Authentication"));
                        int ImpersonationLevel = GetInt(app.get_Value("ImpersonationLevel"));
                        if (Authentication != (int)COMAdmin.COMAdminAuthenticationLevelOptions.COMAdminAuthenticationLevelConnect
                            || ImpersonationLevel != (int)COMAdmin.COMAdminImpersonationLevelOptions.COMAdminImpersonationIdentify)
                        {
                            // Both values are written whenever either one differs, even when the
                            // other already matched.
                            app.set_Value("Authentication", COMAdmin.COMAdminAuthenticationLevelOptions.COMAdminAuthenticationLevelConnect);
                            app.set_Value("ImpersonationLevel", COMAdmin.COMAdminImpersonationLevelOptions.COMAdminImpersonationIdentify);
                            // Saving inside the loop means apps changed before a failure keep
                            // their new values.
                            appCollection.SaveChanges();
                            // Add comes after SaveChanges, so a duplicate app name throws only
                            // after that app's change is stored.
                            result.Add(app.Name as string, true);
                        }
                    }
                }
                return result;
            }
        }

        #endregion

        #region 启用访问检查
        /// <summary>
        /// 显示启用访问检查
        /// </summary>
        /// <returns></returns>
        public static Hashtable GetAccessChecksLevel()
        {
            // True for an accepted app whose AccessChecksLevel equals the application-level
            // option, false for any other value.
            Hashtable result = new Hashtable();

            COMAdmin.COMAdminCatalogCollection appCollection = GetCatalogCollection();
            appCollection.Populate();
            System.Collections.IEnumerator enumerator = appCollection.GetEnumerator();

            while (enumerator.MoveNext())
            {
                COMAdmin.ICatalogObject app = (COMAdmin.ICatalogObject)enumerator.Current;
                if (IsNeedDeal(app))
                {

                    int AccessChecksLevel = GetInt(app.get_Value("AccessChecksLevel"));
                    if (AccessChecksLevel == (int)COMAdmin.COMAdminAccessChecksLevelOptions.COMAdminAccessChecksApplicationLevel)
                    {
                        result.Add(app.Name as string, true);
                    }
                    else
                    {
                        result.Add(app.Name as string, false);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 修复启用访问检查
        /// </summary>
        /// <returns></returns>
        public static Hashtable RepairAccessChecksLevel()
        {
            // Sets AccessChecksLevel to the application-level option on each accepted app where it
            // differs, saving the collection after each change. Only the changed names are
            // returned, each mapped to true.
            lock (m_objLock)
            {
                Hashtable result = new Hashtable();

                COMAdmin.COMAdminCatalogCollection appCollection = GetCatalogCollection();
                appCollection.Populate();
                System.Collections.IEnumerator enumerator = appCollection.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    COMAdmin.ICatalogObject app = (COMAdmin.ICatalogObject)enumerator.Current;
                    if (IsNeedDeal(app))
                    {

                        int AccessChecksLevel = GetInt(app.get_Value("AccessChecksLevel"));
                        if (AccessChecksLevel != (int)COMAdmin.COMAdminAccessChecksLevelOptions.COMAdminAccessChecksApplicationLevel)
                        {
                            app.set_Value("AccessChecksLevel", COMAdmin.COMAdminAccessChecksLevelOptions.COMAdminAccessChecksApplicationLevel);
                            appCollection.SaveChanges();
                            result.Add(app.Name as string, true);
                        }
                    }
                }
                return result;
            }
        }
        #endregion

        #region 安全启用模式
        /// <summary>
        /// 显示安全启用模式
        /// </summary>
        /// <returns></returns>
        public static Hashtable GetAppAccessCheck()
        {
            // The sense is inverted: true means ApplicationAccessChecksEnabled is off for that
            // app. GetBool treats anything that is not a boxed bool as false, so such an app also
            // reports true.
            Hashtable result = new Hashtable();

            COMAdmin.COMAdminCatalogCollection appCollection = GetCatalogCollection();
            appCollection.Populate();
            System.Collections.IEnumerator enumerator = appCollection.GetEnumerator();

            while (enumerator.MoveNext())
            {
                COMAdmin.ICatalogObject app = (COMAdmin.ICatalogObject)enumerator.Current;
                if (IsNeedDeal(app))
                {

                    bool ApplicationAccessChecksEnabled = GetBool(app.get_Value("ApplicationAccessChecksEnabled"));
                    if (!ApplicationAccessChecksEnabled)
                    {
                        result.Add(app.Name as string, true);
                    }
                    else
                    {
                        result.Add(app.Name as string, false);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 修复安全启用模式
        /// </summary>
        /// <returns></returns>
        public static Hashtable RepairAppAccessCheck()
        {
            // Turns ApplicationAccessChecksEnabled off on each accepted app where it reads as
            // true, saving after each change, and returns those names mapped to true. Apps whose
            // value is not a boxed bool are left unchanged.
            lock (m_objLock)
            {
                Hashtable result = new Hashtable();

                COMAdmin.COMAdminCatalogCollection appCollection = GetCatalogCollection();
                appCollection.Populate();
                System.Collections.IEnumerator enumerator = appCollection.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    COMAdmin.ICatalogObject app = (COMAdmin.ICatalogObject)enumerator.Current;
                    if (IsNeedDeal(app))
                    {

                        bool ApplicationAccessChecksEnabled = GetBool(app.get_Value("ApplicationAccessChecksEnabled"));
                        if (ApplicationAccessChecksEnabled)
                        {
                            app.set_Value("ApplicationAccessChecksEnabled", false);
                            appCollection.SaveChanges();
                            result.Add(app.Name as string, true);
                        }
                    }
                }
                return result;
            }
        }
        #endregion

        /// <summary>
        /// 获取目录构架信息
        /// </summary>
        /// <returns></returns>
        private static COMAdmin.COMAdminCatalogCollection GetCatalogCollection()
        {
            // Creates a new COM+ catalog on each call and connects it to ConfigInfo.MachineName
            // when the target is remote. The Applications collection is returned unpopulated, so
            // each caller calls Populate itself.
            COMAdmin.COMAdminCatalogClass catalog = new COMAdmin.COMAdminCatalogClass();

            if (!ConfigInfo.IsLocalHost)
            {
                string machineName = ConfigInfo.MachineName;
                catalog.Connect(machineName);
            }

            COMAdmin.COMAdminCatalogCollection appCollection = (COMAdmin.COMAdminCatalogCollection)catalog.GetCollection("Applications");

            return appCollection;
        }

        /// <summary>
        /// 判断当前的应用程序是否是K/3组件
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        private static bool IsNeedDeal(COMAdmin.ICatalogObject app)
        {
            // Accepts only apps whose Activation parses as 1 and whose name starts with ebo or kd,
            // ignoring case. Example: a server app named kdTest passes, while a library app with
            // the same name does not.
            bool result = false;

            int Activation = GetInt(app.get_Value("Activation"));
            //0：library  1:server
            if (Activation == 1)
            {
                string appName = app.Name as string;

                if (appName.StartsWith("ebo", StringComparison.CurrentCultureIgnoreCase) ||
                    appName.StartsWith("kd", StringComparison.CurrentCultureIgnoreCase))
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// 获取Int
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private static int GetInt(object obj)
        {
            // Formats obj with {0} and parses the text. A boxed number or a numeric string
            // converts; null, empty text, non-numbers and values outside the int range all yield
            // 0. Example: "3" gives 3, and null gives 0 through an empty string.
            int result;
            string tmp = string.Format("{0}", obj);
            int.TryParse(tmp, out result);
            return result;
        }
        /// <summary>
        /// 获取Bool
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private static bool GetBool(object obj)
        {
            // Only a boxed bool counts. Null, strings such as "true", and numbers all give false.
            bool result = false;
            if (obj is bool)
            {
                result = (bool)obj;
            }
            return result;
        }
    }
}
