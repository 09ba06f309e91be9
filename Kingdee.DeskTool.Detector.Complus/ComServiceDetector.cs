/*
 * Checks the state of the COM+ system application service and the DTC service through WMI service
 * objects from ServiceHelper, and starts them on repair. Check fetches both service objects and
 * caches them in fields, and Repair uses those cached objects, so Check must run first; before
 * that both fields are null and Repair starts nothing. The COM+ result sets the repair mode first,
 * and the DTC result may then change it.
 */
using System;
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.Complus
{
    /// <summary>
    /// COM+服务和DTC服务状态检测
    /// </summary>
    public class ComServiceDetector : IDetector
    {
        #region IDetector 成员

        private enu_RepairMode m_repairMode;
        /// <summary>
        /// Replaced on each Check. Null when the service was not found, in which case Repair skips
        /// it.
        /// </summary>
        private System.Management.ManagementObject m_comServiceInstance;
        private System.Management.ManagementObject m_dtcServiceInstance;

        /// <summary>
        /// Messages come in a fixed order: the COM+ state first, then the DTC state.
        /// </summary>
        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();//检测结果
            try
            {
                m_comServiceInstance = ServiceHelper.GetServiceInstance("ComSysApp");
                m_dtcServiceInstance = ServiceHelper.GetServiceInstance("MSDTC");
                if (m_comServiceInstance != null)
                {
                    // A case-insensitive match on "stopped"; any other state, such as a pending
                    // one, counts as running.
                    if (m_comServiceInstance["State"].ToString().ToLower() == "stopped")
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("COM+服务已停止。", "013001050912", SubSystemType.CLOUD));
                        m_repairMode = enu_RepairMode.Local;
                    }
                    else
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("COM+服务已正常启动。", "013001050913", SubSystemType.CLOUD));
                        m_repairMode = enu_RepairMode.NoRapair;
                    }
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("COM+服务不存在。", "013001050914", SubSystemType.CLOUD));
                    // Repair skips a service that was not found, so this case gets RemoteHelper
                    // rather than Local.
                    m_repairMode = enu_RepairMode.RemoteHelper;
                }

                if (m_dtcServiceInstance != null)
                {
                    if (m_dtcServiceInstance["State"].ToString().ToLower() == "stopped")
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("DTC服务已停止。", "013001050915", SubSystemType.CLOUD));
                        // A stopped DTC forces Local whatever the COM+ step chose. Example: COM+
                        // running (NoRapair) with DTC stopped ends as Local.
                        m_repairMode = enu_RepairMode.Local;
                    }
                    else
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("DTC服务已正常启动。", "013001050916", SubSystemType.CLOUD));
                    }
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("DTC服务不存在。", "013001050917", SubSystemType.CLOUD));
                    // A missing DTC never replaces a Local or NoRapair left by the COM+ step.
                    // Example: COM+ running and DTC missing stays NoRapair.
                    if (m_repairMode != enu_RepairMode.Local && m_repairMode != enu_RepairMode.NoRapair)
                    {
                        m_repairMode = enu_RepairMode.RemoteHelper;
                    }
                }
                checkInfo.CheckStatus = true;
            }
            catch (Exception ex)
            {
                // Clearing drops any partial state messages, so the result holds only the failure
                // text.
                checkInfo.Message.Clear();
                checkInfo.Message.Add(ResManager.LoadKDString("检测COM+和DTC服务状态失败。", "013001050918", SubSystemType.CLOUD));
                m_repairMode = enu_RepairMode.RemoteHelper;
                checkInfo.ErrorMessage = ex.Message;
                checkInfo.CheckStatus = false;
            }

            return checkInfo;
        }

        /// <summary>
        /// Starts each cached service that is non-null, whatever state Check saw it in.
        /// </summary>
        public RepairInfo Repair()
        {
            RepairInfo repairInfo = new RepairInfo();
            try
            {
                if (m_comServiceInstance != null)
                {
                    ServiceHelper.StartService(m_comServiceInstance);
                    repairInfo.Message.Add(ResManager.LoadKDString("已成功启动COM+服务。", "013001050919", SubSystemType.CLOUD));
                }

                if (m_dtcServiceInstance != null)
                {
                    ServiceHelper.StartService(m_dtcServiceInstance);
                    repairInfo.Message.Add(ResManager.LoadKDString("已成功启动DTC服务。", "013001050920", SubSystemType.CLOUD));
                }

                repairInfo.RepairStatus = true;
            }
            catch (Exception ex)
            {
                // The failure text is chosen by which services were found, not by which start call
                // threw.
                if (m_comServiceInstance == null)
                {
                    repairInfo.Message.Add(ResManager.LoadKDString("DTC服务启动失败。", "013001050921", SubSystemType.CLOUD));
                }
                else if (m_dtcServiceInstance == null)
                {
                    repairInfo.Message.Add(ResManager.LoadKDString("COM+服务启动失败。", "013001050922", SubSystemType.CLOUD));
                }
                else
                {
                    repairInfo.Message.Add(ResManager.LoadKDString("COM+和DTC服务启动失败。", "013001050923", SubSystemType.CLOUD));
                }

                repairInfo.ErrorMessage = ex.Message;
                repairInfo.RepairStatus = false;
            }

            return repairInfo;
        }

        public enu_RepairMode RepairMode
        {
            get { return m_repairMode; }
        }

        #endregion
    }
}
