/*
 * Checks and repairs the IIS Web service extension list so that Active Server Pages, ASP.NET
 * v1.1.4322 and ASP.NET v2.0.50727 are present and enabled. Check first requires IIS and both .NET
 * Framework versions. It then reads the WebSvcExtRestrictionList property of the IIS root and
 * records, for each extension, its entry text, its position and its leading status character in
 * the fields. Repair reuses the IIS root object and those fields from the last Check: it adds
 * missing entries, rewrites disabled ones with a leading "1", and saves the root. Check must
 * therefore run on the same instance before Repair.
 */
#region using
using System;
using Kingdee.DeskTool.Detector.Common;
using System.DirectoryServices;
using System.Diagnostics;
using Kingdee.K3;
#endregion

namespace Kingdee.DeskTool.Detector.IIS
{
    public class WebServiceExtensionDetector : IDetector
    {
        /// <summary>
        /// The path and status fields come in pairs, one pair per extension: the whole list entry
        /// and its first character. An empty status means the entry was not found.
        /// </summary>
        private String m_strAspPath;         // ASP配置
        private String m_strAspStatus;    // 当该路径最开头是0时为禁止；是1时为启用
        private String m_strAspNetPathV1;    // .NET用于使用v1.1.4322 版本的 .aspx 资源的路径
        private String m_strAspNetStatusV1;
        private String m_strAspNetPathV2;    // .NET用于使用v2.0.50727 版本的 .aspx 资源的路径
        private String m_strAspNetStatusV2;
        private enu_RepairMode m_repairMode;
        /// <summary>
        /// IIS root directory entry that Check loads and Repair writes back. It is null until a
        /// Check gets past the prerequisite checks.
        /// </summary>
        private DirectoryEntry m_iisRoot;
        /// <summary>
        /// Positions of the matching entries in the list. Each is read only when its status is "0",
        /// and that status is set in the same loop pass as the index, so the default 0 is never
        /// used as a real position.
        /// </summary>
        private int m_idxASP = 0;
        private int m_idxASPNETV1 = 0;
        private int m_idxASPNETV2 = 0;

        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();

            try
            {
                // Without IIS, the check stops as a success with ManualModeAfter, and m_iisRoot is
                // not loaded.
                if (!IISHelper.IsIISInstalled())
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("检测的目标机器中没有安装IIS，请先手工安装后再进行Web服务扩展的检测。", "013004050846", SubSystemType.WEB));

                    m_repairMode = enu_RepairMode.ManualModeAfter;

                    checkInfo.CheckStatus = true;
                    return checkInfo;
                }

                // Both framework checks run before the decision, so a machine missing both
                // versions gets two messages.
                if (!SystemInfoHelper.IsDotNetFxInstalled(FrameworkVersion.V20))
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("没有安装Microsoft .NET Framework v2.0.50727，请先手工安装后再进行Web服务扩展的检测。", "013004050891", SubSystemType.WEB));
                }
                if (!SystemInfoHelper.IsDotNetFxInstalled(FrameworkVersion.V11))
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("没有安装Microsoft .NET Framework v1.1.4322，请先手工安装后再进行Web服务扩展的检测。", "013004050892", SubSystemType.WEB));
                }
                // The message list was empty on entry, so any message here means a framework is
                // missing. The check then stops with ManualModeAfter and CheckStatus left false.
                if (checkInfo.Message.Count > 0)
                {
                    m_repairMode = enu_RepairMode.ManualModeAfter;

                    return checkInfo;
                }

                // Both templates take a comma-separated list of extension names, built below.
                String strNeedAdd = ResManager.LoadKDString("Web服务扩展中没有 [{0}]，需要添加。", "013004050889", SubSystemType.WEB);
                String strNeedEnable = ResManager.LoadKDString("Web服务扩展中 [{0}] 被禁止，需要启用。", "013004050890", SubSystemType.WEB);
                // 检测Web服务扩展中ASP 和 ASP.NET 是否存在
                m_strAspPath = "";
                // The statuses are reset on every Check, so values from an earlier run cannot make
                // a now-missing extension look present.
                m_strAspStatus = "";
                m_strAspNetPathV1 = "";
                m_strAspNetStatusV1 = "";
                m_strAspNetPathV2 = "";
                m_strAspNetStatusV2 = "";
                System.Text.StringBuilder sbNotExist = new System.Text.StringBuilder();
                System.Text.StringBuilder sbNotEnable = new System.Text.StringBuilder();

                m_iisRoot = IISHelper.GetIISRootFolder();

                // Because the list starts as an empty array, a null root still reaches the scan
                // with no entries, and all three extensions are reported as missing. Only a null
                // property value takes the "no extensions" branch.
                Object[] webSvcExtRestrictionList = new Object[0];
                if (m_iisRoot != null)
                {
                    // 获取所有Web扩展
                    webSvcExtRestrictionList = (Object[])m_iisRoot.Properties["WebSvcExtRestrictionList"].Value;
                }

                if (webSvcExtRestrictionList != null)
                {
                    String wse;
                    for (Int32 iLoop = 0; iLoop < webSvcExtRestrictionList.Length; iLoop++)
                    {
                        // Each entry is text whose first character is the status: 0 for prohibited
                        // and 1 for allowed. The entries that Repair adds ("1,...") follow the
                        // same format.
                        wse = webSvcExtRestrictionList[iLoop].ToString();
                        // The asp.dll test comes first. ASP.NET entries name aspnet_isapi.dll,
                        // which does not contain "asp.dll", and are told apart by their version
                        // folder. IndexOf(...) > 0 needs the match after position 0, which the
                        // leading status and comma provide. If several entries match the same
                        // test, the last one wins.
                        if (wse.IndexOf("asp.dll") > 0)
                        {
                            m_idxASP = iLoop;
                            m_strAspPath = wse;

                            // For example, "0,C:\WINDOWS\system32\inetsrv\asp.dll,0,ASP,Active
                            // Server Pages" gives status "0" and marks ASP as prohibited.
                            m_strAspStatus = wse.Substring(0, 1);
                        }
                        else if (wse.IndexOf("v1.1.4322") > 0 && wse.IndexOf("aspnet_isapi.dll") > 0)
                        {
                            m_idxASPNETV1 = iLoop;
                            m_strAspNetPathV1 = wse;

                            m_strAspNetStatusV1 = wse.Substring(0, 1);
                        }
                        else if (wse.IndexOf("v2.0.50727") > 0 && wse.IndexOf("aspnet_isapi.dll") > 0)
                        {
                            m_idxASPNETV2 = iLoop;
                            m_strAspNetPathV2 = wse;

                            m_strAspNetStatusV2 = wse.Substring(0, 1);
                        }
                    }

                    // Each extension lands in at most one list: no entry means it must be added,
                    // status "0" means it must be enabled, and any other status is accepted.
                    if (m_strAspStatus.Length == 0)
                    {
                        sbNotExist.Append("Active Server Pages, ");
                    }
                    else if (m_strAspStatus == "0")
                    {
                        sbNotEnable.Append("Active Server Pages, ");
                    }

                    if (m_strAspNetStatusV1.Length == 0)
                    {
                        sbNotExist.Append("ASP.NET v1.1.4322, ");
                    }
                    else if (m_strAspNetStatusV1 == "0")
                    {
                        sbNotEnable.Append("ASP.NET v1.1.4322, ");
                    }

                    if (m_strAspNetStatusV2.Length == 0)
                    {
                        sbNotExist.Append("ASP.NET v2.0.50727, ");
                    }
                    else if (m_strAspNetStatusV2 == "0")
                    {
                        sbNotEnable.Append("ASP.NET v2.0.50727, ");
                    }

                    if (sbNotExist.Length > 0)
                    {
                        // Remove drops the trailing ", " left by the last Append. For example,
                        // "Active Server Pages, ASP.NET v1.1.4322, " becomes "Active Server Pages,
                        // ASP.NET v1.1.4322".
                        checkInfo.Message.Add(String.Format(strNeedAdd, sbNotExist.Remove(sbNotExist.Length - 2, 2).ToString()));
                    }
                    if (sbNotEnable.Length > 0)
                    {
                        checkInfo.Message.Add(String.Format(strNeedEnable, sbNotEnable.Remove(sbNotEnable.Length - 2, 2).ToString()));
                    }

                    // Only the add and enable messages can be in the list at this point, so any
                    // message means a repair is needed.
                    if (checkInfo.Message.Count > 0)
                    {
                        m_repairMode = enu_RepairMode.RepairModeAfter;
                    }
                    else
                    {
                        m_repairMode = enu_RepairMode.NoRepair;
                        checkInfo.Message.Add(ResManager.LoadKDString("Web服务扩展设置正常。", "013004050851", SubSystemType.WEB));
                    }
                }
                else
                {
                    // A null property value means IIS returned no list, and this is reported as
                    // nothing to repair.
                    checkInfo.Message.Add(ResManager.LoadKDString("目标机器中没有Web服务扩展。", "013004050852", SubSystemType.WEB));

                    m_repairMode = enu_RepairMode.NoRepair;
                }

                checkInfo.CheckStatus = true;
            }
            catch (Exception e)
            {
                checkInfo.CheckStatus = false;
                checkInfo.ErrorMessage = e.Message;
                checkInfo.Message.Add(ResManager.LoadKDString("检测Web服务扩展的设置失败。", "013004050853", SubSystemType.WEB));
                // For a remote target, the failure adds a hint about domain membership and asks
                // for manual handling. For a local target, m_repairMode keeps its earlier value.
                if (!ConfigInfo.IsLocalHost)
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("可能原因：本机和检测的目标机器没有登录到同一域中。", "013004051777", SubSystemType.WEB));

                    m_repairMode = enu_RepairMode.ManualModeAfter;
                }
            }

            return checkInfo;
        }

        public RepairInfo Repair()
        {
            RepairInfo repairInfo = new RepairInfo();
            try
            {
                // Without a root from a prior Check, Repair changes nothing and returns an empty
                // result with RepairStatus false.
                if (m_iisRoot != null)
                {
                    String windir = "";
                    // The Windows directory is used to build the DLL paths for new entries.
                    // Locally it comes from the windir environment variable. Remotely it comes
                    // from the SystemRoot value in the target's registry, because the local
                    // environment describes this machine, not the target.
                    if (ConfigInfo.IsLocalHost)
                    {
                        windir = Environment.GetEnvironmentVariable("windir");
                    }
                    else
                    {
                        windir = RegistryHelper.GetRemoteRegistryValue
                            (Microsoft.Win32.RegistryHive.LocalMachine,
                            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                            "SystemRoot", Microsoft.Win32.RegistryValueKind.String).ToString();
                    }
                    // Upper-casing gives paths such as "C:\WINDOWS\system32\inetsrv\asp.dll" in
                    // the added entries. Existing entries keep their own text.
                    windir = windir.ToUpper();

                    // 修改Web服务扩展中ASP配置
                    if (m_strAspStatus.Length == 0)
                    {
                        // Web服务扩展中没有ASP，则添加
                        m_iisRoot.Properties["WebSvcExtRestrictionList"].Add("1," + windir + @"\system32\inetsrv\asp.dll,0,ASP,Active Server Pages");
                    }
                    else if (m_strAspStatus == "0")
                    {
                        // Only the first character changes: "0,C:\WINDOWS\...\asp.dll,..." becomes
                        // "1,C:\WINDOWS\...\asp.dll,...". The write goes to the position Check
                        // found, so it relies on the list still being in the order Check saw.
                        m_iisRoot.Properties["WebSvcExtRestrictionList"][m_idxASP] = "1" + m_strAspPath.Remove(0, 1);
                    }

                    // 修改Web服务扩展中ASP.NET配置
                    if (m_strAspNetStatusV1.Length == 0)
                    {
                        // Web服务扩展中没有ASP.NET(v1.1.4322)，则添加
                        m_iisRoot.Properties["WebSvcExtRestrictionList"].Add("1," + windir + @"\Microsoft.NET\Framework\v1.1.4322\aspnet_isapi.dll,0,ASP.NET v1.1.4322,ASP.NET v1.1.4322");
                    }
                    else if (m_strAspNetStatusV1 == "0")
                    {
                        m_iisRoot.Properties["WebSvcExtRestrictionList"][m_idxASPNETV1] = "1" + m_strAspNetPathV1.Remove(0, 1);
                    }
                    if (m_strAspNetStatusV2.Length == 0)
                    {
                        // Web服务扩展中没有ASP.NET(v2.0.50727)，则添加
                        m_iisRoot.Properties["WebSvcExtRestrictionList"].Add("1," + windir + @"\Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll,0,ASP.NET v2.0.50727,ASP.NET v2.0.50727");
                    }
                    else if (m_strAspNetStatusV2 == "0")
                    {
                        m_iisRoot.Properties["WebSvcExtRestrictionList"][m_idxASPNETV2] = "1" + m_strAspNetPathV2.Remove(0, 1);
                    }
                    // The property edits above are held in memory and reach IIS only here. Invoke
                    // calls the ADSI SetInfo method on the object, and CommitChanges writes the
                    // cached properties. An exception in either call skips the success message.
                    m_iisRoot.Invoke("SetInfo", new object[0]);
                    m_iisRoot.CommitChanges();

                    repairInfo.Message.Add(ResManager.LoadKDString("已成功修复Web服务扩展中的设置。", "013004050854", SubSystemType.WEB));

                    repairInfo.RepairStatus = true;
                }
            }
            catch (Exception e)
            {
                repairInfo.Message.Add(ResManager.LoadKDString("Web服务扩展设置修复失败。", "013004050855", SubSystemType.WEB));

                repairInfo.ErrorMessage = e.Message;
                repairInfo.RepairStatus = false;
            }

            return repairInfo;
        }

        public enu_RepairMode RepairMode
        {
            get
            {
                return m_repairMode;
            }
        }

        private string ExecuteCommand(string cmdLine)
        {
            ProcessStartInfo pi = new ProcessStartInfo("cmd.exe");
            pi.CreateNoWindow = true;
            pi.RedirectStandardInput = true;
            pi.RedirectStandardOutput = true;
            pi.UseShellExecute = false;

            Process p = new Process();
            p.StartInfo = pi;
            p.Start();

            p.StandardInput.WriteLine(cmdLine);
            p.StandardInput.WriteLine("exit");

            String output = p.StandardOutput.ReadToEnd();

            p.Close();

            return output;
        }
    }
}
