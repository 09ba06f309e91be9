/*
 * Checks whether the NETWORK SERVICE account has full control of the .NET Framework v2.0
 * "Temporary ASP.NET Files" directory, and grants that control on request. Check passes a chain of
 * gates in order: .NET 2.0 installed, framework drive on NTFS, OS version read from the local or
 * remote registry at least 5.2, and the directory present. It records the outcome as a message and
 * in m_repairMode. Check also stores the directory path in m_dotnetTempPath, which Repair reuses,
 * so Repair only makes sense after a Check that got as far as the version test.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using Kingdee.K3;
using Kingdee.DeskTool.Detector.Common;

namespace Kingdee.DeskTool.Detector.IIS
{
	public class AspNetTempDirPermisionDetector : IDetector
    {
        /// <summary>
        /// Only Check fills this, from the framework path, once it passes the version test; Repair
        /// reads it as it is and does not rebuild it.
        /// </summary>
        private string m_dotnetTempPath = "";
        /// <summary>
        /// The last verdict of Check, exposed through RepairMode. The catch block does not assign
        /// it, so a failed Check leaves the previous verdict in place.
        /// </summary>
        enu_RepairMode m_repairMode;

        #region IDetector 成员

        public CheckInfo Check()
        {
            CheckInfo objCheckInfo = new CheckInfo();
            try
            {
                
                if (SystemInfoHelper.IsDotNetFxInstalled(FrameworkVersion.V20))
                {
                    // The first two characters of this path are taken as the drive, e.g. "C:" from
                    // a path that begins "C:\". That drive's file system is compared with NTFS
                    // without regard to case, and any other file system takes the no-repair branch
                    // at the end, whatever the message text says.
                    string strDotnetPath = SystemInfoHelper.GetDotnetFrameworkPath();

                    //文件系统为NTFS
                    if (SystemInfoHelper.GetLogicalDiskFileSystem(strDotnetPath.Substring(0, 2)).ToUpper() == "NTFS")
                    {
                        double dblOsVersion;
                        string strVersion = "";


                        if (ConfigInfo.IsLocalHost)
                        {
                            // Remote checks read the same value through the remote registry. If
                            // either lookup yields null, ToString throws and the catch reports the
                            // check as failed.
                            strVersion = RegistryHelper.GetLocalRegistryValue(
                                                Registry.LocalMachine,
                                                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                                                "CurrentVersion"
                                                ).ToString();
                        }
                        else
                        {
                            strVersion = RegistryHelper.GetRemoteRegistryValue(
                                RegistryHive.LocalMachine,
                                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                                "CurrentVersion",
                                RegistryValueKind.String
                                ).ToString();
                        }

                        // An empty version string adds no message and does not assign
                        // m_repairMode.
                        if (strVersion.Length > 0)
                        {
                            // The version is parsed with the invariant culture so that "5.2" keeps
                            // its dot as the decimal separator on any locale. "5.1" parses to 5.1
                            // and takes the older-OS branch below, while "6.1" passes the test.
                            dblOsVersion = double.Parse(strVersion, CultureInfo.InvariantCulture);

                            ///<summary>
                            ///检查操作系统为Windows Server 2003
                            ///因NETWORK SERVICE用户是从Windows Server 2003 中开始引入，
                            ///所以不存在Windows Server 2003之前的操作系统问题
                            ///</summary>
                            if (dblOsVersion >= 5.2)
                            {
                                // The framework path must end with a separator, because the
                                // version folder is appended to it directly.
                                m_dotnetTempPath = strDotnetPath + @"v2.0.50727\Temporary ASP.NET Files";

                                ///<summary>
                                ///检查目录是否存在
                                ///</summary>
                                if (SystemInfoHelper.IsDirectoryExists(m_dotnetTempPath))
                                {
                                    //检测NETWORK SERVICE有完全控制权限
                                    if (SystemInfoHelper.CheckDirectoryPermision("NETWORK SERVICE",AccessPrivileges.FullControl,m_dotnetTempPath))
                                    {
                                        objCheckInfo.Message.Add(ResManager.LoadKDString("[NETWORK SERVICE]用户对.NET Framework的临时目录有完全控制权限。", "013004050773", SubSystemType.SETUP));
                                        m_repairMode = enu_RepairMode.NoNeedRepair;
                                    }
                                    else
                                    {
                                        objCheckInfo.Message.Add(ResManager.LoadKDString("[NETWORK SERVICE]用户对.NET Framework的临时目录没有完全控制权限。", "013004050779", SubSystemType.SETUP));
                                        // Only this branch asks for Repair, which grants full
                                        // control on this same path.
                                        m_repairMode = enu_RepairMode.NeedRepair;
                                    }
                                }
                                else
                                {
                                    objCheckInfo.Message.Add(string.Format(ResManager.LoadKDString("目录[{0}]不存在。", "013004050780", SubSystemType.SETUP),m_dotnetTempPath));
                                    // Granting rights cannot fix a missing directory, so it is
                                    // marked unrepairable.
                                    m_repairMode = enu_RepairMode.UnRepairable;
                                }
                            }
                            else
                            {
                                objCheckInfo.Message.Add(ResManager.LoadKDString("操作系统版本低于Windows Server 2003，没有[NETWORK SERVICE]用户。", "013004050781", SubSystemType.SETUP));
                                m_repairMode = enu_RepairMode.NoNeedRepair;
                            } 
                        }
                    }
                    else
                    {
                        objCheckInfo.Message.Add(ResManager.LoadKDString("Microsoft .NET Framework所在磁盘格式为FAT32，无需设置目录权限。", "013004050782", SubSystemType.SETUP));
                        m_repairMode = enu_RepairMode.NoNeedRepair;
                    }
                }
                else
                {
                    objCheckInfo.Message.Add(ResManager.LoadKDString("没有安装Microsoft .NET Framework v2.0.50727，请先手工安装后再检测.NET Framework的临时目录的权限。", "013004050783", SubSystemType.SETUP));
                    m_repairMode = enu_RepairMode.NoNeedRepair;
                }
    
                // True means only that the gates were evaluated without an exception; the verdict
                // itself is in m_repairMode and the message.
                objCheckInfo.CheckStatus = true;
            }
            catch (Exception ex)
            {
                objCheckInfo.Message.Add(ResManager.LoadKDString("检测ASP.NET临时目录权限失败。", "013004050784", SubSystemType.SETUP));
                objCheckInfo.ErrorMessage = ex.Message;
                objCheckInfo.CheckStatus = false;   
            }
            return objCheckInfo;
        }

        public RepairInfo Repair()
        {
            RepairInfo objRepairInfo = new RepairInfo();
            try
            {
                // The helper's boolean result only chooses the message; RepairStatus stays true
                // either way, and only an exception turns it false.
                if (SystemInfoHelper.SetDirectoryPermision("NETWORK SERVICE", AccessPrivileges.FullControl, m_dotnetTempPath))
                {
                    objRepairInfo.Message.Add(ResManager.LoadKDString("已成功设置[NETWORK SERVICE]用户对.Net Framework的临时目录完全控制权限。", "013004050785", SubSystemType.SETUP));
                }
                else
                {
                     objRepairInfo.Message.Add(ResManager.LoadKDString("设置[NETWORK SERVICE]用户对.Net Framework的临时目录的权限失败。", "013004050786", SubSystemType.SETUP));
                }

                objRepairInfo.RepairStatus = true;
            }
            catch (Exception ex)
            {
                objRepairInfo.Message.Add(ResManager.LoadKDString("设置.Net Framework的临时目录的权限失败。", "013004050787", SubSystemType.SETUP));
                objRepairInfo.ErrorMessage = ex.Message;
                objRepairInfo.RepairStatus = false;
            }

            return objRepairInfo;      
        }

        public enu_RepairMode RepairMode
        {
            get { return m_repairMode; }
        }

        #endregion
    }
}
