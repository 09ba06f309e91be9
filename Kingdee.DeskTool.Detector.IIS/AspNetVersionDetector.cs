/*
 * Checks which ASP.NET version the IIS script maps of each configured web site point to, and
 * re-registers the wrong ones with aspnet_regiis. Check reads twelve fixed site keys from the web
 * configuration and looks each named site up in IIS. Sites whose aspnet_isapi.dll mapping lacks
 * the expected version are sorted into m_lstRepairV1 or m_lstRepairV2. Keys with no value, sites
 * missing from IIS, and sites to fix are reported as comma-separated lists in messages. Repair
 * consumes the two lists filled by the latest Check, so Check must run first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices;
using Kingdee.K3;
using Kingdee.DeskTool.Detector.Common;

namespace Kingdee.DeskTool.Detector.IIS
{
	public class AspNetVersionDetector : IDetector
    {
        enu_RepairMode m_repairMode;
        /// <summary>
        /// Sites that should map to v1.1.4322 and to v2.0.50727. Each Check that gets past the IIS
        /// test replaces them with new lists, and Repair reads them.
        /// </summary>
        List<string> m_lstRepairV1;
        List<string> m_lstRepairV2;

        /// <summary>
        /// These characters have special meaning on a command line (quoting, chaining, piping,
        /// redirection, escaping and variable expansion). Repair skips any site name that contains
        /// one, with no message, because the name is pasted unquoted into the aspnet_regiis
        /// command.
        /// </summary>
        private static readonly char[] s_unsafeCommandChars = new char[] { '"', '&', '|', '<', '>', '^', '%' };

        #region IDetector 成员

        /// <summary>
        /// The two early returns leave CheckStatus unset. It becomes true only when every site was
        /// evaluated without an exception.
        /// </summary>
        public CheckInfo Check()
        {
            CheckInfo objCheckInfo = new CheckInfo();

            //若没有安装IIS，则无需检查
            if (!IISHelper.IsIISInstalled())
            {
                objCheckInfo.Message.Add(ResManager.LoadKDString("目标机器中没有安装IIS，不能检测站点的ASP.NET的版本。", "013004050788", SubSystemType.SETUP));
                m_repairMode = enu_RepairMode.UnRepairable;
                // This returns before the lists are recreated, so they keep whatever an earlier
                // Check left in them.
                return objCheckInfo;
            }

            //站点的ASP.NET的版本有两个版本：v1.1.4322和v2.0.50727
            //v1.1.4322是.NET FrameworkV1.1的版本
            //v2.0.50727是.NET FrameworkV2.0的版本
            //因已于K/3的站点中可能有些是.NET FrameworkV1.1的版本，
            //有些是.NET FrameworkV2.0的版本，
            //故有些站点需要更新到v1.1.4322，有些需要更新到v2.0.50727

            m_lstRepairV1   = new List<string>();
            m_lstRepairV2   = new List<string>();

            bool blnNeedRepair=false;
            DirectoryEntry objWebSite = null;
            Object[] scriptMaps = new Object[0];
            // Both templates take a site list as {0}; strMessage also takes the target version as
            // {1}.
            string strMessage       = ResManager.LoadKDString("站点 [{0}] 的ASP.NET版本没有设置为 [{1}]，需要修复。", "013004050789", SubSystemType.SETUP);
            string strNotExistMsg   = ResManager.LoadKDString("K/3站点 [{0}] 不存在。", "013004050790", SubSystemType.SETUP);
            // Each builder collects entries followed by ", ". Before formatting, the last two
            // characters are cut, so "A, B, " becomes "A, B".
            StringBuilder sbdNoVal  = new StringBuilder();
            StringBuilder sbdV2     = new StringBuilder();
            StringBuilder sbdV1     = new StringBuilder();
            StringBuilder sbdNotExist=new StringBuilder();
            List<string>  lstSiteKeys = new List<string>();

            Dictionary<string, string> dicSite = new Dictionary<string, string>();
            try
            {
                //检测是否安装了.NET Framework V2.0.50727
                //因为只有V2.0才能对站点的ASP.NET的版本进行设置
                //V1.1可以用V2.0来设置，反之则不能
                if (!SystemInfoHelper.IsDotNetFxInstalled(FrameworkVersion.V20))
                {
                    objCheckInfo.Message.Add(ResManager.LoadKDString("没有安装Microsoft .NET Framework v2.0.50727，请先手工安装后再检测站点的ASP.NET的版本。", "013004050791", SubSystemType.SETUP));
                    m_repairMode = enu_RepairMode.UnRepairable;
                    return objCheckInfo;
                }

                // The twelve keys are distinct, so Dictionary.Add cannot meet a duplicate. Each
                // value is the configured IIS site name, and an empty value means the key has no
                // site.
                lstSiteKeys.AddRange(new String[]{"BaseSite","EISSite","HrmsSite","K3CRMSite","K3EBOSSite","K3HRClientSite","K3HRServerSite", "K3HRWebServiceSite","K3NETSite","K3PortalSite","KDSERVICESite","McSite"});
                foreach (string sName in lstSiteKeys)
                {
                    dicSite.Add(sName, RegistryHelper.GetKDWebConfigValue(sName));
                }
                string strSite = "";
                foreach (string key in dicSite.Keys)
                {
                    strSite = dicSite[key];
                    if (strSite.Length > 0)
                    {
                        // The flag is reset for each site so that the previous site's verdict does
                        // not carry over.
                        blnNeedRepair = false;

                        objWebSite = IISHelper.GetIISWebSite(strSite);
                        string strVersion = "";
                        if (objWebSite != null)
                        {
                            // ScriptMaps is read as an object array, and the directory entry is
                            // disposed right away because only the array is needed afterwards.
                            scriptMaps = (object[])objWebSite.Properties["ScriptMaps"].Value;
                            objWebSite.Dispose();
                            #region
                            // Every key in the list has its own case: eight expect v2.0.50727 and
                            // four expect v1.1.4322. The default only matters for keys added to
                            // the list later.
                            switch (key) 
                            { 
                                case "K3NETSite":
                                case "K3EBOSSite":
                                case "K3CRMSite":
                                case "K3PortalSite":
                                case "HrmsSite":
                                case "K3HRClientSite":
                                case "K3HRServerSite":
                                case "K3HRWebServiceSite":
                                        strVersion = "v2.0.50727";
                                    break; 
                                case "BaseSite":
                                case "EISSite":
                                case "KDSERVICESite":
                                case "McSite":
                                        strVersion = "v1.1.4322";
                                     break; 
                                default: 
                                         strVersion = "v2.0.50727";
                                     break; 
                            }

                            // Only the first entry that mentions aspnet_isapi.dll decides, after
                            // lowercasing; the version strings are already lowercase. For a v2.0
                            // site whose entry holds "...\framework\v1.1.4322\aspnet_isapi.dll",
                            // "v2.0.50727" is absent, so the site needs repair. A site with no
                            // such entry is treated as correct.
                            foreach (object target in scriptMaps) 
                            { 
                                string name = target.ToString().ToLower(); 
                                if (name.IndexOf("aspnet_isapi.dll") != -1) 
                                { 
                                    if (name.IndexOf(strVersion) >= 0 ) 
                                    {
                                        break; 
                                    } 
                                    else
                                    {
                                        blnNeedRepair = true;
                                        break;
                                    }
                                } 
                            } 
                            // The expected version picks the repair list, and the same name goes
                            // into the matching message builder.
                            if (blnNeedRepair)
                            { 
                                if (strVersion == "v2.0.50727")
                                { 
                                        sbdV2.Append(strSite + ", "); 
                                        m_lstRepairV2.Add(strSite); 
                                }
                                else
                                { 
                                        sbdV1.Append(strSite + ", "); 
                                        m_lstRepairV1.Add(strSite); 
                                } 
                            } 

                            #endregion
                        }
                        else
                        {
                             // The site is configured, but IIS returned nothing for it. It is
                             // reported below only on the local machine; on a remote target it
                             // triggers the override further down.
                             sbdNotExist.Append(strSite + ", ");  
                        }
                    }
                    else
                    {
                        // Keys with no configured value are reported by key name, not by site
                        // name, in the not-exist message.
                        sbdNoVal.Append(key + ", ");
                    }
                }

                if (sbdNoVal.Length > 0)
                {
                    // The names listed here are configuration keys such as "EISSite, McSite", not
                    // IIS site names.
                    objCheckInfo.Message.Add(string.Format(strNotExistMsg, sbdNoVal.Remove(sbdNoVal.Length - 2, 2).ToString()));
                }

                // On the local machine a configured site that IIS does not hold is reported as
                // missing.
                if (sbdNotExist.Length > 0 && ConfigInfo.IsLocalHost)
                {
                    // ToString(0, Length - 2) drops the trailing separator without changing the
                    // builder.
                    objCheckInfo.Message.Add(string.Format(strNotExistMsg, sbdNotExist.ToString(0, sbdNotExist.Length - 2)));
                }

                if (sbdV1.Length > 0)
                {
                    objCheckInfo.Message.Add(string.Format(strMessage, sbdV1.Remove(sbdV1.Length - 2, 2).ToString(), "v1.1.4322"));
                }

                if (sbdV2.Length > 0)
                {
                    objCheckInfo.Message.Add(string.Format(strMessage, sbdV2.Remove(sbdV2.Length - 2, 2).ToString(), "v2.0.50727"));
                }

                if (m_lstRepairV1.Count > 0 || m_lstRepairV2.Count > 0)
                {
                    m_repairMode = enu_RepairMode.NeedRepair;
                }

                // On a remote target, any site that IIS did not return discards all messages built
                // so far. They are replaced by one message naming those sites, and the check is
                // marked unrepairable even if the repair lists are filled.
                if( sbdNotExist.Length>0 && !ConfigInfo.IsLocalHost )
                {
                    objCheckInfo.Message.Clear();
                    objCheckInfo.Message.Add(string.Format(
                        ResManager.LoadKDString("获取K/3站点 [{0}] 失败，可能原因：站点不存在或者本机和检测的目标机器没有登录到同一域中。", "013004051776", SubSystemType.SETUP),
                        sbdNotExist.Remove(sbdNotExist.Length - 2, 2).ToString()
                        ));
                    m_repairMode = enu_RepairMode.UnRepairable;
                }
                // No message at all means every configured site was found and mapped correctly.
                if (objCheckInfo.Message.Count == 0)
                {
                    objCheckInfo.Message.Add(ResManager.LoadKDString("K/3所有站点的ASP.NET版本设置都正确。", "013004050792", SubSystemType.SETUP));
                    m_repairMode = enu_RepairMode.NoNeedRepair;
                }
                 
                objCheckInfo.CheckStatus = true;
            }
            catch (Exception ex)
            {
                objCheckInfo.Message.Add(ResManager.LoadKDString("检测K/3站点的ASP.NET版本失败。", "013004050793", SubSystemType.SETUP));
                objCheckInfo.ErrorMessage = ex.Message;
                objCheckInfo.CheckStatus = false;  
            }

            return objCheckInfo;
        }

        public RepairInfo Repair()
        {
            RepairInfo objRepairInfo = new RepairInfo();
            try
            {
                // The framework path is read fresh here. As in Check, it needs a trailing
                // separator because the version folders are appended directly.
                string strDotnetPath = SystemInfoHelper.GetDotnetFrameworkPath();

                string strDotnetExe = "";

                //开始修复
                if (m_lstRepairV2.Count > 0)
                {
                    if (!SystemInfoHelper.IsDotNetFxInstalled(FrameworkVersion.V20))
                    {
                        objRepairInfo.Message.Add(ResManager.LoadKDString("没有安装Microsoft .NET Framework v2.0.50727，请先手工安装后再修复。", "013004050794", SubSystemType.SETUP));
                    }
                    else
                    {
                        strDotnetExe = "";

                        // aspnet_regiis -ir installs that ASP.NET version without remapping
                        // existing sites. It therefore runs only when the version is not yet
                        // registered, and before any site is switched.
                        if (!SystemInfoHelper.IsAspNetRegistered(FrameworkVersion.V20))
                        {
                            strDotnetExe = strDotnetPath + "v2.0.50727\\aspnet_regiis.exe -ir";

                            SystemInfoHelper.ExecuteCommandLine(strDotnetExe);
                        }

                        // -s remaps the named path under W3SVC/1/ROOT/, i.e. below web site 1. A
                        // site named "K3" yields "...v2.0.50727\aspnet_regiis.exe -s
                        // W3SVC/1/ROOT/K3".
                        strDotnetExe = strDotnetPath + "v2.0.50727\\aspnet_regiis.exe -s W3SVC/1/ROOT/";

                        foreach (string strSite in m_lstRepairV2)
                        {
                            if (strSite.IndexOfAny(s_unsafeCommandChars) >= 0)
                            {
                                continue;
                            }

                            string strCommandPara = strDotnetExe + strSite;

                            SystemInfoHelper.ExecuteCommandLine(strCommandPara);
                        }
                    }
                }


                string strCommandLine = "";

                // This block mirrors the v2.0 one, using the v1.1 tool. The two lists are handled
                // independently, so a missing framework for one version does not stop the other.
                if (m_lstRepairV1.Count > 0)
                {
                    if (!SystemInfoHelper.IsDotNetFxInstalled(FrameworkVersion.V11))
                    {
                        objRepairInfo.Message.Add(ResManager.LoadKDString("没有安装Microsoft .NET Framework v1.1.4322，请先手工安装后再修复。", "013004050795", SubSystemType.SETUP));
                    }
                    else
                    {
                        strDotnetExe = "";

                        if (!SystemInfoHelper.IsAspNetRegistered(FrameworkVersion.V11))
                        {
                            strDotnetExe = strDotnetPath + "v1.1.4322\\aspnet_regiis.exe -ir";

                            SystemInfoHelper.ExecuteCommandLine(strDotnetExe);
                        }

                        strDotnetExe = strDotnetPath + "v1.1.4322\\aspnet_regiis.exe -s W3SVC/1/ROOT/";

                        foreach (string strSite in m_lstRepairV1)
                        {
                            if (strSite.IndexOfAny(s_unsafeCommandChars) >= 0)
                            {
                                continue;
                            }

                            strCommandLine = strDotnetExe + strSite;

                            SystemInfoHelper.ExecuteCommandLine(strCommandLine);
                        }
                    }
                }

                // The command results are not read, so the success message appears whenever
                // neither framework was reported missing. RepairStatus is true unless an exception
                // occurs.
                if (objRepairInfo.Message.Count == 0)
                {
                     objRepairInfo.Message.Add(ResManager.LoadKDString("已成功修复K/3站点的ASP.NET版本。", "013004050796", SubSystemType.SETUP));
                }
                objRepairInfo.RepairStatus = true;
            }
            catch (Exception ex)
            {
                objRepairInfo.Message.Add(ResManager.LoadKDString("修复K/3站点的ASP.NET版本失败。", "013004050797", SubSystemType.SETUP));
                objRepairInfo.ErrorMessage = ex.Message;
                objRepairInfo.RepairStatus = false;
            }

            return objRepairInfo;      
        }

        public enu_RepairMode RepairMode
        {
            get { return m_repairMode; }
        }

        #endregion
    }
}
