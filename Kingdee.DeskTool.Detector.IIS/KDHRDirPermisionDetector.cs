/*
 * Checks that the local Users group can write to three folders under the KDHR site directory. On
 * request, it grants Users write, read-and-execute and list rights on the folders that failed.
 * Check reads the site path from the Path value under the KDHR registry key, locally or remotely,
 * builds the three folder paths, and records each folder that lacks write access in m_lstRepair.
 * Repair works only from that list, so it needs a Check on the same instance first. Folders are
 * checked only on an NTFS drive where a Users account exists; otherwise no folder is recorded.
 */
#region using
using System;
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;
#endregion

namespace Kingdee.DeskTool.Detector.IIS
{
    public class KDHRDirPermisionDetector : IDetector
    {
        private enu_RepairMode m_repairMode;
        /// <summary>
        /// Folders that failed the last write check. The list is rebuilt empty at the start of each
        /// Check and is null until the first Check.
        /// </summary>
        private System.Collections.Generic.List<String> m_lstRepair;

        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();

            try
            {
                System.Collections.Generic.List<String> lstKdhrDir = 
                    new System.Collections.Generic.List<string>();
                // The list is reset here, before the registry read, so folders from an earlier
                // Check never reach the next Repair, even when this Check returns early or throws.
                m_lstRepair = new System.Collections.Generic.List<string>();

                // Format template loaded once, then filled with each failing folder path.
                String strNeedSetPermision = ResManager.LoadKDString("Users用户对目录[{0}]没有写入权限。", "013004050821", SubSystemType.WEB);
                String siteDir = ""; // 获取KDHR站点所在的物理路径
                if (ConfigInfo.IsLocalHost)
                {
                    siteDir = RegistryHelper.GetLocalRegistryValue
                        (Microsoft.Win32.Registry.LocalMachine,
                        @"SOFTWARE\KINGDEE\KDHR", "Path").ToString();
                }
                else
                {
                    siteDir = RegistryHelper.GetRemoteRegistryValue
                        (Microsoft.Win32.RegistryHive.LocalMachine,
                        @"SOFTWARE\KINGDEE\KDHR", "Path",
                        Microsoft.Win32.RegistryValueKind.String).ToString();
                }

                // An empty path ends the check as a success with NoRepair, since there is nothing
                // to inspect.
                if (siteDir.Length == 0)
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("没有找到KDHR站点的目录。", "013004050822", SubSystemType.WEB));

                    m_repairMode = enu_RepairMode.NoRepair;

                    checkInfo.CheckStatus = true;
                    return checkInfo;
                }

                // For a siteDir of "D:\KDHR", the first folder becomes
                // "D:\KDHR\SITEFILE\WebUI\KDNote".
                String strKdnoteFolder = siteDir + @"\SITEFILE\WebUI\KDNote";
                String strUploadFolder = siteDir + @"\SITEFILE\WebUI\UKDWEB\M_PA\Upload";
                String strPhotoFolder = siteDir + @"\SITEFILE\WebUI\RCManage\Photos";

                lstKdhrDir.AddRange(new String[] { strKdnoteFolder, strUploadFolder, strPhotoFolder });

                // The drive designator, for example "D:", selects the file system. Permissions are
                // checked only when it is NTFS, compared case-insensitively.
                String strDriveFS = SystemInfoHelper.GetLogicalDiskFileSystem(siteDir.Substring(0, 2));
                if (strDriveFS.ToUpper() == "NTFS")
                {
                    if (SystemInfoHelper.IsLocalAccountExists("Users"))
                    {
                        // 检查Users用户对KDHR站点的目录是否有写入权限
                        foreach (String dirPath in lstKdhrDir)
                        {
                            if (!SystemInfoHelper.CheckDirectoryPermision("Users", AccessPrivileges.Write, dirPath))
                            {
                                checkInfo.Message.Add(String.Format(strNeedSetPermision, dirPath));

                                m_lstRepair.Add(dirPath);
                            }
                        }

                        // On this path the message list is still empty before the loop, so its
                        // count equals the number of failing folders. For example, two folders
                        // without write access give two messages and RepairModeAfter.
                        if (checkInfo.Message.Count > 0)
                        {
                            m_repairMode = enu_RepairMode.RepairModeAfter;
                        }
                        else
                        {
                            checkInfo.Message.Add(ResManager.LoadKDString("Users用户对KDHR站点的目录有写入权限。", "013004050823", SubSystemType.WEB));

                            m_repairMode = enu_RepairMode.NoRepair;
                        }
                    }
                    else
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("没有找到Users用户组，请先添加后再检测。", "013004051802", SubSystemType.WEB));

                        // Without the Users group there is nothing to grant rights to, so the user
                        // is told to add it and the mode asks for manual action.
                        m_repairMode = enu_RepairMode.ManualModeAfter;
                    }
                }
                else
                {
                    // Any file system other than NTFS reaches this branch and gets this message.
                    checkInfo.Message.Add(ResManager.LoadKDString("KDHR站点所在磁盘格式为FAT32，无需设置目录权限。", "013004050824", SubSystemType.WEB));

                    m_repairMode = enu_RepairMode.NoRepair;
                }

                checkInfo.CheckStatus = true;
            }
            catch (Exception e)
            {
                checkInfo.Message.Add(ResManager.LoadKDString("检测KDHR目录的权限失败。", "013004050825", SubSystemType.WEB));

                checkInfo.ErrorMessage = e.Message;
                checkInfo.CheckStatus = false;
            }

            return checkInfo;
        }

        public RepairInfo Repair()
        {
            RepairInfo repairInfo = new RepairInfo();
            String strNeedRepair = ResManager.LoadKDString("设置Users用户对KDHR站点的目录[{0}]写入权限失败。", "013004050826", SubSystemType.WEB);
            try
            {
                // An empty list adds no message and leaves RepairStatus false.
                if (m_lstRepair.Count > 0)
                {
                    foreach (String strKDHRDir in m_lstRepair)
                    {
                        // The rights granted combine Write, ReadAndExecute and ListDirectory,
                        // which is more than the write right that Check tested. A folder whose
                        // call returns false adds one failure message, which blocks the success
                        // message below.
                        if (!SystemInfoHelper.SetDirectoryPermision("Users",
                            AccessPrivileges.Write | AccessPrivileges.ReadAndExecute | AccessPrivileges.ListDirectory, strKDHRDir))
                        {
                            // 设置权限失败
                            repairInfo.Message.Add(String.Format(strNeedRepair, strKDHRDir));
                        }
                    }

                    // Success only when every folder was set.
                    if (repairInfo.Message.Count == 0)
                    {
                        repairInfo.Message.Add(ResManager.LoadKDString("已成功设置Users用户对KDHR站点目录的写入权限。", "013004050827", SubSystemType.WEB));
                        repairInfo.RepairStatus = true;
                    }
                }
            }
            catch (Exception e)
            {
                // This branch is also reached when Repair runs before any Check, because
                // m_lstRepair is then null and reading its Count throws.
                repairInfo.Message.Add(ResManager.LoadKDString("设置KDHR站点的目录权限失败。", "013004050828", SubSystemType.WEB));

                repairInfo.ErrorMessage = e.Message;
                repairInfo.RepairStatus = false;
            }
            return repairInfo;
        }

        public enu_RepairMode RepairMode
        {
            get
            {
                return m_repairMode;
            }
        }
    }
}
