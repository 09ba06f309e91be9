/*
 * Finds user databases on the configured SQL Server whose AUTO_SHRINK property is on, and switches
 * it off. Check lists databases from sysdatabases, leaving out system and sample ones, and asks
 * DATABASEPROPERTYEX about each. It reports the on and off names in two messages and keeps the on
 * names in m_lstRepair. Repair walks that list with ALTER DATABASE, so it relies on an earlier
 * Check having filled it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;

using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.DataBase
{
    /// <summary>
    /// 数据库自动收缩属性检测类
    /// </summary>
    public class AutoShrinkDetector : IDetector
    {
        private enu_RepairMode m_repairMode = enu_RepairMode.NoToDo;
        /// <summary>
        /// Names of databases the last Check found with auto-shrink on; the list is created anew at
        /// each connected Check and walked by Repair.
        /// </summary>
        private List<string> m_lstRepair;

        public CheckInfo Check()
        {
            CheckInfo info = new CheckInfo();
            try
            {
                if (!ConfigInfo.CanConnectToDataBase)
                {
                    info.Message.Add(ResManager.LoadKDString("数据库连接失败，请检查数据库设置是否正确。", "013003050888", SubSystemType.SYS, new object[0]));
                    this.m_repairMode = enu_RepairMode.CanNotToDo;
                    return info;
                }
                // A fresh list for each Check keeps names from an earlier run out of Repair.
                this.m_lstRepair = new List<string>();

                string checkResultSucceed = ResManager.LoadKDString("数据库 [{0}] 未启用自动收缩属性。", "013003051517", SubSystemType.SYS, new object[0]);
                string checkResultFalse = ResManager.LoadKDString("数据库 [{0}] 的自动收缩属性已启用，建议取消。", "013003051518", SubSystemType.SYS, new object[0]);

                StringBuilder sbShrinkTrue = new StringBuilder();
                StringBuilder sbShrinkFalse = new StringBuilder();

                // master, model, msdb and tempdb, plus the pubs and northwind samples, are
                // excluded by name.
                string sqlDataBase = @"select name
                    from sysdatabases
                    where name not in('master', 'model', 'msdb', 'pubs', 'northwind', 'tempdb')";
                string sqlAutoShrink = @"SELECT DATABASEPROPERTYEX(N'{0}', N'IsAutoShrink') as IsAutoShrink";

                DataTable dataTableDataBase = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, sqlDataBase).Tables[0];
                DataTable dataTableShrink = null;

                if (dataTableDataBase != null && dataTableDataBase.Rows.Count > 0)
                {
                    foreach (DataRow dr in dataTableDataBase.Rows)
                    {
                        string dataBaseName = dr["name"].ToString();
                        // Apostrophes are doubled because the name sits inside the N'...' literal;
                        // a name like a'b becomes a''b.
                        dataTableShrink = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, string.Format(sqlAutoShrink, dataBaseName.Replace("'", "''"))).Tables[0];
                        if (dataTableShrink.Rows.Count > 0)
                        {
                            string shrinkMode = dataTableShrink.Rows[0]["IsAutoShrink"].ToString();
                            // IsAutoShrink is 1 when the property is on. A 0, or a NULL that
                            // ToString turns into an empty string, counts as off.
                            if (shrinkMode == "1")
                            {
                                sbShrinkTrue.Append(dataBaseName + ", ");
                                this.m_lstRepair.Add(dataBaseName);
                            }
                            else
                            {
                                sbShrinkFalse.Append(dataBaseName + ", ");
                            }
                        }
                    }
                }

                if (sbShrinkTrue.Length > 0)
                {
                    // Remove trims the trailing comma and space added in the loop, so "A, B, "
                    // becomes "A, B".
                    info.Message.Add(string.Format(checkResultFalse, sbShrinkTrue.Remove(sbShrinkTrue.Length - 2, 2)));
                }
                if (sbShrinkFalse.Length > 0)
                {
                    info.Message.Add(string.Format(checkResultSucceed, sbShrinkFalse.Remove(sbShrinkFalse.Length - 2, 2)));
                }

                if (this.m_lstRepair.Count > 0)
                {
                    this.m_repairMode = enu_RepairMode.ToDo;
                }
                else
                {
                    this.m_repairMode = enu_RepairMode.NoToDo;
                }
                info.CheckStatus = true;
            }
            catch (Exception ex)
            {
                info.Message.Add(ResManager.LoadKDString("检测数据库的自动收缩属性失败。", "013003051519", SubSystemType.SYS, new object[0]));
                info.ErrorMessage = ex.Message;
                info.CheckStatus = false;
            }
            return info;
        }

        public RepairInfo Repair()
        {
            RepairInfo info = new RepairInfo();

            try
            {
                // With an empty list nothing runs, and the repair still reports success without a
                // message.
                if (this.m_lstRepair.Count > 0)
                {
                    string sql = @"ALTER DATABASE [{0}] SET AUTO_SHRINK OFF";
                    foreach (string dataBaseName in this.m_lstRepair)
                    {
                        // Closing brackets are doubled so the name stays inside the [ ]
                        // delimiters: a]b becomes [a]]b]. A failure stops at that database, and
                        // databases already altered keep auto-shrink off.
                        SqlHelper.ExecuteNonQuery(ConfigInfo.ConnectString, CommandType.Text, string.Format(sql, dataBaseName.Replace("]", "]]")));
                    }
                    info.Message.Add(ResManager.LoadKDString("已取消数据库的自动收缩属性。", "013003051520", SubSystemType.SYS, new object[0]));
                }
                info.RepairStatus = true;

            }
            catch (Exception ex)
            {
                info.Message.Add(ResManager.LoadKDString("修复数据库的自动收缩属性失败。", "013003051521", SubSystemType.SYS, new object[0]));
                info.ErrorMessage = ex.Message;
                info.RepairStatus = false;
            }
            return info;
        }

        /// <summary>
        /// Mode from the last Check; it is NoToDo before any Check has run.
        /// </summary>
        public enu_RepairMode RepairMode
        {
            get { return this.m_repairMode; }
        }
    }
}
