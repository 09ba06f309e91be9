/*
 * Checks the state of the KDHRHost Windows service through WMI and can start it. Check fetches the
 * service as a ManagementObject via ServiceHelper and keeps it in m_serviceInstance. Repair starts
 * that same object, so it acts only after a Check on the same instance has found the service. A
 * stopped service sets RepairModeAfter and any other state sets NoRepair. A missing service or a
 * failed query sets ManualModeAfter.
 */
#region using
using System;
using Kingdee.DeskTool.Detector.Common;
using System.Management;
using Kingdee.K3;
#endregion

namespace Kingdee.DeskTool.Detector.IIS
{
    public class KDHRHostServiceDetector : IDetector
    {
        private enu_RepairMode m_repairMode;
        /// <summary>
        /// Service object from the last Check. It is null before any Check and when the service was
        /// not found.
        /// </summary>
        private ManagementObject m_serviceInstance = null;

        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();

            try
            {
                m_serviceInstance = ServiceHelper.GetServiceInstance("KDHRHost");
                if (m_serviceInstance != null)
                {
                    // Only the state "stopped", compared case-insensitively, counts as needing
                    // repair. States such as paused or pending get the "started" message.
                    if (m_serviceInstance["State"].ToString().ToLower() == "stopped")
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("服务[KDHRHost]已停止，若要使用KDHR，需启动[KDHRHost]服务。", "013004050829", SubSystemType.WEB));

                        m_repairMode = enu_RepairMode.RepairModeAfter;
                    }
                    else
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("服务[KDHRHost]已正常启动。", "013004050830", SubSystemType.WEB));

                        m_repairMode = enu_RepairMode.NoRepair;
                    }
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("服务[KDHRHost]不存在。", "013004050831", SubSystemType.WEB));

                    m_repairMode = enu_RepairMode.ManualModeAfter;
                }

                checkInfo.CheckStatus = true;
            }
            catch (Exception e)
            {
                checkInfo.Message.Add(ResManager.LoadKDString("检测服务[KDHRHost]状态失败。", "013004050832", SubSystemType.WEB));

                // An exception stores ManualModeAfter, the same mode as a missing service.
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
                // With no stored service object, Repair returns an empty result with RepairStatus
                // false.
                if (m_serviceInstance != null)
                {
                    // The helper's boolean result picks between the success message and the
                    // failure message. An exception gets the same failure text plus the
                    // exception's message.
                    bool bRtn = ServiceHelper.StartService(m_serviceInstance);
                    if (bRtn)
                    {
                        repairInfo.Message.Add(ResManager.LoadKDString("已成功启动服务[KDHRHost]。", "013004050833", SubSystemType.WEB));

                        repairInfo.RepairStatus = true;
                    }
                    else
                    {
                        repairInfo.Message.Add(ResManager.LoadKDString("服务[KDHRHost]启动失败。", "013004050834", SubSystemType.WEB));

                        repairInfo.RepairStatus = false;
                    }
                }
            }
            catch (Exception e)
            {
                repairInfo.Message.Add(ResManager.LoadKDString("服务[KDHRHost]启动失败。", "013004050834", SubSystemType.WEB));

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
