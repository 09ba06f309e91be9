/*
 * Checks the share configuration through ComplusHelper.IsShareIPC. When the configuration is not
 * as expected, it adds guidance for setting it up by hand. Unlike the DCOM detectors, it runs for
 * local and remote targets alike. The result sets m_repairMode to No or Guid, which the host reads
 * through RepairMode after Check.
 */
using System;
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.Complus
{
    /// <summary>
    /// 共享检测类
    /// </summary>
    public class ShareDetector : IDetector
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
                    // A failed check adds two messages in this order: the status line, then the
                    // instructions for domain and non-domain setups.
                    checkInfo.Message.Add(ResManager.LoadKDString("共享设置不正常。", "013001051546", SubSystemType.GJ));
                    checkInfo.Message.Add(ResManager.LoadKDString("非域方式下，保证中间层服务器上的Everyone用户对目录有写的权限，同时必须开启Guest；在域方式下，保证登录的域用户对目录有写的权限。", "013001051547", SubSystemType.GJ));
                    m_repairMode = enu_RepairMode.Guid;
                }
                checkInfo.CheckStatus = true;
            }
            catch (Exception ex)
            {
                // Prefers the inner exception's message. m_repairMode keeps the value from any
                // earlier Check.
                if (ex.InnerException != null)
                {
                    checkInfo.ErrorMessage = ex.InnerException.Message;
                }
                else
                {
                    checkInfo.ErrorMessage = ex.Message;
                }
                checkInfo.Message.Add(ResManager.LoadKDString("检测共享设置失败。", "013001051548", SubSystemType.GJ));
                checkInfo.CheckStatus = false;
            }
            return checkInfo;
        }

        public RepairInfo Repair()
        {
            return null;
        }
    }
}
