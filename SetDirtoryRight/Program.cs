/*
 * On start-up, grants Everyone full control of the folder the program runs from, when that folder
 * is on an NTFS drive. Main trims the base directory and asks WMI's Win32_LogicalDisk for the file
 * system of its drive letter, and stops unless the answer is NTFS. FindTrustee then reads the
 * folder's DACL through Win32_LogicalFileSecuritySetting, and the program stops if Everyone
 * already has an allowing full-control entry, so repeated runs do not keep adding entries.
 * Otherwise SetDACL resolves the account's SID with LookupAccountName and writes the DACL back
 * with one more entry.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections;
using System.Management;


namespace SetDirtoryRight
{
    public class Program
    {
        /// <summary>
        /// On success the call fills sid, sets cbSid to the SID's byte length and sets
        /// cbReferencedDomainName to the domain name's length. It returns false when a buffer is
        /// too small or the name is unknown.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LookupAccountName")]
        public static extern bool LookupAccountName(string lpSystemName, string lpAccountName, byte[] sid, ref int cbSid, StringBuilder ReferencedDomainName, ref int cbReferencedDomainName, ref int peUse);
        public static void Main(string[] args)
        {
            Console.WriteLine("正在进行系统设置......");
            string filePath = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a separator, so "C:\App\" becomes "C:\App". The first
            // character is then taken as the drive letter.
            filePath = filePath.Substring(0, filePath.Length - 1);

            string fileSystem = GetFileSystem(filePath.Substring(0, 1));

            //文件格式为NTFS时
            if (fileSystem != "NTFS")
            {
                // The file system is not NTFS, or no disk matched and the string is empty: exit
                // without touching permissions or printing the completion line.
                return;
            }

            //判断Everyone是否具有某个文件夹及其子目录的完全控制权限
            if (FindTrustee(filePath, "Everyone"))
            {
                return;
            }
           
            SetDACL(filePath, "Everyone");
            Console.WriteLine("系统设置完成......");
        }

        //获取某个磁盘的分区格式
        public static String GetFileSystem(string diskName)
        {
            string fileSystem = "";
            // Only FileSystem is selected, and ":" is appended so that "C" is matched as "C:". If
            // several values are read, the last one wins; if nothing matches, the result is the
            // empty string.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select filesystem from Win32_LogicalDisk where name='" + diskName.Replace("'", "\\'") + ":'");
            ManagementObjectCollection moc = searcher.Get();
            PropertyDataCollection pdc;
            foreach (ManagementObject mo in moc)
            {
                pdc = mo.Properties;
                foreach (PropertyData pd in pdc)
                {
                    fileSystem = pd.Value.ToString();
                }
            }
            return fileSystem;
        }

        //用于判断文件或者文件夹是否已经具有完全控制权限
        public static bool FindTrustee(string filePath, string userName)
        {
            //文件描述符中的保护信息
            ArrayList trustees = new ArrayList();

            ///创建管理路径
            ManagementPath path = new ManagementPath();
            path.Server = ".";
            path.NamespacePath = @"root\cimv2";
            path.RelativePath = "Win32_LogicalFileSecuritySetting.Path='" + filePath.Replace("'", "\\'") + "'";

            ManagementObject securitySetting = new ManagementObject(path);
            //用于保存方法的输出参数
            ManagementBaseObject outParams = securitySetting.InvokeMethod("GetSecurityDescriptor", null, null);

            // 检查返回值
            if ((uint)(outParams.Properties["ReturnValue"].Value) != 0)
                throw new Exception("获取文件描述符失败");

            //获取文件描述符存储保护参数的Descriptor对象
            ManagementBaseObject descriptor = (ManagementBaseObject)(outParams.Properties["Descriptor"].Value);
            //获取Descriptor的保护列表
            ManagementBaseObject[] dacl = (ManagementBaseObject[])(descriptor.Properties["Dacl"].Value);

            // Only entries of type 0 (access allowed) whose mask holds every bit of 2032127
            // (0x1F01FF, full file access) are kept. For example, the read-and-execute mask
            // 0x1200A9 ANDs to 0x1200A9 and is skipped. Inherited entries count as well, since
            // AceFlags is not read.
            for (int j = 0; j < dacl.Length; j++)
            {
                //只有允许（AceType为0）且包含完全控制权限的项才算数
                if (Convert.ToUInt32(dacl[j].Properties["AceType"].Value) == 0 && (Convert.ToUInt32(dacl[j].Properties["AccessMask"].Value) & 2032127) == 2032127)
                    trustees.Add(((ManagementBaseObject)dacl[j].Properties["Trustee"].Value).Properties["Name"].Value);          
            }
            // ArrayList.Contains compares with Equals, so the name must match exactly, case
            // included.
            if (trustees.Contains(userName))
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        //设置某个用户对文件夹的访问控制列表
        public static void SetDACL(string filePath, string userName)
        {
            //声明参数
            int cchSid = 28;
            // The SID buffer starts at 28 bytes; a longer SID makes the lookup fail. peUse
            // receives the account type, which is not used afterwards.
            byte[] sid = new byte[cchSid];
            StringBuilder referencedDomainName = new StringBuilder(255);
            int cchReferencedDomainName = 255;
            int peUse = 255;

            //获取sid值,SID用于标识 Windows 2000 中的一个账户或另一类安全主体。
            bool found = LookupAccountName(null, userName, sid, ref cchSid, referencedDomainName, ref cchReferencedDomainName, ref peUse);

            if(!found){
                // When the lookup fails, the method returns quietly and the DACL is left as it
                // was.
                return;
            }
            //LookupAccountName返回SID的实际长度，Trustee只带这些字节
            Array.Resize(ref sid, cchSid);
                                  
            //创建管理路径
            ManagementPath path = new ManagementPath();
            path.Server = ".";
            path.NamespacePath = @"root\cimv2";
            path.RelativePath = "Win32_LogicalFileSecuritySetting.Path='" + filePath.Replace("'", "\\'") + "'";

            ManagementObject securitySetting = new ManagementObject(path);

            //用于保存方法的输出参数
            ManagementBaseObject outParams = securitySetting.InvokeMethod("GetSecurityDescriptor", null, null);
            // 检查返回值
            if ((uint)(outParams.Properties["ReturnValue"].Value) != 0)
                throw new Exception("获取文件描述符失败");

            //获取文件描述符存储保护参数的Descriptor对象
            ManagementBaseObject descriptor = (ManagementBaseObject)(outParams.Properties["Descriptor"].Value);
            //获取Descriptor的保护列表
            ManagementBaseObject[] dacl = (ManagementBaseObject[])(descriptor.Properties["Dacl"].Value);

            // The first existing entry is copied as a template, so the new entry has the shape WMI
            // expects. This needs the DACL to hold at least one entry.
            ManagementBaseObject everyone = (ManagementBaseObject)dacl[0].Clone();

            //这里是直接创建Everyone的ACL，权限数值可以根据需要改变
            ManagementBaseObject trustee = (ManagementBaseObject)everyone.Properties["Trustee"].Value;
            // Domain, name, SID bytes and SID length all come from the lookup; a SID trimmed to 12
            // bytes gives SidLength 12.
            trustee.Properties["Domain"].Value = referencedDomainName.ToString();
            trustee.Properties["Name"].Value = userName;
            trustee.Properties["SID"].Value = sid;
            trustee.Properties["SidLength"].Value = cchSid;

            everyone.Properties["Trustee"].Value = trustee;
            // This mask is the one FindTrustee tests for. AceFlags 3 is object-inherit plus
            // container-inherit, so files and subfolders inherit the entry, and AceType 0 allows
            // access.
            everyone.Properties["AccessMask"].Value = 2032127;
            everyone.Properties["AceFlags"].Value = 3;
            everyone.Properties["AceType"].Value = 0;


            ///将文件夹原有权限拷贝至新数组，保留原有权限
            ManagementBaseObject[] newDacl = new ManagementBaseObject[dacl.Length + 1];


            for (int i = 0; i < dacl.Length; i++)
            {
                newDacl[i] = dacl[i];
            }

            // The existing entries keep their order, and the new entry goes last.
            newDacl[dacl.Length] = everyone;

            descriptor.Properties["Dacl"].Value = newDacl;

            ///设置文件的访问列表
            securitySetting.Scope.Options.EnablePrivileges = true;
            // The whole descriptor, with its other parts as they were read, is passed back to
            // SetSecurityDescriptor after privileges are enabled on the scope.
            ManagementBaseObject inParams = securitySetting.GetMethodParameters("SetSecurityDescriptor");
            inParams["Descriptor"] = descriptor;
            outParams = securitySetting.InvokeMethod("SetSecurityDescriptor", inParams, null);
            // 检查返回值
            if ((uint)(outParams.Properties["ReturnValue"].Value) != 0)
                throw new Exception("设置文件描述符失败");
        }
    }
}
