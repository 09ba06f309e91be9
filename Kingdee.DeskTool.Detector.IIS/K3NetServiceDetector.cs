/*
 * Detects whether the Windows service KDSvrMgr is present and running, and starts it when asked.
 * Check stores the service's WMI object in m_serviceInstance and maps its state to m_repairMode.
 * Repair starts that stored object, so it depends on an earlier Check.
 */
using System;
using System.Management;
using Kingdee.K3;
using Kingdee.DeskTool.Detector.Common;

namespace Kingdee.DeskTool.Detector.IIS
{
	public class K3NetServiceDetector : IDetector
    {
        enu_RepairMode m_repairMode ;
        /// <summary>
        /// This is null after a Check that found no such service, and Repair then does nothing.
        /// </summary>
        private ManagementObject m_serviceInstance ;

        #region IDetector 成员

        public CheckInfo Check()
        {
            CheckInfo objCheckInfo = new CheckInfo();
            try
            {
                m_serviceInstance = ServiceHelper.GetServiceInstance("KDSvrMgr");
                // Only the state "stopped", in any letter case, asks for repair; every other state
                // is treated as started.
                if (m_serviceInstance != null)
                {
                    //Stopped
                    if (m_serviceInstance["State"].ToString().ToLower() == "stopped")
                    {
                        objCheckInfo.Message.Add(ResManager.LoadKDString("服务[Kingdee K/3 service manager for .NET]已停止。", "013004050815", SubSystemType.SETUP));
                        m_repairMode = enu_RepairMode.NeedRepair;
                    }
                    else
                    {
                        objCheckInfo.Message.Add(ResManager.LoadKDString("服务[Kingdee K/3 service manager for .NET]已正常启动。", "013004050816", SubSystemType.SETUP));
                        m_repairMode = enu_RepairMode.NoNeedRepair;
                    }
                }
                else
                {
                    objCheckInfo.Message.Add(ResManager.LoadKDString("服务[Kingdee K/3 service manager for .NET]不存在。", "013004050817", SubSystemType.SETUP));
                    m_repairMode = enu_RepairMode.UnRepairable;
                }
                objCheckInfo.CheckStatus = true;   
            }
            catch (Exception ex)
            {
                objCheckInfo.Message.Add(ResManager.LoadKDString("检测服务[Kingdee K/3 service manager for .NET]状态失败。", "013004050818", SubSystemType.SETUP));
                // An exception marks the service unrepairable and sets CheckStatus to false, so no
                // start is offered.
                m_repairMode = enu_RepairMode.UnRepairable;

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
                // Repair does not query the service again; it starts the object stored by Check.
                // When that object is null, it returns a result with no message and RepairStatus
                // at its default.
                if (m_serviceInstance != null)
                {
                    // RepairStatus follows the helper's boolean result directly.
                    if (ServiceHelper.StartService(m_serviceInstance))
                    {
                        objRepairInfo.Message.Add(ResManager.LoadKDString("已成功启动服务[Kingdee K/3 service manager for .NET]。", "013004050819", SubSystemType.SETUP));
                        objRepairInfo.RepairStatus = true;   
                    }
                    else
                    {
                        objRepairInfo.Message.Add(ResManager.LoadKDString("服务[Kingdee K/3 service manager for .NET]启动失败。", "013004050820", SubSystemType.SETUP));
                        objRepairInfo.RepairStatus = false;   
                    }
                }
            }
            catch (Exception ex)
            {
                 objRepairInfo.Message.Add(ResManager.LoadKDString("服务[Kingdee K/3 service manager for .NET]启动失败。", "013004050820", SubSystemType.SETUP));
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
