/*
 * Decides whether the 32-bit machine hosting SQL Server needs the /3GB or /PAE boot switch and
 * whether boot.ini already carries it. Check first requires a working database connection, then
 * reads physical memory and platform through xp_msver. Only a 32-bit platform with at least 3 GB
 * leads to the boot.ini path: EnableCmdShell switches xp_cmdshell on if needed, IsFileExists finds
 * boot.ini on C: or another fixed drive, and its lines are scanned for the switch. The fields
 * m_cmdShellEnabled and m_advancedShown carry state from EnableCmdShell to Check's finally block,
 * which restores the server configuration. Repair always reports that automatic repair is
 * unsupported.
 */
using System;
using System.Data;
using Kingdee.DeskTool.Detector.Common;
using K3ResManager = Kingdee.K3.ResManager;
using SubSystemType = Kingdee.K3.SubSystemType;

namespace Kingdee.DeskTool.Detector.System
{
    /// <summary>
    /// 检测SQL Server的操作系统是否开启了/3GB和/PAE
    /// </summary>
    public class PAEDetector : IDetector
    {
        /// <summary>
        /// 故障处理模式
        /// </summary>
        private enu_RepairMode m_repairMode;

        /// <summary>
        /// 数据库中的参数'Shell命令是否已启用'
        /// </summary>
        private bool m_cmdShellEnabled;

        /// <summary>
        /// 'show advanced options' was on before the check, so the check leaves it on
        /// </summary>
        private bool m_advancedShown;

        /// <summary>
        /// 检测
        /// </summary>
        /// <returns></returns>
        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();
            try
            {
                //首先检查数据库连接是否正常
                if (ConfigInfo.CanConnectToDataBase == false)
                {
                    checkInfo.Message.Add(K3ResManager.LoadKDString("数据库连接失败，请检查数据库设置是否正确。",
                         "013003050888", SubSystemType.FORM));
                    // The early return skips the line that sets CheckStatus, so the result keeps
                    // the status a new CheckInfo starts with.
                    this.m_repairMode = enu_RepairMode.Manual;
                    return checkInfo;
                }
                // The PhysicalMemory row's Internal_Value is treated as megabytes, both in the
                // message and in the GB division below.
                string xpMsVerSql = "exec master..xp_msver N'PhysicalMemory',N'Platform'";

                string normalMsg = K3ResManager.LoadKDString("SQL Server的操作系统架构为{0}，内存大小为{1}MB，不需要开启/3GB和/PAE。", "013002051550", SubSystemType.FORM); 
                // The Replace turns doubled backslashes in the loaded text into single ones. {2}
                // is filled with a newline and {3} with an example boot entry.
                string bootIniMsg = K3ResManager.LoadKDString("SQL Server的操作系统架构为{0}，内存大小为{1}MB。{2}请检查BOOT.INI文件（通常路径为c:\\boot.ini）" +
                    "中的配置，内存大于等于3GB小于4GB时，增加/3GB参数，内存大于等于4GB时，增加/PAE参数。{2}示例：{3}，" +
                    "设置完成后重启数据库服务器后生效。{2}注：如果是64-bit系统不需要设置。", "013002051551", SubSystemType.FORM).Replace("\\\\", "\\");
                string switchOnMsg = K3ResManager.LoadKDString("SQL Server的操作系统架构为{0}，内存大小为{1}MB，已开启了 {2}。", "013002051552", SubSystemType.FORM); 

                // Stays empty unless the platform is 32-bit with at least 3 GB.
                string bootSwitch = "";
                //判断是否已开启/3GB、/PAE或没有开启 

                DataTable dt = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, xpMsVerSql).Tables[0];
                // If xp_msver returns no rows, no message is added, CheckStatus is still set to
                // true and the repair mode keeps its earlier value.
                if (dt != null && dt.Rows.Count > 0)
                {
                    int physicalMemory = 0;
                    string arch = "";
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Names are compared in lower case; rows other than these two are ignored.
                        switch (dr["Name"].ToString().ToLower())
                        {
                            case "physicalmemory":
                                physicalMemory =Convert.ToInt32(dr["Internal_Value"]);
                                break;
                            case "platform":
                                // Any platform text without "X86" counts as 64-bit. If no platform
                                // row arrives, arch stays empty and the normal message is
                                // reported.
                                if (dr["Character_Value"].ToString().Contains("X86"))
                                    arch = "32-bit";
                                else
                                    arch = "64-bit";
                                break;
                        }
                    }
                    // Whole GB, rounded down: 3584 MB gives 3 and selects /3GB, 4096 MB gives 4
                    // and selects /PAE, 2560 MB gives 2 and gets no switch.
                    int memoryGB = physicalMemory / 1024;
                    // Because memoryGB is at least 3 here, the inner branches always choose one
                    // switch.
                    if (arch == "32-bit" && memoryGB >= 3)
                    {
                        if (memoryGB >= 3 && memoryGB < 4)
                        {
                            bootSwitch = "/3GB";
                        }
                        else if(memoryGB >= 4)
                        {
                            bootSwitch = "/PAE";
                        }

                        //目前只知道操作系统架构、内存大小、是否需要开启/3GB和/PAE
                        //还需要到数据库所在的机器读取Boot.ini的内容判断是否已经开启/3GB或/PAE
                        //判断指定的文件是否存在　exec master..xp_cmdShell "if exits '文件名' echo true"

                        //判断'Shell命令是否已启用'
                        EnableCmdShell();

                        //通过读取数据库服务所在机器的OS文件判断是否已经开启/3GB或/PAE
                        string readSql = "";
                        // IsFileExists goes through xp_cmdshell, which is why EnableCmdShell must
                        // run first.
                        if (IsFileExists("C:\\boot.ini"))
                        {
                            readSql = "exec master..xp_cmdshell N'type c:\\boot.ini'";
                        }
                        else
                        {
                            // Only single-letter values in the first column are tried. The first
                            // drive that holds boot.ini is used, and C is tried again if it is
                            // listed.
                            DataTable driveDt = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, "exec master..xp_fixeddrives").Tables[0];
                            foreach (DataRow dr in driveDt.Rows)
                            {
                                string drive = dr[0].ToString();
                                if (drive.Length == 1 && char.IsLetter(drive[0]) && IsFileExists(drive + ":\\boot.ini"))
                                {
                                    readSql = "exec master..xp_cmdshell N'type " + drive + ":\\boot.ini'";
                                    break;
                                }
                            }
                        }
                        // An empty readSql means no drive had a boot.ini.
                        if (readSql.Length > 0)
                        {

                            DataTable dtBootIni = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, readSql).Tables[0];
                            
                            // If the file produced no output rows, no message is added and the
                            // repair mode is left unchanged.
                            if (dtBootIni != null && dtBootIni.Rows.Count > 0)
                            {
                                bool findStart = false;
                                foreach (DataRow dr in dtBootIni.Rows)
                                {
                                    // Upper-casing makes the section header and the switch
                                    // comparisons case-insensitive; bootSwitch is already upper
                                    // case.
                                    string rowContent = dr["output"].ToString().ToUpper();
                                    // findStart is never reset, so every line after the header is
                                    // examined, including lines in later sections that contain
                                    // PARTITION.
                                    if (!findStart && rowContent== "[OPERATING SYSTEMS]")
                                    {
                                        findStart = true;
                                    }
                                    else if (findStart && rowContent.Contains("PARTITION") && !rowContent.Contains(bootSwitch))
                                    {
                                        // The first boot entry without the switch adds the message
                                        // and ends the scan. The example in {3} always shows /PAE,
                                        // even when /3GB was selected.
                                        checkInfo.Message.Add(string.Format(bootIniMsg, arch, physicalMemory, Environment.NewLine,
                                            "multi(0)disk(0)rdisk(0)partition(1)\\WINDOWS=\"Windows Server 2003, Standard\" /PAE"));
                                        m_repairMode = enu_RepairMode.Manual;
                                        break;
                                    }
                                }
                                // No message has been added on this path before the scan, so a
                                // count of zero means no examined partition line lacked the
                                // switch, including the case where there were none.
                                if (checkInfo.Message.Count == 0)
                                {
                                    checkInfo.Message.Add(string.Format(switchOnMsg, arch, physicalMemory, bootSwitch));
                                    m_repairMode = enu_RepairMode.None;
                                }
                            }
                        }
                        else
                        {
                            checkInfo.Message.Add(K3ResManager.LoadKDString("没有找到启动操作系统的配置文件'BOOT.ini'。", "013002051553", SubSystemType.FORM));  
                            m_repairMode = enu_RepairMode.Manual;
                        }
                    }
                    else
                    {
                        checkInfo.Message.Add(string.Format(normalMsg, arch, physicalMemory));  
                        m_repairMode = enu_RepairMode.None;
                    }

                }

                // CheckStatus is true even when a switch is missing; that finding is carried by
                // the Manual repair mode.
                checkInfo.CheckStatus = true;
            }
            catch (Exception ex)
            {
                checkInfo.Message.Add(K3ResManager.LoadKDString("检测SQL Server的操作系统是否开启了/3GB和/PAE失败。", "013002051554", SubSystemType.FORM)); 
                checkInfo.ErrorMessage = ex.Message;
                checkInfo.CheckStatus = false;
            }
            finally
            {
                //判断'Shell命令是否已启用'原始状态,如果不是启用则恢复原始状态（检测失败时也恢复）
                if (m_cmdShellEnabled)
                {
                    // Clearing the flag first keeps a later Check on this instance from restoring
                    // again unless it enabled xp_cmdshell itself.
                    m_cmdShellEnabled = false;
                    // Advanced options must be visible to change xp_cmdshell; they are hidden
                    // afterwards only if they were hidden before EnableCmdShell ran.
                    string resumeSql = @"exec sp_configure 'show advanced options', 1 
                            reconfigure
                            exec sp_configure N'xp_cmdshell', 0
                            reconfigure" + (m_advancedShown ? "" : @"
                            exec sp_configure 'show advanced options', 0 
                            reconfigure");
                    // A failed restore overwrites ErrorMessage and sets CheckStatus to false even
                    // when the check itself succeeded.
                    try
                    {
                        SqlHelper.ExecuteNonQuery(ConfigInfo.ConnectString, CommandType.Text, resumeSql);
                    }
                    catch (Exception ex)
                    {
                        checkInfo.Message.Add(K3ResManager.LoadKDString("检测SQL Server的操作系统是否开启了/3GB和/PAE失败。", "013002051554", SubSystemType.FORM));
                        checkInfo.ErrorMessage = ex.Message;
                        checkInfo.CheckStatus = false;
                    }
                }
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
            repairInfo.RepairStatus = false;
            repairInfo.ErrorMessage = K3ResManager.LoadKDString("不支持自动修复，请按说明操作。", "013002051555", SubSystemType.FORM);  
            return repairInfo;

        }

        /// <summary>
        /// 故障处理模式        
        /// </summary>
        public enu_RepairMode RepairMode
        {
            get
            {
                return m_repairMode;
            }
        }

        /// <summary>
        /// 判断SQL Server的机器上文件是否存在
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private bool IsFileExists(string filePath)
        {
            bool result = false;
            global::System.Data.SqlClient.SqlDataReader reader = null;
            try
            {
                // The shell prints "true" only when the file exists. Otherwise the first value is
                // DBNull, whose ToString is an empty string, so the method returns false.
                string strSql = "exec master..xp_cmdshell N'if exist " + filePath + " @echo true'";
                reader = SqlHelper.ExecuteReader(ConfigInfo.ConnectString, CommandType.Text, strSql);
                if (reader.Read() && reader.GetValue(0).ToString() == "true")
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // The wrapped exception reaches Check's catch, which reports the check as failed.
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                // The reader is closed whether or not the query threw.
                if (reader != null && !reader.IsClosed)
                {
                    reader.Close();
                }
            }
            return result;
        }


        /// <summary>
        /// 启用'Shell命令是否已启用'
        /// </summary>
        private void EnableCmdShell()
        {
            try
            {
                string sqlText = "select serverproperty(N'ProductVersion') as ProductVersion";
                // The first four characters of the version are compared; "8.00" is treated as SQL
                // Server 2000, where nothing is changed and m_cmdShellEnabled stays false.
                string dbVer =SqlHelper.ExecuteScalar(ConfigInfo.ConnectString, CommandType.Text, sqlText).ToString().Substring(0,4);
                //SQL 2005及以后的版本（SQL 2000没有此选项）
                if (dbVer != "8.00")
                {
                    // Records whether advanced options were already shown before the next batch
                    // turns them on.
                    m_advancedShown = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, "exec sp_configure N'show advanced options'").Tables[0].Rows[0]["run_value"].ToString() == "1";
                    sqlText = @"exec sp_configure 'show advanced options', 1 
                            reconfigure
                            exec sp_configure N'xp_cmdshell'";
                    DataTable dt = SqlHelper.ExecuteDataset(ConfigInfo.ConnectString, CommandType.Text, sqlText).Tables[0];                    
                    
                    // Only an xp_cmdshell that was off is switched on and flagged for restoring;
                    // if it was already on, it is left as it is.
                    if (dt.Rows.Count > 0 && dt.Rows[0]["run_value"].ToString() == "0")
                    {
                        sqlText = @"exec sp_configure N'xp_cmdshell', 1
                                    reconfigure";
                        SqlHelper.ExecuteNonQuery(ConfigInfo.ConnectString, CommandType.Text, sqlText);
                        m_cmdShellEnabled = true;
                    }
                    // Advanced options are hidden again, unless they were shown before the
                    // check, whether or not xp_cmdshell was changed.
                    if (!m_advancedShown)
                    {
                        sqlText = @"exec sp_configure 'show advanced options', 0 
                            reconfigure";
                        SqlHelper.ExecuteNonQuery(ConfigInfo.ConnectString, CommandType.Text, sqlText);
                    }
                }
            }
            catch (Exception ex)
            {
                // The wrapped exception propagates through Check, whose finally block still
                // restores any setting already changed.
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
