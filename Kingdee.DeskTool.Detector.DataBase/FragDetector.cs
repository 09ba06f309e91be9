/*
 * Measures index scan density in chosen or all user databases and rebuilds the indexes where too
 * many user-table entries are fragmented. Check takes its database list from
 * ConfigInfo.FragDataBases, or from sysdatabases when that setting yields no names. It runs DBCC
 * SHOWCONTIG per database on one shared connection. Each database whose share of entries under 80%
 * scan density exceeds 30% goes into m_lstRepair. Repair reads that list, picks a rebuild script
 * by the server's major version and runs DBCC DBREINDEX over the user tables of each listed
 * database, so Check has to run first.
 */
using System.Collections.Generic;

using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.DataBase
{
    /// <summary>
    /// 数据和索引碎片信息检查器
    /// 检测 K3 指定数据库 （为空时检测全部数据库）如果扫描密度低于80%的表超过30% 就进行修复
    /// </summary>
    public class FragDetector : IDetector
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
                // On connection failure the earlier m_lstRepair is kept and RepairMode becomes
                // NotSupport.
                if (!ConfigInfo.CanConnectToDataBase)
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("数据库连接失败，请检查数据库设置是否正确。", "013003050888", Kingdee.K3.SubSystemType.BOS));
                    m_repairMode = enu_RepairMode.NotSupport;
                    return checkInfo;
                }

                m_lstRepair = new List<string>();

                string error = ResManager.LoadKDString("数据库 [{0}] 目前扫描密度低于80%的表占{1}%，建议重建索引。", "013003051680", Kingdee.K3.SubSystemType.BOS);
                string tip = ResManager.LoadKDString("数据库 [{0}] 扫描密度低于80%的表没有超过30%，不需要重建索引。", "013003051681", Kingdee.K3.SubSystemType.BOS);

                System.Text.StringBuilder noRebuildDB = new System.Text.StringBuilder();

                string dbs = ConfigInfo.FragDataBases;

                List<string> dbList = null;

                // The setting is a list separated by ", ", e.g. "AIS2010, AIS2011" gives two
                // names; empty pieces are dropped.
                if (dbs.Length > 0)
                {
                    dbList = new List<string>(dbs.Split(new string[] { ", " }, System.StringSplitOptions.RemoveEmptyEntries));
                }
                else
                {
                    dbList = new List<string>();
                }

                // No configured name, or only separators, means every database except the system
                // and sample ones.
                if (dbList.Count == 0)
                {
                    string strSql = @"select name
                        from sysdatabases
                        where name not in('master', 'model', 'msdb', 'pubs', 'northwind', 'tempdb')";

                    System.Data.DataTable dt = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, System.Data.CommandType.Text, strSql).Tables[0];

                    foreach (System.Data.DataRow row in dt.Rows)
                    {
                        dbList.Add(row["name"].ToString());
                    }
                }

                // Runs as one batch per database. USE switches the shared connection to that
                // database, and SHOWCONTIG with ALL_INDEXES and FAST fills #fraglist with one row
                // per index. The final SELECT returns the percentage of user-table rows whose
                // ScanDensity is below 80. The CASE keeps an empty result from dividing by zero
                // and yields 0, and the cast to real stops integer division from truncating the
                // ratio. #fraglist is dropped at the end because the next database reuses the same
                // session and could not create it again otherwise.
                string detectorSql = @"
                    use [{0}]   
                    SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED 
                    set nocount on

                    CREATE TABLE #fraglist (
                    ObjectName CHAR (255),
                    ObjectId INT, 
                    IndexName CHAR (255), 
                    IndexId INT,
                    Lvl INT,
                    CountPages INT,
                    CountRows INT,
                    MinRecSize INT,
                    MaxRecSize INT,
                    AvgRecSize INT,
                    ForRecCount INT,
                    Extents INT,
                    ExtentSwitches INT,
                    AvgFreeBytes INT,
                    AvgPageDensity INT,
                    ScanDensity DECIMAL,
                    BestCount INT,
                    ActualCount INT,
                    LogicalFrag DECIMAL,
                    ExtentFrag DECIMAL)

                    insert into #fraglist
                    exec('dbcc showcontig with TABLERESULTS,ALL_INDEXES ,fast')

                    select (select count(1) as icount from #fraglist where ScanDensity<80 and objectproperty(ObjectID,'IsUserTable')=1)/(case when count(1) = 0 then 1 else cast(count(1) as real) end)*100 
                    from #fraglist 
                    where objectproperty(ObjectID,'IsUserTable')=1

                    drop table #fraglist";

                // One connection and one command object serve every database in the list.
                if (dbList.Count > 0)
                {
                    using (System.Data.SqlClient.SqlConnection sqlconn = new System.Data.SqlClient.SqlConnection(ConfigInfo.ConnectString))
                    {
                        if (sqlconn.State != System.Data.ConnectionState.Open)
                        {
                            sqlconn.Open();
                        }
                        System.Data.SqlClient.SqlCommand myCommand = sqlconn.CreateCommand();

                        // Each per-database scan may run up to 600 seconds.
                        myCommand.CommandTimeout = 600;

                        foreach (string dbName in dbList)
                        {
                            // The name sits inside [ ] in USE, so each ] is doubled.
                            myCommand.CommandText = string.Format(detectorSql, dbName.Replace("]", "]]"));

                            // Example: 45 of 120 user-table rows below 80% gives 37.5, which is
                            // over 30 and lists the database for rebuild; exactly 30 does not.
                            double value = System.Convert.ToDouble(myCommand.ExecuteScalar());

                            value = System.Math.Round(value, 2);

                            if (value > 30)
                            {
                                checkInfo.Message.Add(string.Format(error, dbName, value));
                                m_lstRepair.Add(dbName);
                            }
                            else
                            {
                                noRebuildDB.Append(dbName + ", ");
                            }
                        }
                        if (sqlconn.State != System.Data.ConnectionState.Closed)
                        {
                            sqlconn.Close();
                        }
                    }
                }

                // Databases under the threshold share one message, with the trailing ", " trimmed.
                if (noRebuildDB.Length > 0)
                {
                    checkInfo.Message.Add(string.Format(tip, noRebuildDB.Remove(noRebuildDB.Length - 2, 2)));
                }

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
                checkInfo.Message.Add(ResManager.LoadKDString("检测数据库表的数据和索引的碎片信息失败。", "013003051682", Kingdee.K3.SubSystemType.BOS));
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
                // Repair depends on the list from the latest Check.
                if (m_lstRepair.Count > 0)
                {
                    string strSql = "";

                    string sql = @"select serverproperty(N'ProductVersion') as ProductVersion";

                    // The first four characters of ProductVersion select the script. "8.00" (SQL
                    // Server 2000) uses a cursor over sysobjects, while "9.00" and "10.0" build
                    // one string from sys.tables.
                    string version = SqlHelper.ExecuteScalar(ConfigInfo.ConnectString, System.Data.CommandType.Text, sql).ToString().Substring(0, 4);

                    switch (version)
                    {
                        case "8.00":
                            // Walks user tables (xtype 'U') with a cursor and rebuilds each
                            // table's indexes through a dynamic DBCC DBREINDEX, one table at a
                            // time.
                            strSql = @"
                                USE [{0}]
                                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED
                                SET NOCOUNT ON
                                DECLARE @tablename NVARCHAR (128)
                                DECLARE @execstr   NVARCHAR (255)
                                DECLARE tables CURSOR FOR
                                SELECT name
                                FROM sysobjects
                                WHERE xtype = 'U'

                                OPEN tables
                                FETCH NEXT
                                FROM tables
                                INTO @tablename

                                WHILE @@FETCH_STATUS = 0
                                BEGIN
                                    SELECT @execstr = 'DBCC DBREINDEX('''+ RTRIM(@tablename)+''') WITH NO_INFOMSGS'
                                    EXEC (@execstr)
                                    FETCH NEXT
                                    FROM tables 
                                    INTO @tablename
                                END

                                CLOSE tables
                                DEALLOCATE tables";
                            break;

                        case "9.00":
                        case "10.0":
                            // Concatenates one DBCC DBREINDEX per row of sys.tables into @sql and
                            // runs them all in a single EXEC.
                            strSql = @"
                                USE [{0}]
                                DECLARE @sql NVARCHAR(max)
                                SET @sql=''
                                SELECT @sql=@sql+' DBCC DBREINDEX('''+name +''')  WITH NO_INFOMSGS' FROM sys.tables 
                                EXEC(@sql)";
                            break;

                        default:
                            break;
                    }

                    using (System.Data.SqlClient.SqlConnection sqlconn = new System.Data.SqlClient.SqlConnection(ConfigInfo.ConnectString))
                    {
                        if (sqlconn.State != System.Data.ConnectionState.Open)
                        {
                            sqlconn.Open();
                        }
                        System.Data.SqlClient.SqlCommand myCommand = sqlconn.CreateCommand();

                        // Each database's rebuild may run up to 900 seconds.
                        myCommand.CommandTimeout = 900;

                        foreach (string dbName in m_lstRepair)
                        {
                            // The {0} placeholder appears only in the USE line, and ] is doubled
                            // as in Check. A failure in one database stops the loop, so the
                            // databases after it are not rebuilt.
                            myCommand.CommandText = string.Format(strSql, dbName.Replace("]", "]]"));
                            myCommand.ExecuteNonQuery();
                        }

                        if (sqlconn.State != System.Data.ConnectionState.Closed)
                        {
                            sqlconn.Close();
                        }
                    }

                    // Success is set only here, after every listed database was rebuilt. With an
                    // empty list RepairStatus keeps its initial value and no message is added.
                    repairInfo.Message.Add(ResManager.LoadKDString("重建数据库的索引成功。", "013003051683", Kingdee.K3.SubSystemType.BOS));
                    repairInfo.RepairStatus = true;
                }
            }
            catch (System.Exception ex)
            {
                repairInfo.Message.Add(ResManager.LoadKDString("重建数据库的索引失败。", "013003051684", Kingdee.K3.SubSystemType.BOS));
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
