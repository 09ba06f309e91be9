/*
 * Reports each user database's recovery model and lets Repair switch the non-simple ones to
 * SIMPLE. Check fills the shared m_lstRepair and sets m_repairMode, and Repair reads that list, so
 * Check has to run first. Each database is queried separately, its name is sorted into a builder
 * by model, and then one message is built per model. Repair issues one ALTER DATABASE per listed
 * name and returns a single summary message.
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
    /// 数据库故障还原模式检测类
    /// </summary>
    public class RecoveryDetector : IDetector
    {
        /// <summary>
        /// Changed only by a check that completes or by a failed connection. An exception in Check
        /// leaves it as it was.
        /// </summary>
        private enu_RepairMode m_repairMode = enu_RepairMode.NoToDo;
        /// <summary>
        /// Stays null until a check gets past the connection test.
        /// </summary>
        private List<string> m_lstRepair;

        /// <summary>
        /// Groups user databases by recovery model. FULL and BULK_LOGGED ones go into m_lstRepair
        /// for Repair to set to SIMPLE, and the list is rebuilt on each connected check.
        /// </summary>
        public CheckInfo Check()
        {
            CheckInfo info = new CheckInfo();
            try
            {
                if (!ConfigInfo.CanConnectToDataBase)
                {
                    info.Message.Add(ResManager.LoadKDString("数据库连接失败，请检查数据库设置是否正确。", "013003050888", SubSystemType.SYS, new object[0]));
                    this.m_repairMode = enu_RepairMode.CanNotToDo;
                    // Returns before m_lstRepair is rebuilt, so a list from an earlier check stays
                    // in place for Repair.
                    return info;
                }
                // The list is replaced before any query runs. If a query then throws, the list
                // holds only the databases read up to that point.
                this.m_lstRepair = new List<string>();

                string checkResultSucceed = ResManager.LoadKDString("数据库 [{0}] 的故障还原模式已经设置为简单模式。", "013003051527", SubSystemType.SYS, new object[0]);
                string checkResultFalse = ResManager.LoadKDString("数据库 [{0}] 的故障还原模式为[{1}]，如果每天都做备份或者未采用数据库复制功能，建议设置为简单模式。", "013003051528", SubSystemType.SYS, new object[0]);

                // One builder per recovery model. Each gets "name, " per database, so the message
                // lists every database of that model.
                StringBuilder sbRecoverySucceed = new StringBuilder();
                StringBuilder sbRecoveryFalseFull = new StringBuilder();
                StringBuilder sbRecoveryFalseBulkLogged = new StringBuilder();

                // Uses the sysdatabases compatibility view and excludes system and sample
                // databases by name.
                string sqlDataBase = @"select name
                    from sysdatabases
                    where name not in('master', 'model', 'msdb', 'pubs', 'northwind', 'tempdb')";
                // The database name is placed into an N'...' literal, which is why single quotes
                // are doubled at the call.
                string sqlRecoveryMode = @"SELECT DATABASEPROPERTYEX(N'{0}', N'RECOVERY') as RecoveryMode";

                DataTable dataTableDataBase = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, sqlDataBase).Tables[0];
                DataTable dataTableRecovery = null;

                if (dataTableDataBase != null && dataTableDataBase.Rows.Count > 0)
                {
                    foreach (DataRow dr in dataTableDataBase.Rows)
                    {
                        string dataBaseName = dr["name"].ToString();
                        // One round trip per database.
                        dataTableRecovery = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, string.Format(sqlRecoveryMode, dataBaseName.Replace("'", "''"))).Tables[0];
                        // A database whose property query returns no row is left out of every
                        // message and of the repair list.
                        if (dataTableRecovery.Rows.Count > 0)
                        {
                            string recoveryMode = dataTableRecovery.Rows[0]["RecoveryMode"].ToString();

                            // Any other value, including NULL for an unavailable database, falls
                            // to default and is neither reported nor repaired.
                            switch (recoveryMode.ToUpper())
                            {
                                // The value is upper-cased first, so the match does not depend on
                                // the case the server returns.
                                case "SIMPLE":
                                    sbRecoverySucceed.Append(dataBaseName + ", ");
                                    break;
                                case "FULL":
                                    sbRecoveryFalseFull.Append(dataBaseName + ", ");
                                    this.m_lstRepair.Add(dataBaseName);
                                    break;
                                case "BULK_LOGGED":
                                    sbRecoveryFalseBulkLogged.Append(dataBaseName + ", ");
                                    this.m_lstRepair.Add(dataBaseName);
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                if (sbRecoveryFalseFull.Length > 0)
                {
                    // Drops the trailing ", " and fills {1} with the model name, so one message
                    // covers all FULL databases and another covers all BULK_LOGGED ones.
                    info.Message.Add(string.Format(checkResultFalse,
                        sbRecoveryFalseFull.Remove(sbRecoveryFalseFull.Length - 2, 2).ToString(), "FULL"));
                }
                // Messages come in a fixed order: FULL, then BULK_LOGGED, then SIMPLE. For
                // example, databases a and b in FULL give "a, b" with FULL filled in.
                if (sbRecoveryFalseBulkLogged.Length > 0)
                {
                    info.Message.Add(string.Format(checkResultFalse,
                        sbRecoveryFalseBulkLogged.Remove(sbRecoveryFalseBulkLogged.Length - 2, 2).ToString(), "BULK_LOGGED"));
                }
                if (sbRecoverySucceed.Length > 0)
                {
                    info.Message.Add(string.Format(checkResultSucceed,
                        sbRecoverySucceed.Remove(sbRecoverySucceed.Length - 2, 2).ToString()));
                }

                // Repair is offered when at least one database is FULL or BULK_LOGGED.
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
                // The message list may already hold per-model messages, so the failure text is
                // appended after them.
                info.Message.Add(ResManager.LoadKDString("检测数据库的故障还原模式失败。", "013003051529", SubSystemType.SYS, new object[0]));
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
                // Needs a prior Check. Databases are altered one by one, so a failure midway
                // leaves the earlier ones already switched to SIMPLE.
                if (this.m_lstRepair.Count > 0)
                {
                    // A name such as a]b is written as [a]]b].
                    string sql = @"ALTER DATABASE [{0}] SET RECOVERY SIMPLE";
                    foreach (string dataBaseName in this.m_lstRepair)
                    {
                        // Doubling ] keeps names that contain a closing bracket inside the
                        // bracketed identifier.
                        SqlHelper.ExecuteNonQuery(ConfigInfo.ConnectString, CommandType.Text, string.Format(sql, dataBaseName.Replace("]", "]]")));
                    }
                    // Added only when the list was non-empty. An empty list still reports success
                    // but adds no message.
                    info.Message.Add(ResManager.LoadKDString("已修复数据库的故障还原模式为简单模式。", "013003051530", SubSystemType.SYS, new object[0]));
                }
                info.RepairStatus = true;
            }
            catch (Exception ex)
            {
                info.Message.Add(ResManager.LoadKDString("修复数据库的故障还原模式失败。", "013003051531", SubSystemType.SYS, new object[0]));
                info.ErrorMessage = ex.Message;
                info.RepairStatus = false;
            }
            return info;
        }

        /// <summary>
        /// Reflects the outcome of the last Check.
        /// </summary>
        public enu_RepairMode RepairMode
        {
            get { return this.m_repairMode; }
        }
    }
}
