/*
 * Reads the server's version, edition and service-pack level and turns them into one advisory
 * message. Releases are told apart by the first four characters of ProductVersion. SQL Server 2000
 * gets its own texts, while 2005 and 2008 share the generic texts for a known set of editions.
 * Nothing is repaired: Repair returns null, and RepairMode only ever holds NoToDo or CanNotToDo.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.DataBase
{
    /// <summary>
    /// 数据库版本检测类
    /// </summary>
    public class SQLVersionDetector : IDetector
    {
        private enu_RepairMode m_repairMode = enu_RepairMode.NoToDo;

        public CheckInfo Check()
        {
            CheckInfo info = new CheckInfo();
            try
            {
                if (!ConfigInfo.CanConnectToDataBase)
                {
                    info.Message.Add(ResManager.LoadKDString("数据库连接失败，请检查数据库设置是否正确。", "013003151888", SubSystemType.SYS, new object[0]));
                    this.m_repairMode = enu_RepairMode.CanNotToDo;
                    return info;
                }

                // All three properties come back as columns of a single row.
                string sql = "select serverproperty(N'ProductVersion') as ProductVersion, serverproperty(N'Edition') as Edition, serverproperty(N'ProductLevel') as ProductLevel";

                string checkResult = ResManager.LoadKDString("SQL Server的版本为 {0}，您安装的补丁版本为{1}。", "013003151532", SubSystemType.SYS, new object[0]);
                // This text has only the {0} slot, for the release plus edition.
                string checkResultNoPatch = ResManager.LoadKDString("SQL Server的版本为 {0}，您没有安装最新的补丁。为了使得数据库获得更好的安全性和稳定性，建议您安装SQL Server最新的SP版本。。", "013003151533", SubSystemType.SYS, new object[0]);
                DataTable dataTable = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, sql).Tables[0];
                // With no row, no message is added, but CheckStatus is still set to true below.
                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    // The first four characters of ProductVersion pick the major release. For
                    // example, "9.00.5000.00" gives "9.00" and "10.50.1600.1" gives "10.5". Any
                    // version not listed falls to the default branch with no message.
                    string version = dataTable.Rows[0]["ProductVersion"].ToString().Substring(0, 4);
                    string edition = dataTable.Rows[0]["Edition"].ToString();
                    string typeName = "";
                    string productLevel = dataTable.Rows[0]["ProductLevel"].ToString();
                    // A ProductVersion shorter than four characters would make Substring throw,
                    // and the check would end in the catch.
                    switch (version)
                    {
                        case "8.00":
                            // Level "RTM" means no service pack is installed; any other level,
                            // such as "SP4", is shown as the installed pack.
                            if (productLevel == "RTM")
                            {
                                info.Message.Add(string.Format(ResManager.LoadKDString("SQL Server的版本为2000 {0}，您没有安装最新的补丁。为了使得数据库获得更好的安全性和稳定性，建议您安装SQL Server最新的SP版本。", "013003151534", SubSystemType.SYS, new object[0]), edition));
                            }
                            else
                            {
                                info.Message.Add(string.Format(ResManager.LoadKDString("SQL Server的版本为2000 {0}，您安装的补丁版本为{1}。", "013003151536", SubSystemType.SYS, new object[0]), edition, productLevel));
                            }
                                // SQL Server 2000 is flagged as not repairable whatever its
                                // service pack level.
                                this.m_repairMode = enu_RepairMode.CanNotToDo;
                            break;
                        case "9.00":
                            // The trailing space separates the release from the edition. For
                            // example, "2005 " and "Standard Edition" give "2005 Standard
                            // Edition".
                            typeName = "2005 ";
                            break;
                        case "10.0":
                            typeName = "2008 ";
                            break;
                        // Later releases, such as "10.5" or "11.0", land here and produce no
                        // message.
                        default:
                            this.m_repairMode = enu_RepairMode.NoToDo;
                            break;
                    }

                    // The 2005 and 2008 branches share the edition handling, differing only in
                    // typeName.
                    if (version == "9.00" || version == "10.0")
                    {
                        // Only the editions listed below produce a message, with or without the
                        // " (64-bit)" suffix; any other edition name yields none. The extra numeric
                        // arguments are not referenced by the format strings, so string.Format
                        // ignores them.
                        if (productLevel != "RTM")
                        {
                            // Lower-casing and removing " (64-bit)" apply only to the match. The
                            // message shows the edition as the server returned it, so "Standard
                            // Edition (64-bit)" matches "standard edition" but is shown unchanged.
                            switch (edition.ToLower().Replace(" (64-bit)", ""))
                            {
                                case "enterprise edition":
                                case "standard edition":
                                    // For example, 2005 Standard Edition at level "SP3" fills {0}
                                    // with "2005 Standard Edition" and {1} with "SP3".
                                    info.Message.Add(string.Format(checkResult, typeName + edition, productLevel));
                                    break;
                                case "workgroup edition":
                                    info.Message.Add(string.Format(checkResult, typeName + edition, productLevel, 3));
                                    break;
                                case "express edition":
                                    info.Message.Add(string.Format(checkResult, typeName + edition, productLevel, 1));
                                    break;
                            }
                        }
                        else
                        {
                            switch (edition.ToLower().Replace(" (64-bit)", ""))
                            {
                                case "enterprise edition":
                                case "standard edition":
                                    info.Message.Add(string.Format(checkResultNoPatch, typeName + edition));
                                    break;
                                case "workgroup edition":
                                    info.Message.Add(string.Format(checkResultNoPatch, typeName + edition, 3));
                                    break;
                                case "express edition":
                                    info.Message.Add(string.Format(checkResultNoPatch, typeName + edition, 1));
                                    break;
                            }
                        }

                        // A 2005 or 2008 server never offers a repair, whatever its patch level.
                        this.m_repairMode = enu_RepairMode.NoToDo;
                    }
                }

                // Set to true even when the version or edition matched nothing and no message was
                // added.
                info.CheckStatus = true;
            }
            catch (Exception ex)
            {
                // m_repairMode keeps whatever value it had before this check.
                info.Message.Add(ResManager.LoadKDString("检测SQL Server版本失败。", "013003151535", SubSystemType.SYS, new object[0]));
                info.ErrorMessage = ex.Message;
                info.CheckStatus = false;
            }
            return info;
        }

        public RepairInfo Repair()
        {
            return null;
        }

        public enu_RepairMode RepairMode
        {
            get { return this.m_repairMode; }
        }
    }
}
