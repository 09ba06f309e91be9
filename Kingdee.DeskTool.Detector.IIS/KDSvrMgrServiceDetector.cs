/*
 * Checks the KDSvrMgrService Windows service through a WMI ManagementObject and can start it when
 * it is stopped. Check looks the service up, caches the instance in m_serviceInstance and sets
 * m_repairMode from its state. Repair starts that cached instance, so Check must run first. A
 * missing service or a failed lookup sets manual mode, since this class cannot create the service.
 */
#region using
using System;
using Kingdee.DeskTool.Detector.Common;
using System.Management;
using Kingdee.K3;
#endregion

namespace Kingdee.DeskTool.Detector.IIS
{
    /// <summary>
    /// This is the same start-the-service pattern as KDHRHostServiceDetector, applied to
    /// KDSvrMgrService.
    /// </summary>
    public class KDSvrMgrServiceDetector : IDetector
    {
        private enu_RepairMode m_repairMode;
        private ManagementObject m_serviceInstance = null;

        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();

            try
            {
                // If GetServiceInstance throws, the assignment never happens and the field keeps
                // the instance from an earlier Check.
                m_serviceInstance = ServiceHelper.GetServiceInstance("KDSvrMgrService");
                if (m_serviceInstance != null)
                {
                    // Only the state "stopped", compared case-insensitively, leads to repair mode.
                    // Any other state, such as a pending start, is reported as started.
                    if (m_serviceInstance["State"].ToString().ToLower() == "stopped")
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("加密服务[KDSvrmgrService]被禁用。", "013004050835", SubSystemType.WEB));

                        m_repairMode = enu_RepairMode.RepairModeAfter;
                    }
                    else
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("加密服务[KDSvrmgrService]已正常启动。", "013004050836", SubSystemType.WEB));

                        m_repairMode = enu_RepairMode.NoRepair;
                    }
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("服务[KDSvrmgrService]不存在。", "013004050837", SubSystemType.WEB));

                    m_repairMode = enu_RepairMode.ManualModeAfter;
                }

                // True means the check itself ran, even when the service is stopped or missing.
                checkInfo.CheckStatus = true;
            }
            catch (Exception e)
            {
                checkInfo.Message.Add(ResManager.LoadKDString("检测服务[KDSvrMgrService]状态失败。", "013004050838", SubSystemType.WEB));

                m_repairMode = enu_RepairMode.ManualModeAfter;

                checkInfo.ErrorMessage = e.Message;
                checkInfo.CheckStatus = false;
            }

            return checkInfo;
        }

        public RepairInfo Repair()
        {
            RepairInfo repairInfo = new RepairInfo();
            try
            {
                // With no cached instance, RepairStatus keeps its default and no message is added.
                if (m_serviceInstance != null)
                {
                    bool bRtn = ServiceHelper.StartService(m_serviceInstance);
                    if (bRtn)
                    {
                        repairInfo.Message.Add(ResManager.LoadKDString("已成功启动服务[KDSvrMgrService]。", "013004050839", SubSystemType.WEB));

                        repairInfo.RepairStatus = true;
                    }
                    else
                    {
                        // The same message is used in the catch path below, so only a set
                        // ErrorMessage tells an exception apart from StartService returning false.
                        repairInfo.Message.Add(ResManager.LoadKDString("K/3加密服务修复失败。", "013004050840", SubSystemType.WEB));
                        
                        repairInfo.RepairStatus = false;
                    }
                }
            }
            catch (Exception e)
            {
                repairInfo.Message.Add(ResManager.LoadKDString("K/3加密服务修复失败。", "013004050840", SubSystemType.WEB));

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
    }
}
