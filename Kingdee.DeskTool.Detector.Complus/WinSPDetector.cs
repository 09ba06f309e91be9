/*
 * Reads the OS version and service pack from ComplusHelper and the OS name from GetOSName. It
 * reports the name together with either the installed service pack or a suggestion to install one,
 * and sets RepairMode by comparing the major and minor version with 5.2. Repair does nothing and
 * returns an empty RepairInfo.
 */
using System;
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.Complus
{
    /// <summary>
    /// 操作系统版本检测（中间层服务器需要装Windows Server 2003）
    /// </summary>
    public class WinSPDetector : IDetector
    {
        #region IDetector 成员

        private enu_RepairMode m_repairMode;

        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();//检测结果

            try
            {
                System.Collections.Hashtable htInfo = ComplusHelper.GetOSVersion();
                string strVersion = htInfo["Version"] as string;
                string strServPack = htInfo["SP"] as string;
                // A version with no "." gives a one-element array, so reading strNumber[1] throws
                // and the check ends in the catch.
                string[] strNumber = strVersion.Split('.');
                string osName = ComplusHelper.GetOSName();
                // A null or empty service pack string produces the install-suggestion message
                // instead.
                if (!string.IsNullOrEmpty(strServPack))
                {
                    checkInfo.Message.Add(String.Format(ResManager.LoadKDString("目标机器的操作系统为 {0}，且已安装[{1}]补丁。", "013001051021", SubSystemType.CLOUD), osName, strServPack));
                }
                else
                {
                    checkInfo.Message.Add(String.Format(ResManager.LoadKDString("目标机器的操作系统为 {0}，鉴于目前中间层服务器的操作系统没有安装最新的SP补丁，为了获得更好的安全性和稳定性，建议您安装Windows最新的SP补丁。", "013001051022", SubSystemType.CLOUD), osName));
                }
                int majorVersion = 0;
                int minorVersion = 0;
                // A part that does not parse leaves its value at 0, which leads to RemoteHelper.
                int.TryParse(strNumber[0], out majorVersion);
                int.TryParse(strNumber[1], out minorVersion);

                // Versions at or above 5.2 need nothing: "5.2.3790" and "6.1.7601" give NoRapair,
                // while "5.1.2600" gives RemoteHelper.
                if (majorVersion > 5 || (majorVersion == 5 && minorVersion >= 2))
                {
                    m_repairMode = enu_RepairMode.NoRapair;
                }
                else
                {
                    m_repairMode = enu_RepairMode.RemoteHelper;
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
        /// Returns a fresh RepairInfo with no messages, so its fields keep RepairInfo's own
        /// defaults.
        /// </summary>
        public RepairInfo Repair()
        {
            RepairInfo repairInfo = new RepairInfo();
            return repairInfo;
        }

        public enu_RepairMode RepairMode
        {
            get { return m_repairMode; }
        }

        #endregion
    }
}
