/*
 * Checks that the K/3 web sites named in the registry exist in IIS and have the expected execution
 * permission, authentication and application pool settings, and can write those settings back.
 * Check reads a fixed list of twelve registry keys, looks up each configured site through
 * IISHelper, and adds one localized message to a CheckInfo for each mismatch. Sites with
 * mismatches stay open as DirectoryEntry objects in m_lstRepair, and RepairMode is set from the
 * outcome. Repair works only on that list, so it depends on an earlier call to Check on the same
 * instance.
 */
#region using namespace
using System;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Text;
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;
#endregion
namespace Kingdee.DeskTool.Detector.IIS
{
    /// <summary>
    /// m_lstRepair and m_repairMode are written by Check and read by Repair and RepairMode, so both
    /// describe the most recent Check.
    /// </summary>
    public class IISDetector : IDetector
    {
        /// <summary>
        /// 用于修复IIS配置的修复模式
        /// </summary>
        private enu_RepairMode m_repairMode;

        /// <summary>
        /// 用于修复K/3站点配置的记录集合
        /// </summary>
        private List<DirectoryEntry> m_lstRepair;

        #region Implementation of IDetector
        /// <summary>
        /// 运行检测逻辑
        /// </summary>
        /// <returns>返回CheckInfo类型的实例</returns>
        public CheckInfo Check()
        {
            //返回对象
            CheckInfo checkInfo = new CheckInfo();

            //判断IIS组件是否已安装
            if (!IISHelper.IsIISInstalled())
            {
                // This return happens before m_lstRepair is assigned, so on this path the list
                // holds whatever an earlier Check left, or null if none ran.
                checkInfo.Message.Add(ResManager.LoadKDString("目标机器中没有安装IIS，不能检测K/3站点的设置。", "013004050804", SubSystemType.ADVANCE));
                m_repairMode = enu_RepairMode.FORBID_REPAIR;
                return checkInfo;
            }

            //初始化用于修复的记录集合
            m_lstRepair = new List<DirectoryEntry>();

            //是否有错误
            bool isError = false;

            //当前的IIS站点实例
            DirectoryEntry currentDir = null;

            #region 多语言提示下的固定文本定义

            //K/3站点[执行权限]的错误描述（固定文本中的站点名称用{0}代替）
            string webAccessFlagsErrDesc
                = ResManager.LoadKDString("[{0}]站点的[执行权限]没有设置为[纯脚本]。", "013004050805", SubSystemType.ADVANCE);

            //K/3站点[身份验证]的错误描述（固定文本中的站点名称用{0}代替）
            string webAuthFlagsErrDesc
                = ResManager.LoadKDString("[{0}]站点的身份验证没有[启用匿名访问]或没有[集成Windows身份验证]。", "013004050806", SubSystemType.ADVANCE);

            //K/3站点[应用程序池]的错误描述（固定文本中的站点名称用{0}代替）
            string webApppoolidErrDesc
                = ResManager.LoadKDString("[{0}]站点的[应用程序池]没有设置为[KingdeeK3Net]。", "013004050807", SubSystemType.ADVANCE);

            //K/3站点不存在的错误描述（固定文本中的站点名称用{0}代替）
            string noneK3siteErrDesc
                = ResManager.LoadKDString("K/3站点 [{0}] 不存在。", "013004050790", SubSystemType.ADVANCE);

            #endregion

            //注册表中没有设置值的站点列表
            StringBuilder noneK3SiteInRegistry = new StringBuilder();

            //获取不到站点对象的站点列表
            StringBuilder noneK3SiteInIIS = new StringBuilder();

            //需要检测的K/3站点列表
            List<string> k3SiteList = new List<string>();

            //K/3站点在注册表中的设置值
            Dictionary<string, string> k3SitePath = new Dictionary<string, string>();

            try
            {
                //填充需要检测的K/3站点列表
                k3SiteList.AddRange(new string[] 
                    {
                        "BaseSite",
                        "EISSite",
                        "HrmsSite",
                        "K3CRMSite",
                        "K3EBOSSite",
                        "K3HRClientSite",
                        "K3HRServerSite",
                        "K3HRWebServiceSite",
                        "K3NETSite",
                        "K3PortalSite",
                        "KDSERVICESite",
                        "McSite"
                    });
                //逐个搜集注册表内的K/3站点设置
                foreach (string siteName in k3SiteList)
                {
                    // Each of the twelve fixed names becomes a key, and the names are distinct, so
                    // Add never meets a duplicate key. An empty value is treated below as not set
                    // in the registry.
                    k3SitePath.Add(siteName, RegistryHelper.GetKDWebConfigValue(siteName));
                }

                // Both variables are reused across iterations. k3Site holds the site path read
                // from the registry, not the key name, and that path is what appears in the
                // per-site messages.
                string k3Site = "";
                PropertyCollection properties = null;
                //逐个进行检测
                foreach (string siteName in k3SitePath.Keys)
                {
                    k3Site = k3SitePath[siteName];
                    if (k3Site.Length > 0)
                    {
                        // The flag is reset for each site so that one site's mismatch does not
                        // mark the next site for repair.
                        isError = false;

                        //获取当前判断的站点对象
                        currentDir = IISHelper.GetIISWebSite(k3Site);

                        // A property is checked only if the entry contains it, so a missing
                        // property is neither reported nor flagged. Each comparison uses the
                        // string form of the property's first value. For example, an AccessFlags
                        // value other than 513, or an AuthFlags value other than 5, adds one
                        // message.
                        if (currentDir != null)
                        {
                            properties = currentDir.Properties;

                            //执行权限没有设为纯脚本
                            if (
                            properties.Contains("AccessFlags")
                            && (properties["AccessFlags"][0].ToString() != "513"))
                            {
                                isError = true;
                                checkInfo.Message.Add(string.Format(webAccessFlagsErrDesc, k3Site));
                            }

                            //匿名访问和集成验证都没启用
                            if (
                            properties.Contains("AuthFlags")
                            && (properties["AuthFlags"][0].ToString() != "5"))
                            {
                                isError = true;
                                checkInfo.Message.Add(string.Format(webAuthFlagsErrDesc, k3Site));
                            }
                            //应用程序池没设为KingdeeK3Net
                            if (
                                properties.Contains("apppoolid")
                                && (properties["apppoolid"][0].ToString().ToLower() != "kingdeek3net"))
                            {
                                // The pool name is lowercased before the comparison, so
                                // KingdeeK3Net passes in any letter case. A site with all three
                                // mismatches produces three messages.
                                isError = true;
                                checkInfo.Message.Add(string.Format(webApppoolidErrDesc, k3Site));
                            }
                        }
                        else
                        {
                            // The site is set in the registry but IIS returned no object for it.
                            noneK3SiteInIIS.Append(k3Site + ", ");
                        }

                        //记录需要修复的站点
                        if (isError)
                        {
                            // A flagged entry is kept open, not disposed, because Repair writes
                            // and commits through this same object. Only entries that pass are
                            // disposed. A null entry never reaches this branch, because isError
                            // stays false for it.
                            m_lstRepair.Add(currentDir);
                        }
                        else if (currentDir != null)
                        {
                            currentDir.Dispose();
                        }
                    }
                    else
                    {
                        //目标机器注册表中如果对应键名下是空值的情况
                        noneK3SiteInRegistry.Append(siteName + ", ");
                    }
                }

                //报告注册表中没有设置的站点
                if (noneK3SiteInRegistry.Length > 0)
                {
                    // Remove cuts the trailing ", " left by the last Append, so "EISSite, McSite,
                    // " becomes "EISSite, McSite". All unset keys go into one message.
                    checkInfo.Message.Add(string.Format(noneK3siteErrDesc, noneK3SiteInRegistry.Remove(noneK3SiteInRegistry.Length - 2, 2).ToString()));
                }

                //报告本机上IIS中不存在的站点
                if (noneK3SiteInIIS.Length > 0 && ConfigInfo.IsLocalHost)
                {
                    // ToString(0, Length - 2) drops the trailing separator without changing the
                    // builder. The builder therefore still ends in ", ", which the remote branch
                    // strips with Remove. Missing sites are reported here for a local target and
                    // below for a remote one.
                    checkInfo.Message.Add(string.Format(noneK3siteErrDesc, noneK3SiteInIIS.ToString(0, noneK3SiteInIIS.Length - 2)));
                }

                //判断修复选项
                if (m_lstRepair.Count > 0)
                {
                    // Repair takes no selection: it sets every flagged site at once.
                    m_repairMode = enu_RepairMode.ONE_TO_REPAIR;
                }
                else
                {
                    // Nothing was flagged, so no one-click repair is offered.
                    m_repairMode = enu_RepairMode.SELECT_TO_REPAIR;
                }

                //在本机和目标机器不同的情况下，如果有获取不到的站点对象
                if ((noneK3SiteInIIS.Length > 0) && (!ConfigInfo.IsLocalHost))
                {
                    // For a remote target, one site that could not be read discards every earlier
                    // message, including mismatches and unset keys, and leaves only this one.
                    checkInfo.Message.Clear();

                    checkInfo.Message.Add(
                        string.Format(
                            ResManager.LoadKDString(
                                "获取K/3站点 [{0}] 失败，可能原因：站点不存在或者本机和检测的目标机器没有登录到同一域中。", 
                                "013004051776",
                                SubSystemType.ADVANCE),
                            noneK3SiteInIIS.Remove(noneK3SiteInIIS.Length - 2, 2).ToString())
                         );
                    // This overrides the mode chosen just above, even though m_lstRepair may still
                    // hold flagged entries.
                    m_repairMode = enu_RepairMode.FORBID_REPAIR;
                }

                //如果没有任何错误信息返回，则表示一切正常
                if (checkInfo.Message.Count == 0)
                {
                    // The list is empty only when every key was set, every site was found in IIS
                    // and no property mismatched.
                    checkInfo.Message.Add(ResManager.LoadKDString("K/3所有站点的设置正常。", "013004050808", SubSystemType.ADVANCE));
                }

                // True means the check ran to the end, not that the sites are correct; the
                // findings are in the messages.
                checkInfo.CheckStatus = true;
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when there is one. This handler does
                // not set m_repairMode, so it keeps its earlier value, and m_lstRepair may hold
                // entries flagged before the failure.
                if (ex.InnerException != null)
                {
                    checkInfo.ErrorMessage = ex.InnerException.Message;
                }
                else
                {
                    checkInfo.ErrorMessage = ex.Message;
                }

                checkInfo.Message.Add(ResManager.LoadKDString("检测K/3站点的设置失败。", "013004050809", SubSystemType.ADVANCE));
                checkInfo.CheckStatus = false;
            }

            return checkInfo;
        }

        /// <summary>
        /// 修复IIS配置
        /// </summary>
        /// <returns>返回RepairInfo类型的实例</returns>
        public RepairInfo Repair()
        {
            RepairInfo repairInfo = new RepairInfo();

            try
            {
                // With an empty list nothing is written and the result has no message;
                // RepairStatus keeps whatever value RepairInfo starts with.
                if (m_lstRepair.Count > 0)
                {
                    // Each site gets the same three values that Check compares against. They are
                    // written to the first value of each property the site already has; properties
                    // it lacks are not created.
                    foreach (DirectoryEntry site in m_lstRepair)
                    {
                        //执行权限
                        if (site.Properties.Contains("AccessFlags"))
                        {
                            site.Properties["AccessFlags"][0] = 513;
                        }

                        //验证设置（匿名访问+集成Windows）
                        if (site.Properties.Contains("AuthFlags"))
                        {
                            site.Properties["AuthFlags"][0] = 5;
                        }

                        //使用应用程序池 池: KingdeeK3Net
                        if (site.Properties.Contains("apppoolid"))
                        {
                            site.Properties["apppoolid"][0] = "KingdeeK3Net";
                        }

                        // Changes are committed one site at a time. If a later site throws, sites
                        // committed earlier stay changed, later ones are untouched, and the catch
                        // reports the whole run as failed. Entries are neither disposed nor
                        // removed, so a second Repair writes them again.
                        site.CommitChanges();
                    }

                    repairInfo.Message.Add(ResManager.LoadKDString("已成功修复K/3站点的设置。", "013004050810", SubSystemType.ADVANCE));
                    repairInfo.RepairStatus = true;
                }
            }
            catch (Exception ex)
            {
                // Unlike Check, this records only the outer exception's message.
                repairInfo.Message.Add(ResManager.LoadKDString("K/3站点的设置修复失败。", "013004050811", SubSystemType.ADVANCE));
                repairInfo.ErrorMessage = ex.Message;
                repairInfo.RepairStatus = false;
            }

            return repairInfo;
        }

        /// <summary>
        /// 与Check()的返回结果相关，规定了修复可用的情况
        /// </summary>
        /// <remarks>
        /// 在必须用户个性化的选择下才能进行修复的情况下（不能进行一键修复），请定义为
        /// enu_RepairMode.SELECT_TO_REPAIR。
        /// 在不允许修复的情况下，请定义为 enu_RepairMode.FORBID_REPAIR。在一键修复即可修复
        /// 的情况下，请定义为enu_RepairMode.ONE_TO_REPAIR。
        /// </remarks>
        public enu_RepairMode RepairMode
        {
            // This reflects only the last Check; before any Check it is the enum's default value.
            get { return m_repairMode; }
        }
        #endregion
    }
}
