/*
 * Reports the total and free space of the disk that holds the installed system. The install path
 * comes from the Path value under the KDPRODUCT key in HKLM. It is read from the local registry or
 * the remote one, depending on ConfigInfo.IsLocalHost. The path's first two characters name the
 * drive passed to SystemInfoHelper. A successful Check stores NoRepair, and Repair returns null.
 */
#region using
using System;
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;
#endregion

namespace Kingdee.DeskTool.Detector.IIS
{
    public class K3DiskDetector : IDetector
    {
        /// <summary>
        /// Set to NoRepair by every Check that does not throw.
        /// </summary>
        private enu_RepairMode m_repairMode;

        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();

            try
            {
                String diskInstallPath = "";
                if (ConfigInfo.IsLocalHost)
                {
                    diskInstallPath = RegistryHelper.GetLocalRegistryValue
                        (Microsoft.Win32.Registry.LocalMachine,
                        @"SOFTWARE\KINGDEE\KDPRODUCT", "Path").ToString();
                }
                else
                {
                    diskInstallPath = RegistryHelper.GetRemoteRegistryValue
                        (Microsoft.Win32.RegistryHive.LocalMachine,
                        @"SOFTWARE\KINGDEE\KDPRODUCT", "Path",
                        Microsoft.Win32.RegistryValueKind.String).ToString();
                }

                // An empty Path value reports that no system was found, and CheckStatus stays
                // false.
                if (diskInstallPath.Length == 0)
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("没有检测到K/3系统。", "013004050812", SubSystemType.WEB));
                }
                else
                {
                    ulong diskSize = 0;
                    ulong diskFreeSize = 0;
                    // Substring(0, 2) takes the drive designator, for example "D:" from
                    // "D:\Apps\Server".
                    SystemInfoHelper.GetLogicalDiskSize(diskInstallPath.Substring(0, 2), out diskSize, out diskFreeSize);

                    // Both byte counts are converted to display units before they are formatted
                    // into the message.
                    checkInfo.Message.Add(String.Format(ResManager.LoadKDString("K/3系统所在磁盘空间大小为{0}，剩余大小为{1}。", "013004050813", SubSystemType.WEB),
                        SystemInfoHelper.ChangeDiskSizeToUnit(diskSize), SystemInfoHelper.ChangeDiskSizeToUnit(diskFreeSize)));

                    checkInfo.CheckStatus = true;
                }

                m_repairMode = enu_RepairMode.NoRepair;
            }
            catch (Exception e)
            {
                checkInfo.Message.Add(ResManager.LoadKDString("检测K/3系统和账套所在磁盘的空间大小失败。", "013004050814", SubSystemType.WEB));

                // m_repairMode is not touched here, so it keeps any value from an earlier Check.
                checkInfo.ErrorMessage = e.Message;
                checkInfo.CheckStatus = false;
            }

            return checkInfo;
        }

        public RepairInfo Repair()
        {
            return null;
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
