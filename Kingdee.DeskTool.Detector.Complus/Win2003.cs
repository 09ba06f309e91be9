using System;
using System.Collections;
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.Complus
{
    /// <summary>
    /// 共享检测类
    /// </summary>
    public class ShareDetector : IDetector
    {
        /// <summary>
        /// This holds the repair mode from the most recent Check call. It keeps its default value
        /// until Check has run.
        /// </summary>
        enu_RepairMode m_repairMode;

        /// <summary>
        /// 修复模式
        /// </summary>
        public enu_RepairMode RepairMode
        {
            get { return m_repairMode; }
        }

        /// <summary>
        /// 检查是否已经开启共享
        /// </summary>
        /// <returns>检查结果</returns>
        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();
            try
            {
                bool bRet = ComplusHelper.IsShareIPC();

                if (bRet)
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("共享设置正常。", "013001051545",SubSystemType.GJ));
                    m_repairMode = enu_RepairMode.No;
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("共享设置不正常。", "013001051546", SubSystemType.GJ));
                    checkInfo.Message.Add(ResManager.LoadKDString("非域方式下，保证中间层服务器上的Everyone用户对目录有写的权限，同时必须开启Guest；在域方式下，保证登录的域用户对目录有写的权限。", "013001051547", SubSystemType.GJ));
                    // A failed share check gets the Guid mode, not ResetOS. The user receives the
                    // Everyone/Guest or domain-user write-permission guidance as text, and nothing
                    // is changed automatically.
                    m_repairMode = enu_RepairMode.Guid;
                }
                // CheckStatus is true whenever the check itself ran, whichever result was found.
                // The outcome is carried by the messages and RepairMode, and false means only that
                // the check threw.
                checkInfo.CheckStatus = true;
            }
            catch (Exception ef)
            {
                // When an inner exception exists, its message is reported in place of the outer
                // message. Wrapper exceptions from the helper then show the underlying cause.
                if (ef.InnerException != null)
                {
                    checkInfo.ErrorMessage = ef.InnerException.Message;
                }
                else
                {
                    checkInfo.ErrorMessage = ef.Message;
                }
                checkInfo.Message.Add(ResManager.LoadKDString("检测共享设置失败。", "013001051548", SubSystemType.GJ));
                checkInfo.CheckStatus = false;
            }
            return checkInfo;
        }

        /// <summary>
        /// This returns null rather than a RepairInfo. Callers must not dereference the result for
        /// this detector.
        /// </summary>
        public RepairInfo Repair()
        {
            return null;
        }
    }
    public class EnabledDCOMDetector : IDetector
    {
        /// <summary>
        /// This is set by Check to ResetOS when DCOM is disabled on the local machine, and to No
        /// otherwise, including when the target is remote.
        /// </summary>
        enu_RepairMode m_repairMode;

        /// <summary>
        /// 修复模式
        /// </summary>
        public enu_RepairMode RepairMode
        {
            get { return m_repairMode; }
        }

        /// <summary>
        /// Check 
        /// </summary>
        /// <returns></returns>
        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();

            bool bNeedRepair = false;
            try
            {
                // Remote targets are not inspected. They report "local only" and leave the repair
                // mode at No, so no repair is offered for a machine that was never checked.
                if (ConfigInfo.IsLocalHost)
                {
                    bool bRet = ComplusHelper.IsEnabledDCOM();

                    if (bRet)
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString( "DCOM配置中[在此计算机上启用分布式COM]已启用。","013001050883",SubSystemType.GJ));
                        bNeedRepair = false;
                    }
                    else
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString( "DCOM配置中[在此计算机上启用分布式COM]未启用。", "013001050884", SubSystemType.GJ));
                        bNeedRepair = true;
                    }
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("该项只支持本机检测。","013001050879",SubSystemType.GJ));
                    bNeedRepair = false;
                }

                if (bNeedRepair)
                {
                    // Disabled DCOM maps to the ResetOS repair mode, which is the mode Repair
                    // below acts on by enabling it.
                    m_repairMode = enu_RepairMode.ResetOS;
                }
                else
                {
                    m_repairMode = enu_RepairMode.No;
                }
                checkInfo.CheckStatus = true;
            }
            catch (Exception ef)
            {
                if (ef.InnerException != null)
                {
                    checkInfo.ErrorMessage = ef.InnerException.Message;
                }
                else
                {
                    checkInfo.ErrorMessage = ef.Message;
                }
                checkInfo.Message.Add(ResManager.LoadKDString("检测DCOM配置失败。", "013001050885", SubSystemType.GJ));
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
                // Any exception from enabling DCOM is reported as a failed repair with its
                // message. The success message is added only after the call returns normally.
                ComplusHelper.EnableDCOM(true);
                repairInfo.Message.Add(ResManager.LoadKDString( "DCOM配置中[在此计算机上启用分布式COM]已成功启用。", "013001050886", SubSystemType.GJ));
            }
            catch (Exception ef)
            {
                repairInfo.Message.Add(ResManager.LoadKDString("DCOM配置中[在此计算机上启用分布式COM]启用失败。", "013001050887", SubSystemType.GJ));
                // Only the outer exception message is kept here, unlike Check, which prefers the
                // inner exception's message.
                repairInfo.ErrorMessage = ef.Message;
                repairInfo.RepairStatus = false;
            }
            return repairInfo;
        }
    }

    public class Win2003SP1Detector : IDetector
    {
        enu_RepairMode m_repairMode;

        /// <summary>
        /// 修复模式
        /// </summary>
        public enu_RepairMode RepairMode
        {
            get { return m_repairMode; }
        }

        /// <summary>
        /// Check 
        /// </summary>
        /// <returns></returns>
        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();

            bool bNeedRepair = false;
            try
            {
                Hashtable ht = ComplusHelper.GetOSVersion();
                string ver = ht["Version"] as string;
                string sp = ht["SP"] as string;
                // Only the 5.2 kernel line counts as Windows Server 2003 here. Any other version
                // string, including later releases, takes the "not Windows Server 2003" branch. A
                // null Version value throws here and is reported through the catch as a failed
                // check.
                if (ver.StartsWith("5.2"))
                {
                    // This is an ordinal string comparison after upper-casing, not a numeric one.
                    // "SERVICE PACK 2" passes because '2' sorts after '1'. An empty SP string
                    // sorts before "SERVICE PACK 1" and is reported as missing SP1.
                    if (sp.ToUpper().CompareTo("SERVICE PACK 1") >= 0)
                    {
                        checkInfo.Message.Add(string.Format(ResManager.LoadKDString("目标机器的操作系统为 Windows Server 2003，且已安装[{0}]补丁。","013001050862",SubSystemType.GJ),sp));
                    }
                    else
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("目标机器的操作系统为 Windows Server 2003，但没有安装SP1及以上补丁。","013001050863",SubSystemType.GJ));
                    }
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("目标机器的操作系统不是 Windows Server 2003。", "013001050864", SubSystemType.GJ));
                }

                // Nothing in this method ever sets bNeedRepair to true. The repair mode therefore
                // always ends as No, whatever service pack is found.
                if (bNeedRepair)
                {
                    m_repairMode = enu_RepairMode.ResetOS;
                }
                else
                {
                    m_repairMode = enu_RepairMode.No;
                }
                checkInfo.CheckStatus = true;
            }
            catch (Exception ef)
            {
                if (ef.InnerException != null)
                {
                    checkInfo.ErrorMessage = ef.InnerException.Message;
                }
                else
                {
                    checkInfo.ErrorMessage = ef.Message;
                }
                checkInfo.Message.Add(ResManager.LoadKDString("检测操作系统失败。", "013001050865", SubSystemType.GJ));
                checkInfo.CheckStatus = false;
            }
            return checkInfo;
        }

        /// <summary>
        /// This returns an empty RepairInfo without changing anything. Callers get a non-null
        /// result even though nothing was repaired.
        /// </summary>
        public RepairInfo Repair()
        {
            RepairInfo repairInfo = new RepairInfo();

            return repairInfo;
        }
    }


    public class DcomEveryoneDetector : IDetector
    {
        /// <summary>
        /// This is set by Check to ResetOS when Everyone lacks COM access or launch rights on the
        /// local machine, and to No otherwise.
        /// </summary>
        enu_RepairMode m_repairMode;

        /// <summary>
        /// 修复模式
        /// </summary>
        public enu_RepairMode RepairMode
        {
            get { return m_repairMode; }
        }

        /// <summary>
        /// Check 
        /// </summary>
        /// <returns></returns>
        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();

            bool bNeedRepair = false;
            try
            {
                // Like the DCOM check, this only reads the local machine. A remote target gets an
                // informational message and no repair mode.
                if (ConfigInfo.IsLocalHost)
                {
                    bool bRet = ComplusHelper.ExistEveryoneRight();

                    if (bRet)
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("COM安全中[访问权限]与[启动和激活权限]的权限列表中存在Everyone。","013001050877",SubSystemType.GJ));
                        bNeedRepair = false;
                    }
                    else
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("COM安全中[访问权限]与[启动和激活权限]的权限列表中没有Everyone，或者权限不足。", "013001050878", SubSystemType.GJ));
                        bNeedRepair = true;
                    }
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("该项只支持本机检测。","013001050879",SubSystemType.GJ));
                    bNeedRepair = false;
                }

                if (bNeedRepair)
                {
                    m_repairMode = enu_RepairMode.ResetOS;
                }
                else
                {
                    m_repairMode = enu_RepairMode.No;
                }
                checkInfo.CheckStatus = true;
            }
            catch (Exception ef)
            {
                if (ef.InnerException != null)
                {
                    checkInfo.ErrorMessage = ef.InnerException.Message;
                }
                else
                {
                    checkInfo.ErrorMessage = ef.Message;
                }
                checkInfo.Message.Add(ResManager.LoadKDString("检测COM安全中[访问权限]与[启动和激活权限]的权限列表失败。", "013001050880", SubSystemType.GJ));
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
                // The success message is added only if SetEveryoneRight returns without throwing.
                // A failure leaves the success text out and sets RepairStatus to false.
                ComplusHelper.SetEveryoneRight();
                repairInfo.Message.Add(ResManager.LoadKDString( "已将Everyone成功加入COM安全中[访问权限]与[启动和激活权限]的权限列表。", "013001050881", SubSystemType.GJ));
            }
            catch (Exception ef)
            {
                repairInfo.Message.Add(ResManager.LoadKDString( "未能将Everyone加入COM安全中[访问权限]与[启动和激活权限]的权限列表。", "013001050882", SubSystemType.GJ));
                repairInfo.ErrorMessage = ef.Message;
                repairInfo.RepairStatus = false;
            }
            return repairInfo;
        }
    }
}
