/*
 * Reports the free space on the drive holding tempdb's primary file and warns when it is under 2
 * GB; no repair is offered. Check reads tempdb's drive letter from sysdatabases and free megabytes
 * per drive from xp_fixeddrives, then matches the two by letter. It adds one message, either
 * advising a larger drive or saying no change is needed. Repair returns null.
 */
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.DataBase
{
    /// <summary>
    /// Tempdb磁盘大小检测器
    /// </summary>
    public class TempdbSpaceDetector : IDetector
    {
        #region IDetector 成员

        /// <summary>
        /// 检测
        /// </summary>
        /// <returns></returns>
        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();
            try
            {
                if (!ConfigInfo.CanConnectToDataBase)
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("数据库连接失败，请检查数据库设置是否正确。", "013003050888", Kingdee.K3.SubSystemType.BOS));
                    m_repairMode = enu_RepairMode.NotSupport;
                    return checkInfo;
                }

                string tempdbSql = @"select name, substring(filename, 1, 1) as drive
                    from sysdatabases
                    where name = 'tempdb'";

                string diskSql = "exec xp_fixeddrives";

                System.Data.DataTable dtTempdb = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, System.Data.CommandType.Text, tempdbSql).Tables[0];

                // If tempdb is not listed, or its drive has no xp_fixeddrives row, no message is
                // added and the check still succeeds.
                if (dtTempdb.Rows.Count > 0)
                {
                    System.Data.DataTable dtDisk = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, System.Data.CommandType.Text, diskSql).Tables[0];

                    if (dtDisk.Rows.Count > 0)
                    {
                        string diskName = dtTempdb.Rows[0]["drive"].ToString();

                        // The letter is the first character of tempdb's file path, e.g. "C" for a
                        // file on C:.
                        System.Data.DataRow[] rows = dtDisk.Select("drive = '" + diskName + "'");

                        if (rows.Length > 0)
                        {
                            // The second column of xp_fixeddrives is free space in MB.
                            double freeSpace = double.Parse(rows[0][1].ToString());

                            // Dividing MB by 1024 gives GB: 1536 MB is 1.5 GB, so it warns; 2048
                            // MB is exactly 2 and does not.
                            if (freeSpace / 1024 < 2)
                            {
                                // Free space is scaled from MB to bytes for formatting as {1}; {0}
                                // is the bare letter, shown as "C:".
                                checkInfo.Message.Add(string.Format(ResManager.LoadKDString("Tempdb数据库所在磁盘({0}:)剩余空间大小为{1}，建议调整到空间更大的磁盘上。", "013003051536", Kingdee.K3.SubSystemType.BOS), diskName, SystemInfoHelper.ChangeDiskSizeToUnit(freeSpace * 1024 * 1024)));
                            }
                            else
                            {
                                checkInfo.Message.Add(string.Format(ResManager.LoadKDString("Tempdb数据库所在磁盘({0}:)剩余空间大小为{1}，无需调整。", "013003051537", Kingdee.K3.SubSystemType.BOS), diskName, SystemInfoHelper.ChangeDiskSizeToUnit(freeSpace * 1024 * 1024)));
                            }
                        }
                    }
                }

                checkInfo.CheckStatus = true;
            }
            catch (System.Exception ex)
            {
                checkInfo.Message.Add(ResManager.LoadKDString("检测Tempdb数据库所在磁盘剩余空间大小失败。", "013003051538", Kingdee.K3.SubSystemType.BOS));
                checkInfo.ErrorMessage = ex.Message;
                checkInfo.CheckStatus = false;
            }

            return checkInfo;
        }

        /// <summary>
        /// 修复
        /// </summary>
        /// <returns></returns>
        public RepairInfo Repair()
        {
            // Returns null because no repair exists for tempdb's drive.
            return null;
        }

        /// <summary>
        /// 修复模式
        /// </summary>
        public enu_RepairMode RepairMode
        {
            get { return m_repairMode; }
        }

        private enu_RepairMode m_repairMode;

        #endregion

    }
}
