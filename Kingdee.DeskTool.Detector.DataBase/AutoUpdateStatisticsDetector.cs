/*
 * Finds user databases on the configured SQL Server whose auto-update-statistics property is off,
 * and turns it back on. Check lists databases from sysdatabases, leaving out the system and sample
 * ones, and queries DATABASEPROPERTYEX for each. It then builds one message for the disabled names
 * and one for the enabled names. The disabled names are kept in m_lstRepair, which Repair reads,
 * so Check must run before Repair. RepairMode reports Server when that list is non-empty and No
 * otherwise.
 */
using System.Collections.Generic;

using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.DataBase
{
    /// <summary>
    /// K/3账套数据库自动更新统计信息检查器
    /// </summary>
    public class AutoUpdateStatisticsDetector : IDetector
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
                // Without a connection nothing is queried, m_lstRepair is left as it was, and
                // RepairMode becomes NotSupport.
                if (!ConfigInfo.CanConnectToDataBase)
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("数据库连接失败，请检查数据库设置是否正确。", "013003050888", Kingdee.K3.SubSystemType.BOS));
                    m_repairMode = enu_RepairMode.NotSupport;
                    return checkInfo;
                }

                // A fresh list on each check, so a database fixed since an earlier run is not
                // repaired again.
                m_lstRepair = new List<string>();

                string error = ResManager.LoadKDString("数据库 [{0}] 未启用自动更新统计信息属性，需要启用。", "013003051522", Kingdee.K3.SubSystemType.BOS);
                string tip = ResManager.LoadKDString("数据库 [{0}] 的自动更新统计信息属性已启用。", "013003051523", Kingdee.K3.SubSystemType.BOS);

                System.Text.StringBuilder enabledDB = new System.Text.StringBuilder();
                System.Text.StringBuilder disabledDB = new System.Text.StringBuilder();

                string strSql = @"select name
                    from sysdatabases
                    where name not in('master', 'model', 'msdb', 'pubs', 'northwind', 'tempdb')";

                // {0} is filled with the database name inside an N'...' literal, which is why
                // single quotes in the name are doubled below, e.g. O'Brien becomes O''Brien.
                string detectorSql = "SELECT DATABASEPROPERTYEX(N'{0}', N'IsAutoUpdateStatistics') as IsAutoUpdateStatistics";

                System.Data.DataTable dt = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, System.Data.CommandType.Text, strSql).Tables[0];

                System.Data.DataTable dtValue = null;

                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (System.Data.DataRow row in dt.Rows)
                    {
                        string dbName = row["name"].ToString();

                        dtValue = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, System.Data.CommandType.Text, string.Format(detectorSql, dbName.Replace("'", "''"))).Tables[0];

                        if (dtValue.Rows.Count > 0)
                        {
                            string isAutoUpdateStatistics = dtValue.Rows[0]["IsAutoUpdateStatistics"].ToString();

                            // Only the text "1" counts as enabled. A 0, or a NULL result that
                            // ToString turns into an empty string, sends the database to the
                            // repair list.
                            if (isAutoUpdateStatistics == "1")
                            {
                                enabledDB.Append(dbName + ", ");
                            }
                            else
                            {
                                disabledDB.Append(dbName + ", ");

                                m_lstRepair.Add(dbName);
                            }
                        }
                    }
                }

                // Each name was appended with ", ", so the last two characters are trimmed: "A, B,
                // " becomes "A, B".
                if (disabledDB.Length > 0)
                {
                    checkInfo.Message.Add(string.Format(error, disabledDB.Remove(disabledDB.Length - 2, 2)));
                }

                if (enabledDB.Length > 0)
                {
                    checkInfo.Message.Add(string.Format(tip, enabledDB.Remove(enabledDB.Length - 2, 2)));
                }

                // Server mode means the repair runs SQL against the server; No tells the caller
                // there is nothing to repair.
                if (m_lstRepair.Count > 0)
                {
                    m_repairMode = enu_RepairMode.Server;
                }
                else
                {
                    m_repairMode = enu_RepairMode.No;
                }

                checkInfo.CheckStatus = true;
            }
            catch (System.Exception ex)
            {
                checkInfo.Message.Add(ResManager.LoadKDString("检测数据库的自动更新统计信息属性失败。", "013003051524", Kingdee.K3.SubSystemType.BOS));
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
            RepairInfo repairInfo = new RepairInfo();
            try
            {
                // Uses the list from the latest Check; when it is empty nothing runs, and the
                // result still reports success without a message.
                if (m_lstRepair.Count > 0)
                {
                    string strSql = "ALTER DATABASE [{0}] SET AUTO_UPDATE_STATISTICS ON";

                    foreach (string dbName in m_lstRepair)
                    {
                        // The name goes inside [ ], so each ] is doubled to keep it one
                        // identifier: a]b becomes [a]]b]. One failing ALTER stops the loop, and
                        // the databases after it stay unchanged.
                        SqlHelper.ExecuteNonQuery(ConfigInfo.ConnectString, System.Data.CommandType.Text, string.Format(strSql, dbName.Replace("]", "]]")));
                    }

                    repairInfo.Message.Add(ResManager.LoadKDString("已启用数据库的自动更新统计信息属性。", "013003051525", Kingdee.K3.SubSystemType.BOS));
                }

                repairInfo.RepairStatus = true;
            }
            catch (System.Exception ex)
            {
                repairInfo.Message.Add(ResManager.LoadKDString("修复数据库的自动更新统计信息属性失败。", "013003051526", Kingdee.K3.SubSystemType.BOS));
                repairInfo.ErrorMessage = ex.Message;
                repairInfo.RepairStatus = false;
            }

            return repairInfo;
        }

        /// <summary>
        /// 修复模式
        /// </summary>
        public enu_RepairMode RepairMode
        {
            get { return m_repairMode; }
        }

        private enu_RepairMode m_repairMode;

        private List<string> m_lstRepair;

        #endregion

    }
}
