/*
 * Reports whether .NET Framework 2.0 is installed by calling
 * SystemInfoHelper.IsDotNetFxInstalled(FrameworkVersion.V20). Check records a localized message
 * and sets the repair mode that RepairMode later returns. Repair never changes anything: it
 * returns a failed RepairInfo that tells the user to download and install the framework. Before
 * the first Check, RepairMode holds the enum's default value.
 */
using System;
using Kingdee.DeskTool.Detector.Common;
using K3ResManager = Kingdee.K3.ResManager;
using SubSystemType = Kingdee.K3.SubSystemType;

namespace Kingdee.DeskTool.Detector.System
{
    /// <summary>
    /// Microsoft .NET Framework v2.0.50727检测器
    /// </summary>
    public class DotNetFrameworkDetector : IDetector
    {
        /// <summary>
        /// 故障处理模式
        /// </summary>
        private enu_RepairMode m_repairMode;

        /// <summary>
        /// 检测
        /// </summary>
        /// <returns></returns>
        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();
            try
            {
                if (SystemInfoHelper.IsDotNetFxInstalled(FrameworkVersion.V20))
                {
                    checkInfo.Message.Add(K3ResManager.LoadKDString("Microsoft .NET Framework v2.0.50727已安装。", "013002050856", SubSystemType.FORM)); 
                    m_repairMode = enu_RepairMode.None;
                }
                else
                {
                    checkInfo.Message.Add(K3ResManager.LoadKDString("没有安装Microsoft .NET Framework v2.0.50727，请手工安装。", "013002050857", SubSystemType.FORM));  
                    m_repairMode = enu_RepairMode.Manual;
                }
                // CheckStatus true means the check itself ran; a missing framework is signalled
                // through the Manual repair mode, not through a false status.
                checkInfo.CheckStatus = true;
            }
            catch (Exception ex)
            {
                // An exception leaves m_repairMode at whatever an earlier Check set.
                checkInfo.Message.Add(K3ResManager.LoadKDString("检测Microsoft .NET Framework v2.0.50727失败。", "013002050858", SubSystemType.FORM)); 
                checkInfo.ErrorMessage = ex.Message;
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
            repairInfo.RepairStatus = false;
            repairInfo.ErrorMessage = K3ResManager.LoadKDString("不支持自动修复，请下载Microsoft .NET Framework v2.0.50727并安装。", "013002050859", SubSystemType.FORM); 
            return repairInfo;

        }

        /// <summary>
        /// 故障处理模式        
        /// </summary>
        public enu_RepairMode RepairMode
        {
            get
            {
                return m_repairMode;
            }
        }

    }
}
