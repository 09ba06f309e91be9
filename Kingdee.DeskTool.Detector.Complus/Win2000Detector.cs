/*
 * Reports whether the OS version string from ComplusHelper.GetOSVersion starts with "5.0", which
 * the message names Windows Server 2000, and sets RepairMode to RemoteHelper in that case and to
 * NoRapair otherwise. Repair changes nothing on the machine; it only returns advisory text
 * recommending an upgrade.
 */
using System;
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.Complus
{
    /// <summary>
    /// 操作系统版本检测（中间层服务器需要装Windows Server 2003）
    /// </summary>
    public class Win2000Detector : IDetector
    {
        #region IDetector 成员

        private enu_RepairMode m_repairMode;

        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();//检测结果

            try
            {
                System.Collections.Hashtable htInfo = ComplusHelper.GetOSVersion();
                // A missing or non-string "Version" entry gives null, StartsWith then throws, and
                // the catch turns that into a failed check.
                string strVersion = htInfo["Version"] as string;

                // A prefix match: "5.0.2195" matches, while "5.2.3790" and "6.1.7601" do not.
                if (strVersion.StartsWith("5.0"))
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("目标机器的操作系统为 Windows Server 2000。", "013001051863", SubSystemType.CLOUD));
                    // No local repair exists for this case; Repair only returns advice.
                    m_repairMode = enu_RepairMode.RemoteHelper;
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("目标机器的操作系统不是 Windows Server 2000。", "013001051864", SubSystemType.CLOUD));
                    m_repairMode = enu_RepairMode.NoRapair;
                }

                checkInfo.CheckStatus = true;
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    checkInfo.ErrorMessage = ex.InnerException.Message;
                }
                else
                {
                    checkInfo.ErrorMessage = ex.Message;
                }
                checkInfo.Message.Add(ResManager.LoadKDString("检测操作系统失败。", "013001050865", SubSystemType.CLOUD));
                checkInfo.CheckStatus = false;
            }

            return checkInfo;
        }

        /// <summary>
        /// Adds only the advisory message, so the catch is reached only if loading that text
        /// throws. RepairStatus is left at its default.
        /// </summary>
        public RepairInfo Repair()
        {
            RepairInfo repairInfo = new RepairInfo();

            try
            {
                repairInfo.Message.Add(ResManager.LoadKDString("Windows Server 2003具备优于Windows Server 2000的特性，建议操作系统升级到Windows2003企业版。<br>1、组件多进程池设置为每个COM+包的组件开辟多个进程池，这样就可以将该组件的线程分散到不同的进程池中，有利于系统调度，减少进程的阻塞，提高系统服务性能。而Windows 2000系统则不具备。<br>2、应用程序回收时间限制Windows Server 2003操作系统还可以为每个COM+组件包合理设置Lifetime Limit的值，这对解决数据库的死锁也有一定帮助。", "013001051865", SubSystemType.CLOUD));
            }
            catch (Exception ex)
            {
                repairInfo.Message.Add(ResManager.LoadKDString("修复操作系统版本失败。", "013001051866", SubSystemType.CLOUD));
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
