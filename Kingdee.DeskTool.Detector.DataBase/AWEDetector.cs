/*
 * Checks whether a 32-bit SQL Server host with 3 GB or more of memory has the /3GB or /PAE switch
 * in boot.ini and, from 4 GB up, whether the 'awe enabled' option is on. Check reads memory and
 * platform through xp_msver. It then turns xp_cmdshell on through EnableCmdShell when it is off,
 * finds boot.ini with IsFileExists, reads the file through xp_cmdshell and sets m_repairMode.
 * Check's finally block turns xp_cmdshell off again if this instance turned it on. Repair turns
 * AWE on and reads m_advancedShown, which only Check sets, so it should run after Check.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.DataBase
{
    /// <summary>
    /// 数据库操作系统/3GB和/PAE以及AWE检测类
    /// </summary>
	public class AWEDetector : IDetector	 
	{
        private enu_RepairMode m_repairMode = enu_RepairMode.NoToDo;
        /// <summary>
        /// True only while this instance has itself switched xp_cmdshell on; Check's finally block
        /// uses it to switch the option off again.
        /// </summary>
        private bool m_cmdShellEnabled = false;
        /// <summary>
        /// Whether 'show advanced options' was already on before the check, so that the check and
        /// the repair leave it on and hide advanced options again only when they were hidden.
        /// </summary>
        private bool m_advancedShown = false;
		/// <summary>
		/// 检测是否开启了/3GB、/PAE、AWE
		/// </summary> 
        /// <returns>CheckInfo</returns>
        public CheckInfo Check()
		{
            CheckInfo info = new CheckInfo();
            try
            {
                // Without a connection nothing can be queried, so Check stops early with
                // CanNotToDo; the finally block still runs, but m_cmdShellEnabled is false there.
                if (!ConfigInfo.CanConnectToDataBase)
                {
                    info.Message.Add(ResManager.LoadKDString("数据库连接失败，请检查数据库设置是否正确。", "013003050888", SubSystemType.SYS, new object[0]));
                    this.m_repairMode = enu_RepairMode.CanNotToDo;
                    return info;
                }

                // xp_msver returns one row per requested attribute with Name, Internal_Value and
                // Character_Value columns; the loop below picks the values apart by Name.
                string sqlMsVer = "exec master..xp_msver N'PhysicalMemory',N'Platform'";

                string checkResultAWE = ResManager.LoadKDString("SQL Server的操作系统架构为{0}，内存大小为{1}MB，不需要开启/3GB、/PAE、/AWE。", "013003051031", SubSystemType.SYS, new object[0]);
                // The resource text holds doubled backslashes, which Replace turns into single
                // ones; {2} takes a line break and {3} a sample boot.ini line.
                string checkResultBootIni = ResManager.LoadKDString("SQL Server的操作系统架构为{0}，内存大小为{1}MB。{2}请检查BOOT.INI文件（通常路径为c:\\boot.ini）中的配置，内存大于等于3GB小于4GB时，增加/3GB参数，内存大于等于4GB时，增加/PAE参数。{2}示例：{3}，设置完成后重启数据库服务器后生效。{2}注：如果是64-bit系统不需要设置。", "013002051551", SubSystemType.SYS, new object[0]).Replace(@"\\", @"\");
                string checkResultSwitchOn = ResManager.LoadKDString("SQL Server的操作系统架构为{0}，内存大小为{1}MB，已开启了 {2}。", "013002051552", SubSystemType.SYS, new object[0]);
                    
                // Same text with an extra {4} placeholder, which the 4 GB-or-more path fills with
                // the AWE state.
                string checkResultBootIniAWE = ResManager.LoadKDString("SQL Server的操作系统架构为{0}，内存大小为{1}MB。{2}请检查BOOT.INI文件（通常路径为c:\\boot.ini）中的配置，内存大于等于3GB小于4GB时，增加/3GB参数，内存大于等于4GB时，增加/PAE参数。{2}示例：{3}，设置完成后重启数据库服务器后生效。{2}注：如果是64-bit系统不需要设置。{4}", "013002051551", SubSystemType.SYS, new object[0]).Replace(@"\\", @"\");

                string bootSwitch = "";
                // If this returns no rows, no message is added and CheckStatus is still set to
                // true.
                DataTable dataTable = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, sqlMsVer).Tables[0];
                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    long memory = 0;
                    string platform = "";
                    foreach (DataRow dr in dataTable.Rows)
                    {
                        switch (dr["Name"].ToString().ToLower())
                        {
                            case "physicalmemory":
                                // Internal_Value for PhysicalMemory is taken as MB, which the
                                // division into memoryGB relies on.
                                memory = Convert.ToInt32(dr["Internal_Value"]);
                                break;
                            case "platform":
                                // Any platform text without X86 counts as 64-bit; if no Platform
                                // row came back, platform stays empty and Check falls through to
                                // the no-switch-needed message.
                                if (dr["Character_Value"].ToString().Contains("X86"))
                                {
                                    platform = "32-bit";
                                }
                                else
                                {
                                    platform = "64-bit";
                                }
                                break;
                        }
                    }

                    // Whole GB, rounded down: 3584 MB gives 3 and needs /3GB, 4096 MB gives 4 and
                    // needs /PAE, 2560 MB gives 2 and needs neither.
                    int memoryGB = (int)(memory / 1024);

                    //如果是x86并且内存大于等于3GB，检查/3GB,/PAE,AWE
                    if (platform == "32-bit" && memoryGB >= 3)
                    {
                        if (memoryGB >= 3 && memoryGB < 4)
                        {
                            bootSwitch = "/3GB";
                        }
                        else if (memoryGB >= 4)
                        {
                            bootSwitch = "/PAE";
                        }

                        // Must run before EnableCmdShell, which reads this flag to decide whether
                        // to hide advanced options again.
                        this.m_advancedShown = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, "exec sp_configure N'show advanced options'").Tables[0].Rows[0]["run_value"].ToString() == "1";

                        // IsFileExists and the type command below both run through xp_cmdshell, so
                        // it has to be on first.
                        this.EnableCmdShell();

                        string sqlBootIni = "";
                        // C: is tried first; otherwise each drive letter from xp_fixeddrives is
                        // probed in turn and the first one holding boot.ini is used.
                        if (this.IsFileExists(@"C:\boot.ini"))
                        {
                            sqlBootIni = @"exec master..xp_cmdshell N'type c:\boot.ini'";
                        }
                        else
                        {
                            DataTable driveDt = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, "exec master..xp_fixeddrives").Tables[0];
                            foreach (DataRow dr in driveDt.Rows)
                            {
                                if (this.IsFileExists(dr[0].ToString() + @":\boot.ini"))
                                {
                                    // Double quotes are removed and apostrophes doubled so the
                                    // value stays inside the N'...' literal and the cmd quotes;
                                    // drive D gives type "D:\boot.ini".
                                    sqlBootIni = @"exec master..xp_cmdshell N'type """ + dr[0].ToString().Replace("\"", "").Replace("'", "''") + @":\boot.ini""'";
                                    break;
                                }
                            }
                        }
                        
                        //得到boot.ini文件的信息
                        if (sqlBootIni.Length > 0)
                        {
                            // xp_cmdshell returns one row per output line in a column named
                            // output; a blank line comes back as NULL, which ToString turns into
                            // an empty string.
                            DataTable bootIniDataTable = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, sqlBootIni).Tables[0];
                            if (bootIniDataTable != null && bootIniDataTable.Rows.Count > 0)
                            {
                                bool startChecking = false;
                                foreach (DataRow dr in bootIniDataTable.Rows)
                                {
                                    string rowContent = dr["output"].ToString().ToUpper();

                                    // Lines before the [operating systems] header are skipped, so
                                    // entries in earlier sections are never tested.
                                    if ((!startChecking) && rowContent == "[OPERATING SYSTEMS]")
                                    {
                                        startChecking = true;
                                    }
                                    else if (startChecking && rowContent.Contains("PARTITION") && !rowContent.Contains(bootSwitch))
                                    {
                                        // A partition line in that section without the needed
                                        // switch counts as unconfigured. From 4 GB up, AWE is
                                        // queried once for each such line; below 4 GB the first
                                        // such line ends the scan.
                                        if (memoryGB >= 4)
                                        {
                                            // Advanced options are shown so that sp_configure
                                            // lists 'awe enabled', then hidden again unless
                                            // m_advancedShown is set; config_value and run_value
                                            // are read from the listing below.
                                            string sqlAWE = @"exec sp_configure 'show advanced options', 1 
                                                                        reconfigure
                                                                        exec sp_configure N'awe enabled'" + (this.m_advancedShown ? "" : @"
                                                                        exec sp_configure 'show advanced options', 0 
                                                                        reconfigure");
                                            DataTable dt = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, sqlAWE).Tables[0];
                                            if (dt != null && dt.Rows.Count > 0)
                                            {
                                                DataRow row = dt.Rows[0];
                                                if (row["config_value"].ToString() == "1" && row["run_value"].ToString() == "1")
                                                {
                                                    info.Message.Add(string.Format(checkResultBootIniAWE, platform, memory, Environment.NewLine, @"multi(0)disk(0)rdisk(0)partition(1)\WINDOWS=""Windows Server 2003, Standard"" /PAE", "已开启了AWE。"));
                                                    // Repair only turns AWE on, so with AWE already on
                                                    // there is nothing left for it to do.
                                                    this.m_repairMode = enu_RepairMode.CanNotToDo;
                                                }
                                                else
                                                {
                                                    info.Message.Add(string.Format(checkResultBootIniAWE, platform, memory, Environment.NewLine, @"multi(0)disk(0)rdisk(0)partition(1)\WINDOWS=""Windows Server 2003, Standard"" /PAE", "没有开启AWE"));
                                                    this.m_repairMode = enu_RepairMode.ToDo;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Between 3 and 4 GB only the boot switch matters, and
                                            // Repair does not touch boot.ini, hence CanNotToDo.
                                            info.Message.Add(string.Format(checkResultBootIni, platform, memory, Environment.NewLine, @"multi(0)disk(0)rdisk(0)partition(1)\WINDOWS=""Windows Server 2003, Standard"" /PAE"));
                                            this.m_repairMode = enu_RepairMode.CanNotToDo;
                                            break;
                                        }
                                    }
                                }
                                
                                // No message here means every partition line in the section
                                // already held the switch, or there was none, so the switch is
                                // reported as on.
                                if (info.Message.Count == 0)
                                {
                                    info.Message.Add(string.Format(checkResultSwitchOn, platform, memory, bootSwitch));
                                    this.m_repairMode = enu_RepairMode.NoToDo;
                                }
                            }
                        }
                        else
                        {
                            // Neither C: nor any fixed drive held boot.ini.
                            info.Message.Add(ResManager.LoadKDString("没有找到启动操作系统的配置文件'BOOT.ini'。", "013002051553", SubSystemType.SYS, new object[0]));
                            this.m_repairMode = enu_RepairMode.CanNotToDo;
                        }
                    }
                    else
                    {
                        // Reached for 64-bit platforms and for 32-bit hosts under 3 GB, for
                        // example 64-bit with 8192 MB.
                        info.Message.Add(string.Format(checkResultAWE, platform, memory));
                        this.m_repairMode = enu_RepairMode.NoToDo;
                    }
                }
                info.CheckStatus = true;
            }
            catch (Exception ex)
            {
                info.Message.Add(ResManager.LoadKDString("检测SQL Server的操作系统是否开启了/3GB和/PAE以及AWE失败。", "013003051032", SubSystemType.SYS, new object[0]));
                info.ErrorMessage = ex.Message;
                info.CheckStatus = false;
                // A failed check leaves NoToDo, so no repair is offered.
                this.m_repairMode = enu_RepairMode.NoToDo;
            }
            finally
            {
                // Restores xp_cmdshell to off only if this check enabled it, also after a failure.
                if (this.m_cmdShellEnabled)
                {
                    // Cleared before the SQL runs, so the flag is false afterwards even if that
                    // SQL fails.
                    this.m_cmdShellEnabled = false;
                    // Shows advanced options to reach xp_cmdshell and switches it off, then hides
                    // advanced options again only when m_advancedShown is false.
                    string sql = @"exec sp_configure 'show advanced options', 1 
                            reconfigure
                            exec sp_configure N'xp_cmdshell', 0
                            reconfigure" + (this.m_advancedShown ? "" : @"
                            exec sp_configure 'show advanced options', 0 
                            reconfigure");
                    try
                    {
                        SqlHelper.ExecuteNonQuery(ConfigInfo.ConnectString, CommandType.Text, sql);
                    }
                    catch (Exception ex)
                    {
                        // A failed restore overrides an otherwise successful result: CheckStatus
                        // becomes false and ErrorMessage is replaced.
                        info.Message.Add(ResManager.LoadKDString("检测SQL Server的操作系统是否开启了/3GB和/PAE以及AWE失败。", "013003051032", SubSystemType.SYS, new object[0]));
                        info.ErrorMessage = ex.Message;
                        info.CheckStatus = false;
                        this.m_repairMode = enu_RepairMode.NoToDo;
                    }
                }
            }
            return info;
		}

        /// <summary>
        /// 修改cmdshell
        /// </summary>
        private void EnableCmdShell()
        {
            try
            {
                string sqlCmdShell = @"select serverproperty(N'ProductVersion') as ProductVersion";
                // ProductVersion begins with the major and minor version, so its first four
                // characters are 8.00 for SQL Server 2000 and 9.00 for 2005.
                string sqlServerVersion = SqlHelper.ExecuteScalar(ConfigInfo.ConnectString, CommandType.Text, sqlCmdShell).ToString().Substring(0, 4);
                // SQL Server 2000 has no xp_cmdshell option; from 2005 on it is off by default.
                if (sqlServerVersion != "8.00")
                {
                    sqlCmdShell = @"exec sp_configure 'show advanced options', 1 
                            reconfigure
                            exec sp_configure N'xp_cmdshell'";
                    DataTable dt = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, sqlCmdShell).Tables[0];
                    // xp_cmdshell is switched on only when its run_value is 0, and the flag
                    // records this so Check switches it off afterwards; if it was already on, it
                    // stays on.
                    if (dt.Rows.Count > 0 && dt.Rows[0]["run_value"].ToString() == "0")
                    {
                        sqlCmdShell = @"exec sp_configure N'xp_cmdshell', 1
                                    reconfigure";
                        SqlHelper.ExecuteNonQuery(ConfigInfo.ConnectString, CommandType.Text, sqlCmdShell);
                        this.m_cmdShellEnabled = true;
                    }
                    // Hides advanced options again, unless they were shown before the check,
                    // whether or not xp_cmdshell needed changing.
                    if (!this.m_advancedShown)
                    {
                        sqlCmdShell = @"exec sp_configure 'show advanced options', 0 
                            reconfigure";
                        SqlHelper.ExecuteNonQuery(ConfigInfo.ConnectString, CommandType.Text, sqlCmdShell);
                    }
                }
            }
            catch (Exception e)
            {
                // Rethrows with the same message and the original as inner exception; Check's
                // catch then reports it.
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// 检测文件是否存在
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>存在返回true，否则返回false</returns>
        private bool IsFileExists(string filePath)
        {
            bool fileExists = false;
            SqlDataReader reader = null;

            try
            {
                // cmd's if exist prints true only when the path exists; C:\boot.ini becomes if
                // exist "C:\boot.ini" @echo true, with quotes removed and apostrophes doubled.
                string strCmd = @"exec master..xp_cmdshell N'if exist """ + filePath.Replace("\"", "").Replace("'", "''") + @""" @echo true'";
                reader = SqlHelper.ExecuteReader(ConfigInfo.ConnectString, CommandType.Text, strCmd);
                // Only the first output row is read; any other value, including NULL when nothing
                // was printed, gives false.
                if (reader.Read() && reader.GetValue(0).ToString() == "true")
                {
                    fileExists = true;
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
            finally
            {
                // The reader is closed on every path, including when the query throws before Read.
                if (reader != null && !reader.IsClosed)
                {
                    reader.Close();
                }
            }
            return fileExists;
        }
		
		/// <summary>
		/// 修复开起了/3GB、/PAE、AWE
		/// </summary>
		/// <returns>RepairInfo</returns>
		public  RepairInfo Repair()
		{
            RepairInfo info = new RepairInfo();
            try
            {
                // Turns AWE on in one batch; the final reconfigure applies both the AWE value and,
                // when m_advancedShown is false, the hiding of advanced options.
                string sql = @"exec sp_configure 'show advanced options', 1 
                    reconfigure
                    exec sp_configure N'awe enabled', 1" + (this.m_advancedShown ? "" : @"
                    exec sp_configure 'show advanced options', 0") + @"
                    reconfigure";
                SqlHelper.ExecuteNonQuery(ConfigInfo.ConnectString, CommandType.Text, sql);

                info.Message.Add(ResManager.LoadKDString("SQL Server已成功开启了AWE，需要重启SQL Server的服务才能生效。", "013003051033", SubSystemType.SYS, new object[0]));
                info.RepairStatus = true;
            }
            catch (Exception ex)
            {
                info.Message.Add(ResManager.LoadKDString("开启SQL Server的AWE失败。", "013003051034", SubSystemType.SYS, new object[0]));
                info.ErrorMessage = ex.Message;
                info.RepairStatus= false;
            }
			return info;	
		}

        /// <summary>
        /// Mode chosen by the last Check; it is NoToDo before any Check has run.
        /// </summary>
        public enu_RepairMode RepairMode
        {
            get { return this.m_repairMode; }
        }
	}
}
