/*
 * Reports whether the target machine runs Windows Server 2003 and, if it does, whether Service
 * Pack 1 or later is installed. ComplusHelper.GetOSVersion supplies a Hashtable whose "Version"
 * and "SP" entries are read as strings. The check only adds messages: bNeedRepair is not changed
 * after its declaration, so a Check that does not throw leaves m_repairMode at No.
 */
using System;
using System.Collections;
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.Complus
{
    public class Win2003SP1Detector : IDetector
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
        /// Check 
        /// </summary>
        /// <returns></returns>
        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();

            bool bNeedRepair = false;
            try
            {
                Hashtable ht = ComplusHelper.GetOSVersion();
                // The as casts give null for a missing or non-string entry. The calls that follow
                // then throw, and the catch turns that into the failure message.
                string ver = ht["Version"] as string;
                string sp = ht["SP"] as string;
                // A version that begins with "5.2" is the one the messages treat as Windows Server
                // 2003.
                if (ver.StartsWith("5.2"))
                {
                    // This is a string comparison, not a numeric one. "Service Pack 2" upper-cased
                    // compares above "SERVICE PACK 1" and passes, while an empty SP string
                    // compares below it and fails.
                    if (sp.ToUpper().CompareTo("SERVICE PACK 1") >= 0)
                    {
                        // The SP text is inserted as read, in its original case, not the
                        // upper-cased form used for the comparison.
                        checkInfo.Message.Add(string.Format(ResManager.LoadKDString("目标机器的操作系统为 Windows Server 2003，且已安装[{0}]补丁。","013001050862",SubSystemType.GJ),sp));
                    }
                    else
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("目标机器的操作系统为 Windows Server 2003，但没有安装SP1及以上补丁。","013001050863",SubSystemType.GJ));
                    }
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("目标机器的操作系统不是 Windows Server 2003。", "013001050864", SubSystemType.GJ));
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
                if (ex.InnerException != null)
                {
                    checkInfo.ErrorMessage = ex.InnerException.Message;
                }
                else
                {
                    checkInfo.ErrorMessage = ex.Message;
                }
                checkInfo.Message.Add(ResManager.LoadKDString("检测操作系统失败。", "013001050865", SubSystemType.GJ));
                checkInfo.CheckStatus = false;
            }
            return checkInfo;
        }

        public RepairInfo Repair()
        {
            RepairInfo repairInfo = new RepairInfo();

            return repairInfo;
        }
    }
}
