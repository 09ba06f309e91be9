/*
 * Checks whether a multi-processor SQL Server runs queries in parallel, and can limit it to one
 * processor. Check reads the processor count with xp_msver. When there is more than one processor,
 * it reads 'max degree of parallelism' with sp_configure, and any run value other than 1 sets
 * RepairMode to Server. Repair sets that option to 1. Both build their scripts around
 * m_advancedShown, which Check records first, so Repair should follow Check.
 */
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.DataBase
{
    /// <summary>
    /// SQL数据服务器启用并行检查器
    /// </summary>
    public class ParallelismDetector : IDetector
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

                // xp_msver returns the ProcessorCount row with the count in Internal_Value.
                string processorSql = @"exec master..xp_msver N'ProcessorCount'";

                // Reads the current run value of 'show advanced options' before anything changes
                // it; "1" means it is already on.
                m_advancedShown = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, System.Data.CommandType.Text, "exec sp_configure N'show advanced options'").Tables[0].Rows[0]["run_value"].ToString() == "1";

                // 'max degree of parallelism' is an advanced option, so it is shown, read, then
                // hidden again unless it was shown before. The first result set is the
                // sp_configure output read below.
                string parallelismSql = @"exec sp_configure 'show advanced options', 1 
                    reconfigure
                    exec sp_configure N'max degree of parallelism'" + (m_advancedShown ? "" : @"
                    exec sp_configure 'show advanced options', 0 
                    reconfigure");

                System.Data.DataTable dt = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, System.Data.CommandType.Text, processorSql).Tables[0];

                if (dt != null && dt.Rows.Count > 0)
                {
                    int processorCount = System.Convert.ToInt32(dt.Rows[0]["Internal_Value"]);

                    // With one processor there is nothing to run in parallel, so the option is not
                    // read at all.
                    if (processorCount > 1)
                    {
                        dt = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, System.Data.CommandType.Text, parallelismSql).Tables[0];

                        // If the option row is missing, no message is added and RepairMode keeps
                        // its previous value.
                        if (dt.Rows.Count > 0)
                        {
                            System.Data.DataRow row = dt.Rows[0];

                            // A run_value of 1 limits each query to one processor. 0, the server
                            // default meaning all processors, or any other value counts as
                            // parallel; e.g. run_value 0 with 4 CPUs produces the advice to cancel
                            // parallelism.
                            if (System.Convert.ToInt32(row["run_value"]) != 1)
                            {
                                checkInfo.Message.Add(string.Format(ResManager.LoadKDString("SQL Server的CPU个数为{0}，建议取消并行。", "013003051023", Kingdee.K3.SubSystemType.BOS), processorCount));
                                m_repairMode = enu_RepairMode.Server;
                            }
                            else
                            {
                                checkInfo.Message.Add(string.Format(ResManager.LoadKDString("SQL Server的CPU个数为{0}，没有启用并行。", "013003051024", Kingdee.K3.SubSystemType.BOS), processorCount));
                                m_repairMode = enu_RepairMode.No;
                            }
                        }
                    }
                    else
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("SQL Server的CPU个数为1，没有并行。", "013003051025", Kingdee.K3.SubSystemType.BOS));
                        m_repairMode = enu_RepairMode.No;
                    }
                }

                checkInfo.CheckStatus = true;
            }
            catch (System.Exception ex)
            {
                checkInfo.Message.Add(ResManager.LoadKDString("检测SQL Server的CPU并行失败。", "013003051026", Kingdee.K3.SubSystemType.BOS));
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
                // Sets max degree of parallelism to 1. When advanced options were hidden before
                // Check, they are hidden again, and the closing RECONFIGURE WITH OVERRIDE applies
                // both changes.
                string strSql = @"exec sp_configure 'show advanced options', 1 
                    reconfigure
                    exec sp_configure N'max degree of parallelism', 1" + (m_advancedShown ? "" : @"
                    exec sp_configure 'show advanced options', 0") + @"
                    RECONFIGURE WITH OVERRIDE";

                // The script runs as one batch; a failure reaches the catch, which reports the
                // server's message.
                SqlHelper.ExecuteNonQuery(ConfigInfo.ConnectString, System.Data.CommandType.Text, strSql);

                repairInfo.Message.Add(ResManager.LoadKDString("已成功取消SQL Server的CPU并行。", "013003051027", Kingdee.K3.SubSystemType.BOS));

                repairInfo.RepairStatus = true;
            }
            catch (System.Exception ex)
            {
                repairInfo.Message.Add(ResManager.LoadKDString("取消SQL Server的CPU并行失败。", "013003051028", Kingdee.K3.SubSystemType.BOS));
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

        /// <summary>
        /// Set only by Check: NotSupport on connection failure, Server when parallelism is on,
        /// otherwise No.
        /// </summary>
        private enu_RepairMode m_repairMode;

        /// <summary>
        /// Whether 'show advanced options' was on before the check; then the check and the repair
        /// leave it on.
        /// </summary>
        private bool m_advancedShown;

        #endregion

    }
}
