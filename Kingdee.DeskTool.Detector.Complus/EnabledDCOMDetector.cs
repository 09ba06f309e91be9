/*
 * Checks whether distributed COM is enabled on the local machine, and enables it on request. Check
 * calls ComplusHelper.IsEnabledDCOM only for a local target; a remote target gets a "local only"
 * message and no repair. A disabled result stores ResetOS in m_repairMode and any other successful
 * outcome stores No; the host reads this through RepairMode. Repair calls
 * ComplusHelper.EnableDCOM(true) without looking at the stored mode.
 */
using System;
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.Complus
{
    public class EnabledDCOMDetector : IDetector
    {
        /// <summary>
        /// Repair decision left by the last successful Check. An exception in Check does not change
        /// it.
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
                if (ConfigInfo.IsLocalHost)
                {
                    // True means the setting is already on, so nothing needs repairing.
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

                // The flag is mapped to the mode once, after both branches, so the local and
                // remote cases share one assignment path.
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
            catch (Exception ex)
            {
                // Reports the wrapped cause when there is one, otherwise the exception's own
                // message.
                if (ex.InnerException != null)
                {
                    checkInfo.ErrorMessage = ex.InnerException.Message;
                }
                else
                {
                    checkInfo.ErrorMessage = ex.Message;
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
                // Passing true turns the setting on. An exception here is caught below and
                // reported with the failure text and the exception's message.
                ComplusHelper.EnableDCOM(true);
                repairInfo.Message.Add(ResManager.LoadKDString( "DCOM配置中[在此计算机上启用分布式COM]已成功启用。", "013001050886", SubSystemType.GJ));
            }
            catch (Exception ex)
            {
                repairInfo.Message.Add(ResManager.LoadKDString("DCOM配置中[在此计算机上启用分布式COM]启用失败。", "013001050887", SubSystemType.GJ));
                repairInfo.ErrorMessage = ex.Message;
                repairInfo.RepairStatus = false;
            }
            return repairInfo;
        }
    }
}
