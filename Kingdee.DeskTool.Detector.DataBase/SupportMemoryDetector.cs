/*
 * Reports how much memory the connected SQL Server edition can use, judged from its product
 * version and edition name, and offers no repair. Check reads both with SERVERPROPERTY and handles
 * 2000 directly. It maps 2005 and 2008 to a name prefix, then matches the lowercased edition
 * against a fixed table. Unknown versions or editions add no message, RepairMode becomes No on
 * success, and Repair returns null.
 */
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.DataBase
{
    /// <summary>
    /// SQL数据服务器支持的实际内存总量检查器
    /// </summary>
    public class SupportMemoryDetector : IDetector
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

                string strSql = @"select serverproperty(N'ProductVersion') as ProductVersion, serverproperty(N'Edition') as Edition";

                // {0} takes the version year and edition, e.g. "2005 Standard Edition"; used where
                // the limit depends on the operating system.
                string doubtError = ResManager.LoadKDString("SQL Server的版本为 {0}，可支持的最大内存依赖于操作系统。", "013003051532", Kingdee.K3.SubSystemType.BOS);
                // {1} is a limit in GB taken from the edition table below.
                string error = ResManager.LoadKDString("SQL Server的版本为 {0}，可支持的最大内存为{1}GB。", "013003051533", Kingdee.K3.SubSystemType.BOS);

                System.Data.DataTable dt = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, System.Data.CommandType.Text, strSql).Tables[0];

                if (dt != null && dt.Rows.Count > 0)
                {
                    // The first four characters of ProductVersion pick the major version, e.g.
                    // "10.00.1600" gives "10.0". This throws if the string is shorter than four
                    // characters.
                    string version = dt.Rows[0]["ProductVersion"].ToString().Substring(0, 4);

                    // Comparisons below lowercase this value, while messages show it as returned.
                    string edition = dt.Rows[0]["Edition"].ToString();

                    string typeName = "";

                    switch (version)
                    {
                        case "8.00":
                            // For 2000 only the edition text decides. An edition containing
                            // "enterprise" gets the OS-dependent message; every other edition gets
                            // the advice to install Enterprise for memory beyond 2 GB.
                            if (edition.ToLower().Contains("enterprise"))
                            {
                                checkInfo.Message.Add(string.Format(doubtError, "2000 " + edition));
                            }
                            else
                            {
                                checkInfo.Message.Add(string.Format(ResManager.LoadKDString("SQL Server的版本为2000 {0}，如果需要支持超过2GB内存,请安装企业版。", "013003051534", Kingdee.K3.SubSystemType.BOS), edition));
                            }
                            break;

                        case "9.00":
                            typeName = "2005 "; break;

                        case "10.0":
                            typeName = "2008 "; break;

                        default:
                            break;
                    }

                    // typeName stays empty for 2000 and for unknown versions, so those versions
                    // skip the edition table below.
                    if (typeName.Length > 0)
                    {
                        // Matches whole lowercase edition names, with or without the " (64-bit)"
                        // suffix, as in "enterprise edition (64-bit)".
                        switch (edition.ToLower().Replace(" (64-bit)", ""))
                        {
                            case "enterprise edition":
                            case "standard edition":
                                // Enterprise and Standard share the OS-dependent message, and the
                                // edition keeps its original casing in the output, e.g. "2008
                                // Standard Edition (64-bit)".
                                checkInfo.Message.Add(string.Format(doubtError, typeName + edition));
                                break;

                            case "workgroup edition":
                                // Workgroup is reported with a 3 GB limit.
                                checkInfo.Message.Add(string.Format(error, typeName + edition, 3));
                                break;

                            case "express edition":
                                // Express is reported with a 1 GB limit; any other edition falls
                                // to default and adds nothing.
                                checkInfo.Message.Add(string.Format(error, typeName + edition, 1));
                                break;

                            default:
                                break;
                        }
                    }
                }

                // Reached only when no exception occurred; the check is informational, so there is
                // nothing to repair.
                m_repairMode = enu_RepairMode.No;
                checkInfo.CheckStatus = true;
            }
            catch (System.Exception ex)
            {
                checkInfo.Message.Add(ResManager.LoadKDString("检测SQL Server可支持的内存情况失败。", "013003051535", Kingdee.K3.SubSystemType.BOS));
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
            // RepairMode is never Server here, so no repair is offered.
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
