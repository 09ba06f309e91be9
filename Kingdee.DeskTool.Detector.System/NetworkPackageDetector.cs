using System;
using System.Text;
using System.Net.NetworkInformation;
using Kingdee.DeskTool.Detector.Common;
using K3ResManager = Kingdee.K3.ResManager;
using SubSystemType = Kingdee.K3.SubSystemType;
namespace Kingdee.DeskTool.Detector.System
{
    /// <summary>
    /// 检测网络丢包检测器
    /// </summary>
    public class NetworkPackageDetector : IDetector
    {
        /// <summary>
        /// 故障处理模式
        /// </summary>
        private enu_RepairMode m_repairMode;

        /// <summary>
        /// 检测目标计算机的网络丢包情况
        /// </summary>
        /// <returns></returns>
        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();
            try
            {
                //检测网络丢包
                PingReply reply1 = GetNetworkPackageStatus(ConfigInfo.MachineName);
                //为了检测是否持续发生网络丢包，进行连续3次的检测
                PingReply reply2 = GetNetworkPackageStatus(ConfigInfo.MachineName);
                PingReply reply3 = GetNetworkPackageStatus(ConfigInfo.MachineName);
                // All three pings succeeding means no loss was seen.
                if (reply1.Status == IPStatus.Success && reply2.Status == IPStatus.Success && reply3.Status == IPStatus.Success)
                {
                    checkInfo.Message.Add(K3ResManager.LoadKDString("网络正常，未发生网络丢包现象。", "013002051513", SubSystemType.FORM)); 
                    m_repairMode = enu_RepairMode.None;
                }
                else if (reply1.Status == IPStatus.Success || reply2.Status == IPStatus.Success || reply3.Status == IPStatus.Success)
                {
                    checkInfo.Message.Add(K3ResManager.LoadKDString("网络异常，已发生网络丢包现象，请检查。", "013002051514", SubSystemType.FORM));  
                    m_repairMode = enu_RepairMode.Manual;
                }
                //检测异常，可能是部分检测结果无返回结果，原因可能是：原因1、目标机器没有可用网络。原因2、目标机器设置丢弃PING命令。
                else
                {
                    checkInfo.Message.Add(K3ResManager.LoadKDString("检测网络丢包失败，请确认目标机器是否正常或者设置是否正确。", "013002051515", SubSystemType.FORM));  
                    m_repairMode = enu_RepairMode.Manual;
                }
                // CheckStatus true means the check ran to the end, not that the network is
                // healthy; RepairMode carries the verdict.
                checkInfo.CheckStatus = true;
            }
            catch (Exception ex)
            {
                // Send throws instead of returning a reply in some cases, such as a host name that
                // cannot be resolved. Those cases land here as a failed check.
                checkInfo.Message.Add(K3ResManager.LoadKDString("检测网络丢包失败。", "013002051516", SubSystemType.FORM));   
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
            repairInfo.ErrorMessage = K3ResManager.LoadKDString("不支持自动修复，请检查网络连接。", "013002051517", SubSystemType.FORM); 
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

        /// <summary>
        /// 从远程主机获取网络包状态
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public static PingReply GetNetworkPackageStatus(string hostName)
        {
            PingReply reply = null;
            Ping pingSender = new Ping();
            // A reply slower than 120 ms comes back as TimedOut, so a slow but lossless link is
            // counted as losing packets.
            int timeout = 120;        // Set a time out of 120 ms:
            string buffer = "Welcome you to China.Welcome you to China.";
            byte[] data = Encoding.ASCII.GetBytes(buffer);     // Create an array to contain the data:
            // With DontFragment set, a payload that exceeds the path MTU fails instead of being
            // split. The ASCII payload here is small.
            PingOptions options = new PingOptions(64, true); // Use a Ttl value of 64, and create options that don't allow the packet to be fragmented:

            // The method returns the reply as received. Callers interpret only its Status.
            // The Ping is disposed once its reply is in, or when Send throws.
            using (pingSender)
            {
                reply = pingSender.Send(hostName, timeout, data, options);
            }
            return reply;
        }

    }
}
