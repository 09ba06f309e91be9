/*
 * Reads and writes registry data either locally through RegistryKey or, on the machine named in
 * ConfigInfo, through the WMI StdRegProv class in root\default, connecting with ConfigInfo's user
 * name and password. The local readers return an empty string when the subkey or value is missing.
 * The remote reader does the same when WMI returns no value or the value kind is unsupported, so
 * callers can call ToString on the result. GetKDWebConfigValue picks the local or remote path from
 * ConfigInfo.IsLocalHost, and each method rewraps an exception as a plain Exception with the
 * original as inner exception.
 */
using System;
using Microsoft.Win32;
using System.Management;

namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// 描述对注册表访问的类
    /// </summary>
    public class RegistryHelper
    {
        /// <summary>
        /// 取得本地子健的值列表
        /// </summary>
        /// <param name="rootKey">根健</param>
        /// <param name="subKeyName">子健名称</param>
        public static object GetLocalSubKeyValue(RegistryKey rootKey, string subKeyName)
        {
            try
            {
                // Returns the opened key's full name, not any value in it: Registry.LocalMachine
                // with SOFTWARE\Foo gives HKEY_LOCAL_MACHINE\SOFTWARE\Foo. A missing subkey gives
                // an empty string.
                RegistryKey subKey = rootKey.OpenSubKey(subKeyName);
                if (subKey != null)
                {
                    string name = subKey.Name;
                    subKey.Close();
                    return name;
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// 获取本地注册表key的值
        /// </summary>
        /// <param name="rootKey">根键</param>
        /// <param name="subKeyName">子键名称</param>
        /// <param name="key">key</param>
        /// <returns></returns>
        public static object GetLocalRegistryValue(RegistryKey rootKey, string subKeyName, string key)
        {
            try
            {
                RegistryKey subKey = rootKey.OpenSubKey(subKeyName);
                if (subKey != null)
                {
                    // With an empty string as the default, a missing value and a missing subkey
                    // both produce an empty string, and so does a value that is itself empty; the
                    // caller cannot tell these cases apart.
                    object value = subKey.GetValue(key, "");
                    subKey.Close();
                    return value;
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// 设置本地注册健的值
        /// </summary>
        /// <param name="rootKey">根健</param>
        /// <param name="subKeyName">子健名称</param>
        /// <param name="keyName">注册健名称</param>
        /// <param name="keyValue">注册健的值</param>
        /// <param name="valueKind">值的类型</param>
        public static void SetLocalRegistryValue(RegistryKey rootKey, string subKeyName, string keyName, object keyValue, RegistryValueKind valueKind)
        {
            try
            {
                // Opens the subkey for writing but never creates it; if the subkey does not exist,
                // the method returns without writing anything.
                RegistryKey subKey = rootKey.OpenSubKey(subKeyName, true);
                if (subKey != null)
                {
                    subKey.SetValue(keyName, keyValue, valueKind);
                    subKey.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// 获取远程注册健的值
        /// </summary>
        /// <param name="rootKey">根健</param>
        /// <param name="subKeyName">子健</param>
        /// <param name="keyName">注册健名称</param>
        /// <param name="rvKind">值类型</param>
        public static object GetRemoteRegistryValue(RegistryHive rootKey, string subKeyName,
            string keyName, RegistryValueKind rvKind)
        {
            // result stays null only when an exception is thrown, and in that case the method
            // throws instead of returning it.
            object result = null;
            try
            {
                // The WMI scope is \\MachineName\root\default, built from the shared ConfigInfo
                // machine name and credentials.
                ConnectionOptions op = new ConnectionOptions();
                op.Username = ConfigInfo.UserName;
                op.Password = ConfigInfo.Password;

                ManagementScope msc = new ManagementScope("\\\\" + ConfigInfo.MachineName + "\\root\\default", op);
                ManagementClass mc = new ManagementClass(msc, new ManagementPath("StdRegProv"), null);
                // StdRegProv identifies a hive by a numeric handle, so each RegistryHive case sets
                // its number. A hive not listed keeps the starting value, which is the same number
                // the LocalMachine case sets.
                object registryKey = 2147483650u;
                switch (rootKey)
                {
                    case Microsoft.Win32.RegistryHive.ClassesRoot:
                        registryKey = 2147483648;
                        break;
                    case Microsoft.Win32.RegistryHive.CurrentConfig:
                        registryKey = 2147483653;
                        break;
                    case Microsoft.Win32.RegistryHive.CurrentUser:
                        registryKey = 2147483649;
                        break;
                    case Microsoft.Win32.RegistryHive.DynData:
                        registryKey = 2147483654;
                        break;
                    case Microsoft.Win32.RegistryHive.LocalMachine:
                        registryKey = 2147483650;
                        break;
                    case Microsoft.Win32.RegistryHive.PerformanceData:
                        registryKey = 2147483652;
                        break;
                    case Microsoft.Win32.RegistryHive.Users:
                        registryKey = 2147483651;
                        break;
                }
                string methodName = "";
                // Each supported value kind selects the matching StdRegProv getter. Any other
                // kind, such as QWord or Unknown, returns an empty string before InvokeMethod is
                // called.
                switch (rvKind)
                {
                    case Microsoft.Win32.RegistryValueKind.Binary:
                        methodName = "GetBinaryValue";
                        break;
                    case Microsoft.Win32.RegistryValueKind.DWord:
                        methodName = "GetDWORDValue";
                        break;
                    case Microsoft.Win32.RegistryValueKind.ExpandString:
                        methodName = "GetExpandedStringValue";
                        break;
                    case Microsoft.Win32.RegistryValueKind.MultiString:
                        methodName = "GetMultiStringValue";
                        break;
                    case Microsoft.Win32.RegistryValueKind.String:
                        methodName = "GetStringValue";
                        break;
                    default:
                        return "";
                }
                // The fourth slot is the output value: InvokeMethod writes the method's out
                // parameters back into this array, so parameters[3] holds the value read. If no
                // value came back it stays null, and that null is turned into an empty string.
                object[] parameters = new object[4] { registryKey, subKeyName, keyName, null };
                mc.InvokeMethod(methodName, parameters);
                if (parameters[3] != null)
                {
                    result = parameters[3];
                }
                else
                {
                    result = "";
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
            return result;
        }

        /// <summary>
        /// 设置远程机器的注册健在
        /// </summary>
        /// <param name="rootKey">根键</param>
        /// <param name="subKeyName">子键</param>
        /// <param name="keyName">注册健名称</param>
        /// <param name="keyValue">注册健值</param>
        /// <param name="valueKind">注册健值得类</param>
        public static void SetRemoteRegistryValue(RegistryHive rootKey, string subKeyName,
            string keyName, object keyValue, RegistryValueKind valueKind)
        {
            try
            {
                ConnectionOptions op = new ConnectionOptions();
                op.Username = ConfigInfo.UserName;
                op.Password = ConfigInfo.Password;
                ManagementScope msc = new ManagementScope("\\\\" + ConfigInfo.MachineName + "\\root\\default", op);
                ManagementClass mc = new ManagementClass(msc, new ManagementPath("StdRegProv"), null);

                // Maps the hive to its StdRegProv number exactly as GetRemoteRegistryValue does,
                // starting from the LocalMachine number for hives not listed.
                object registryKey = 2147483650u;
                switch (rootKey)
                {
                    case Microsoft.Win32.RegistryHive.ClassesRoot:
                        registryKey = 2147483648;
                        break;
                    case Microsoft.Win32.RegistryHive.CurrentConfig:
                        registryKey = 2147483653;
                        break;
                    case Microsoft.Win32.RegistryHive.CurrentUser:
                        registryKey = 2147483649;
                        break;
                    case Microsoft.Win32.RegistryHive.DynData:
                        registryKey = 2147483654;
                        break;
                    case Microsoft.Win32.RegistryHive.LocalMachine:
                        registryKey = 2147483650;
                        break;
                    case Microsoft.Win32.RegistryHive.PerformanceData:
                        registryKey = 2147483652;
                        break;
                    case Microsoft.Win32.RegistryHive.Users:
                        registryKey = 2147483651;
                        break;
                }
                string methodName = "";
                // Value kinds map to the StdRegProv setters the same way as the getters above.
                // Unlike the reader, an unmatched kind does not return early and leaves methodName
                // as an empty string.
                switch (valueKind)
                {
                    case Microsoft.Win32.RegistryValueKind.Binary:
                        methodName = "SetBinaryValue";
                        break;
                    case Microsoft.Win32.RegistryValueKind.DWord:
                        methodName = "SetDWORDValue";
                        break;
                    case Microsoft.Win32.RegistryValueKind.ExpandString:
                        methodName = "SetExpandedStringValue";
                        break;
                    case Microsoft.Win32.RegistryValueKind.MultiString:
                        methodName = "SetMultiStringValue";
                        break;
                    case Microsoft.Win32.RegistryValueKind.String:
                        methodName = "SetStringValue";
                        break;
                    default:
                        break;
                }
                // Here the fourth slot carries keyValue into the setter as an input rather than
                // receiving an output.
                object[] parameters = new object[4] { registryKey, subKeyName, keyName, keyValue };
                mc.InvokeMethod(methodName, parameters);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// 获取KD的注册表内容
        /// </summary>
        public static string GetKDWebConfigValue(string key)
        {
            try
            {
                // Reads a named value from the fixed WebConfig subkey under LocalMachine, either
                // locally or over WMI as a string value. Both paths yield an empty string when the
                // value is absent, so ToString never sees null.
                if (ConfigInfo.IsLocalHost)
                {

                    return GetLocalRegistryValue(Registry.LocalMachine,
                            @"SOFTWARE\KINGDEE\WebConfig", key).ToString();
                }
                else
                {
                  return GetRemoteRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\KINGDEE\WebConfig",key, Microsoft.Win32.RegistryValueKind.String).ToString();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
