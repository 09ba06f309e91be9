/*
 * Checks the network DTC security options on machines whose version starts with "5.2" and whose
 * service pack is "Service Pack 2", which the message calls Windows Server 2003 SP2. Any other
 * machine gets a message saying so and needs no repair. Check reads six access flags through
 * ComplusHelper.AllowDtcAccess, folds them into four user-facing options and sets Local repair if
 * any option is off. Repair enables all six flags and then restarts MSDTC through ServiceHelper;
 * it does not read Check's results, so it writes the same settings whatever Check found.
 */
using System;
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.Complus
{
    /// <summary>
    /// Windows2003SP2的MSDTC安全配置检测
    /// </summary>
    public class WinSecurityDetector : IDetector
    {
        #region IDetector 成员

        private enu_RepairMode m_repairMode;

        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();//检测结果
            // Turns true as soon as any of the four options below is off, and is never reset
            // within a call.
            bool bNeedRepair = false;
            try
            {
                System.Collections.Hashtable htInfo = ComplusHelper.GetOSVersion();
                string strVersion = htInfo["Version"] as string;
                string strServPack = htInfo["SP"] as string;

                // The service pack is compared ignoring case, and a null service pack compares
                // unequal, so it counts as not SP2. Example: "5.2.3790" with "Service Pack 1"
                // returns early.
                if (!strVersion.StartsWith("5.2") ||
                    string.Compare("SERVICE PACK 2", strServPack, true) != 0)
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("目标机器的操作系统不是 Windows Server 2003 SP2。", "013001051512",SubSystemType.CLOUD));
                    m_repairMode = enu_RepairMode.NoRapair;
                    checkInfo.CheckStatus = true;
                    // Returns early with CheckStatus true: the check succeeded, and the machine is
                    // simply out of scope.
                    return checkInfo;
                }

                // All six flags are read before any is judged, because several options share the
                // outbound flag.
                bool bOutbound = ComplusHelper.AllowDtcAccess(NetworkDtc.AccessOutbound);
                bool bRemoteClients = ComplusHelper.AllowDtcAccess(NetworkDtc.AccessClients);
                bool bRemoteAdministration = ComplusHelper.AllowDtcAccess(NetworkDtc.AccessAdmin);
                bool bInbound = ComplusHelper.AllowDtcAccess(NetworkDtc.AccessInbound);
                bool bTransaction = ComplusHelper.AllowDtcAccess(NetworkDtc.AccessTransactions);
                bool bXa = ComplusHelper.AllowDtcAccess(NetworkDtc.XaTransactions);

                // Each reported option needs several flags: remote clients needs outbound and
                // clients; inbound needs outbound, admin and inbound; outbound needs outbound,
                // admin and transactions. A single false outbound flag therefore marks all three
                // options off at once.
                if(bOutbound && bRemoteClients)
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("[允许远程客户端]已启用。", "013001050924",SubSystemType.CLOUD));
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("[允许远程客户端]未启用。", "013001050925",SubSystemType.CLOUD));
                    bNeedRepair = true;
                }

                if(bOutbound && bRemoteAdministration && bInbound)
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("[允许入站]已启用。", "013001050926",SubSystemType.CLOUD));
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("[允许入站]未启用。", "013001050927",SubSystemType.CLOUD));
                    bNeedRepair = true;
                }

                if(bOutbound && bRemoteAdministration && bTransaction)
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("[允许出站]已启用。", "013001050928",SubSystemType.CLOUD));
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("[允许出站]未启用。", "013001050929",SubSystemType.CLOUD));
                    bNeedRepair = true;
                }

                if (bXa)
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("[启用XA事务]已启用。", "013001050930",SubSystemType.CLOUD));
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("[启用XA事务]未启用。", "013001050931",SubSystemType.CLOUD));
                    bNeedRepair = true;
                }

                // Any failed option gives Local, since Repair writes the flags on this machine.
                if (bNeedRepair)
                {
                    m_repairMode = enu_RepairMode.Local;
                }
                else
                {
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
                checkInfo.Message.Add(ResManager.LoadKDString("检测MSDTC安全配置失败。", "013001050932",SubSystemType.CLOUD));
                checkInfo.CheckStatus = false;
            }

            return checkInfo;
        }

        public RepairInfo Repair()
        {
            RepairInfo repairInfo = new RepairInfo();

            try
            {
                // All six flags are enabled, including ones already on, so the result does not
                // depend on what Check saw.
                ComplusHelper.EnableDtcAccess(NetworkDtc.AccessOutbound, true);
                ComplusHelper.EnableDtcAccess(NetworkDtc.AccessClients, true);
                ComplusHelper.EnableDtcAccess(NetworkDtc.AccessAdmin, true);
                ComplusHelper.EnableDtcAccess(NetworkDtc.AccessInbound, true);
                ComplusHelper.EnableDtcAccess(NetworkDtc.AccessTransactions, true);
                ComplusHelper.EnableDtcAccess(NetworkDtc.XaTransactions, true);
                // The flags are written before the restart, so MSDTC starts again with them in
                // place. If the service is missing, the restart is skipped but success is still
                // reported.
                System.Management.ManagementObject service = ServiceHelper.GetServiceInstance("MSDTC");
                if (service != null)
                {
                    // Stops the service only when it is not already stopped, then starts it in
                    // either case.
                    if (service["State"].ToString().ToLower() != "stopped")
                    {
                        service.InvokeMethod("StopService", null);
                    }
                    ServiceHelper.StartService(service);
                }
                repairInfo.Message.Add(ResManager.LoadKDString("MSDTC安全配置修复成功。", "013001050933",SubSystemType.CLOUD));
            }
            catch (Exception ex)
            {
                repairInfo.Message.Add(ResManager.LoadKDString("MSDTC安全配置修复失败。", "013001050934",SubSystemType.CLOUD));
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
