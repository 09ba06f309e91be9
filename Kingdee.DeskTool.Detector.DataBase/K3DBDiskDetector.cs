/*
 * Reports, for every user database, its size and the free space left on the drive holding its
 * primary file, without offering a repair. Check runs three queries up front: the database list
 * with its drive letter, sp_helpdb for sizes, and xp_fixeddrives for free megabytes per drive. It
 * then joins them in memory by name and by drive letter with DataTable.Select. RepairMode becomes
 * No after a successful check, and Repair returns null.
 */
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.DataBase
{
    /// <summary>
    /// K/3账套数据库占用磁盘大小检查器
    /// </summary>
    public class K3DBDiskDetector : IDetector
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

                string tip = ResManager.LoadKDString("数据库[{0}]所占空间为{1}，所在磁盘剩余空间为{2}。", "013003050859", Kingdee.K3.SubSystemType.BOS);

                // substring(filename, 1, 1) takes the drive letter of the database's primary file,
                // e.g. "D" from "D:\Data\AIS.mdf".
                string dbSql = @"select name, substring(filename, 1, 1) as drive
                    from sysdatabases
                    where name not in('master', 'model', 'msdb', 'pubs', 'northwind', 'tempdb')";

                // sp_helpdb without an argument returns one row per database, with db_size as text
                // such as "  120.50 MB".
                string dbSizeSql = "sp_helpdb";
                // xp_fixeddrives returns each drive letter with its free space in megabytes in the
                // second column.
                string diskSql = "xp_fixeddrives";

                System.Data.DataTable dtDB = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, System.Data.CommandType.Text, dbSql).Tables[0];

                System.Data.DataTable dtDBSize = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, System.Data.CommandType.Text, dbSizeSql).Tables[0];

                System.Data.DataTable dtDisk = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, System.Data.CommandType.Text, diskSql).Tables[0];

                System.Data.DataRow[] rows = null;

                string dbName = "";

                string disk = "";

                string valueDB = "";

                ulong valueDisk = 0;

                double dbSize = 0;

                if (dtDB != null && dtDB.Rows.Count > 0)
                {
                    foreach (System.Data.DataRow dbRow in dtDB.Rows)
                    {
                        dbName = dbRow["name"].ToString();

                        disk = dbRow["drive"].ToString();

                        // A database with no size row or no drive row shows 0 there, not the
                        // previous database's figure.
                        dbSize = 0;
                        valueDisk = 0;
                        // Single quotes are doubled because the name sits inside a quoted
                        // filter value.
                        rows = dtDBSize.Select("name = '" + dbName.Replace("'", "''") + "'");

                        if (rows.Length > 0)
                        {
                            valueDB = rows[0]["db_size"].ToString().Trim();

                            // The number before the first space is the size in MB: "  120.50 MB"
                            // trims and splits to "120.50".
                            dbSize = double.Parse(valueDB.Split(new string[] { " " }, System.StringSplitOptions.RemoveEmptyEntries)[0]);
                        }

                        // A drive letter with no xp_fixeddrives row leaves valueDisk at 0.
                        rows = dtDisk.Select("drive = '" + disk + "'");

                        if (rows.Length > 0)
                        {
                            valueDisk = System.Convert.ToUInt64(rows[0][1]);
                        }

                        // Both figures are in MB, and multiplying by 1024 * 1024 gives bytes, e.g.
                        // 120.5 MB becomes 126353408.
                        checkInfo.Message.Add(string.Format(tip,
                            dbName,
                            SystemInfoHelper.ChangeDiskSizeToUnit(dbSize * 1024 * 1024),
                            SystemInfoHelper.ChangeDiskSizeToUnit(valueDisk * 1024 * 1024)));
                    }
                }

                checkInfo.CheckStatus = true;
                // The check produces only informational messages, so there is nothing to repair.
                m_repairMode = enu_RepairMode.No;
            }
            catch (System.Exception ex)
            {
                checkInfo.Message.Add(ResManager.LoadKDString("检测K/3账套所占空间大小和磁盘剩余空间大小失败。", "013003050860", Kingdee.K3.SubSystemType.BOS));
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
            // Nothing to repair; RepairMode is never Server for this detector.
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
