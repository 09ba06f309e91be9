/*
 * Checks whether Everyone appears in the COM security access and launch/activation permission
 * lists on the local machine, and adds it on request. Check queries the lists only when
 * ConfigInfo.IsLocalHost is true. For a remote target it reports that only local checks are
 * supported and stores no repair. The check's outcome is kept in m_repairMode, which the host
 * reads through RepairMode after Check. Repair does not consult that state and calls the helper
 * directly.
 */
using System;
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.Complus
{
    public class DcomEveryoneDetector : IDetector
    {
        /// <summary>
        /// Holds the repair decision of the most recent Check that did not throw. Before any Check
        /// it has the enum's default value.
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
                // Remote targets skip the permission query entirely, so bNeedRepair stays false
                // and the mode becomes No.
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
                        // A false result from the helper covers both a missing Everyone entry and
                        // insufficient rights to read the lists, and both lead to ResetOS.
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
            catch (Exception ex)
            {
                // When an exception wraps another, the inner message is reported instead of the
                // outer one. m_repairMode keeps whatever an earlier Check left.
                if (ex.InnerException != null)
                {
                    checkInfo.ErrorMessage = ex.InnerException.Message;
                }
                else
                {
                    checkInfo.ErrorMessage = ex.Message;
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
                // Any exception from the helper skips the success message and is reported through
                // the catch below, with the exception's own message.
                ComplusHelper.SetEveryoneRight();
                repairInfo.Message.Add(ResManager.LoadKDString( "已将Everyone成功加入COM安全中[访问权限]与[启动和激活权限]的权限列表。", "013001050881", SubSystemType.GJ));
            }
            catch (Exception ex)
            {
                repairInfo.Message.Add(ResManager.LoadKDString( "未能将Everyone加入COM安全中[访问权限]与[启动和激活权限]的权限列表。", "013001050882", SubSystemType.GJ));
                repairInfo.ErrorMessage = ex.Message;
                repairInfo.RepairStatus = false;
            }
            return repairInfo;
        }
    }
}
