/*
 * Reads and changes machine settings on this computer or on the remote machine named in
 * ConfigInfo. Registry lookups go through GetRegistryValue, which picks the local or remote
 * RegistryHelper call, and WMI work goes through GetScope, which builds a fresh root\cimv2 scope
 * on every call. Disk, directory and account lookups share FindInstance, a Name-equality query
 * keeping only the first match. Permission checks and changes both fetch the directory's security
 * descriptor first; setting rights appends one entry to its DACL and writes the whole descriptor
 * back.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// 系统信息帮助类：注册表经RegistryHelper读取，磁盘、目录、权限、账户和进程经WMI，
    /// 按ConfigInfo.IsLocalHost访问本机或远程机器
    /// </summary>
    public class SystemInfoHelper
    {
        /// <summary>
        /// Unit labels indexed by how many times ChangeDiskSizeToUnit divides by 1024; TB is the
        /// largest.
        /// </summary>
        private static readonly string[] m_units = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// 是否安装了指定版本的.NET Framework
        /// </summary>
        public static bool IsDotNetFxInstalled(FrameworkVersion version)
        {
            string keyName = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\" + (version == FrameworkVersion.V20 ? "v2.0.50727" : "v1.1.4322");
            // Convert.ToString turns a null value into an empty string, so a missing value counts
            // as not installed; only the text "1" counts as installed.
            return Convert.ToString(GetRegistryValue(keyName, "Install", RegistryValueKind.DWord)) == "1";
        }

        /// <summary>
        /// .NET Framework的安装目录，以\结尾
        /// </summary>
        public static string GetDotnetFrameworkPath()
        {
            return GetRegistryValue(@"SOFTWARE\Microsoft\.NETFramework", "InstallRoot", RegistryValueKind.String).ToString();
        }

        /// <summary>
        /// 指定版本的ASP.NET是否已注册
        /// </summary>
        public static bool IsAspNetRegistered(FrameworkVersion version)
        {
            string keyName = @"SOFTWARE\Microsoft\ASP.NET\" + (version == FrameworkVersion.V20 ? "2.0.50727.0" : "1.1.4322.0");
            return GetRegistryValue(keyName, "DllFullPath", RegistryValueKind.String).ToString().Length > 0;
        }

        /// <summary>
        /// 磁盘的文件系统，如NTFS；drive形如"C:"
        /// </summary>
        public static string GetLogicalDiskFileSystem(string drive)
        {
            ManagementObject disk = FindInstance("Win32_LogicalDisk", drive);
            // An unknown drive gives an empty string, and a null FileSystem property also formats
            // as empty.
            return disk == null ? "" : string.Format("{0}", disk["FileSystem"]);
        }

        /// <summary>
        /// 磁盘大小和剩余空间，单位为字节
        /// </summary>
        public static void GetLogicalDiskSize(string drive, out ulong size, out ulong freeSize)
        {
            ManagementObject disk = FindInstance("Win32_LogicalDisk", drive);
            size = disk == null ? 0 : Convert.ToUInt64(disk["Size"]);
            freeSize = disk == null ? 0 : Convert.ToUInt64(disk["FreeSpace"]);
        }

        /// <summary>
        /// 以能容纳的最大单位表示字节数，保留两位小数，如"1.46 GB"
        /// </summary>
        public static string ChangeDiskSizeToUnit(double size)
        {
            int unit = 0;
            // Example: 1536 divides once to 1.5 and prints "1.50 KB"; 2^50 stops at TB after four
            // divisions and prints "1024.00 TB".
            while (size >= 1024 && unit < m_units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return size.ToString("0.00") + " " + m_units[unit];
        }

        /// <summary>
        /// 目录是否存在
        /// </summary>
        public static bool IsDirectoryExists(string path)
        {
            return FindInstance("Win32_Directory", path) != null;
        }

        /// <summary>
        /// 本地账户是否存在
        /// </summary>
        public static bool IsLocalAccountExists(string accountName)
        {
            return FindInstance("Win32_Account", accountName) != null;
        }

        /// <summary>
        /// 账户对目录是否具有全部指定的权限（允许的访问控制项）
        /// </summary>
        public static bool CheckDirectoryPermision(string accountName, AccessPrivileges privileges, string path)
        {
            // GetSecurityDescriptor throws when WMI returns a nonzero code, so an unreadable path
            // raises an exception rather than returning false.
            ManagementBaseObject descriptor = GetSecurityDescriptor(GetSecuritySetting(path));
            uint rights = (uint)privileges;
            foreach (ManagementBaseObject ace in (ManagementBaseObject[])descriptor["Dacl"])
            {
                ManagementBaseObject trustee = (ManagementBaseObject)ace["Trustee"];
                // Needs AceType 0, a trustee Name equal to accountName ignoring case, and every
                // requested bit within one entry: rights 0x3 with mask 0x7 passes, mask 0x1 fails,
                // and bits spread over several entries do not add up. Only the name is compared,
                // so a same-named account from another domain also matches.
                if (Convert.ToUInt32(ace["AceType"]) == 0
                    && string.Compare(trustee["Name"] as string, accountName, true) == 0
                    && (Convert.ToUInt32(ace["AccessMask"]) & rights) == rights)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 为账户添加对目录的允许访问控制项，子目录和文件继承
        /// </summary>
        public static bool SetDirectoryPermision(string accountName, AccessPrivileges privileges, string path)
        {
            ManagementObject setting = GetSecuritySetting(path);
            ManagementBaseObject descriptor = GetSecurityDescriptor(setting);
            ManagementBaseObject[] dacl = (ManagementBaseObject[])descriptor["Dacl"];

            // The trustee is identified by name alone; no domain or SID is set here.
            ManagementBaseObject trustee = new ManagementClass(GetScope(), new ManagementPath("Win32_Trustee"), null).CreateInstance();
            trustee["Name"] = accountName;
            ManagementBaseObject ace = new ManagementClass(GetScope(), new ManagementPath("Win32_ACE"), null).CreateInstance();
            ace["Trustee"] = trustee;
            ace["AccessMask"] = (uint)privileges;
            ace["AceFlags"] = 3u;
            ace["AceType"] = 0u;

            // The new entry goes after the existing ones, which are kept; calling this twice adds
            // a second identical entry.
            ManagementBaseObject[] newDacl = new ManagementBaseObject[dacl.Length + 1];
            dacl.CopyTo(newDacl, 0);
            newDacl[dacl.Length] = ace;
            descriptor["Dacl"] = newDacl;

            ManagementBaseObject inParams = setting.GetMethodParameters("SetSecurityDescriptor");
            inParams["Descriptor"] = descriptor;
            // The whole modified descriptor is written back in one call; a ReturnValue of 0 is
            // success, and any other code returns false rather than throwing.
            ManagementBaseObject outParams = setting.InvokeMethod("SetSecurityDescriptor", inParams, null);
            return Convert.ToUInt32(outParams["ReturnValue"]) == 0;
        }

        /// <summary>
        /// 在目标机器上启动命令行
        /// </summary>
        public static bool ExecuteCommandLine(string commandLine)
        {
            ManagementClass process = new ManagementClass(GetScope(), new ManagementPath("Win32_Process"), null);
            // The arguments are the command line followed by unset working directory, startup
            // information and process id; the result is the WMI return code, where 0 means the
            // process was started, not that it finished or succeeded.
            object result = process.InvokeMethod("Create", new object[] { commandLine, null, null, null });
            return Convert.ToUInt32(result) == 0;
        }

        private static object GetRegistryValue(string subKeyName, string keyName, RegistryValueKind valueKind)
        {
            if (ConfigInfo.IsLocalHost)
            {
                return RegistryHelper.GetLocalRegistryValue(Registry.LocalMachine, subKeyName, keyName);
            }
            return RegistryHelper.GetRemoteRegistryValue(RegistryHive.LocalMachine, subKeyName, keyName, valueKind);
        }

        private static ManagementScope GetScope()
        {
            string strPath = "\\\\{0}\\root\\cimv2";
            if (ConfigInfo.IsLocalHost)
            {
                return new ManagementScope(string.Format(strPath, "localhost"));
            }
            // Remote connections use the configured user name and password; the local scope is
            // built without credentials.
            ConnectionOptions connOptions = new ConnectionOptions();
            connOptions.Username = ConfigInfo.UserName;
            connOptions.Password = ConfigInfo.Password;
            return new ManagementScope(string.Format(strPath, ConfigInfo.MachineName), connOptions);
        }

        /// <summary>
        /// The first instance of the class whose Name is the given value, or null.
        /// </summary>
        private static ManagementObject FindInstance(string className, string name)
        {
            // The name passes through ServiceHelper.EscapeWql before being placed inside the
            // single-quoted WQL literal.
            ObjectQuery query = new ObjectQuery("select * from " + className + " where Name = '" + ServiceHelper.EscapeWql(name) + "'");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(GetScope(), query))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    return mo;
                }
            }
            return null;
        }

        private static ManagementObject GetSecuritySetting(string path)
        {
            ManagementObject setting = new ManagementObject(new ManagementPath("Win32_LogicalFileSecuritySetting.Path='" + ServiceHelper.EscapeWql(path) + "'"));
            // Scope is assigned after construction so the object binds to the local or remote
            // namespace from GetScope when first used.
            setting.Scope = GetScope();
            return setting;
        }

        private static ManagementBaseObject GetSecurityDescriptor(ManagementObject setting)
        {
            ManagementBaseObject outParams = setting.InvokeMethod("GetSecurityDescriptor", null, null);
            // Both permission methods rely on this throwing, with the WMI code in the message,
            // instead of handling a missing descriptor.
            if (Convert.ToUInt32(outParams["ReturnValue"]) != 0)
            {
                throw new Exception("GetSecurityDescriptor: " + outParams["ReturnValue"]);
            }
            return (ManagementBaseObject)outParams["Descriptor"];
        }
    }
}
