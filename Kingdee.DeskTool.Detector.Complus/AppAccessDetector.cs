/*
 * Checks whether the local machine's COM+ packages, as returned by
 * ComplusHelper.GetAppAccessCheck, enforce access checks for the application, and reports the
 * result as messages in a CheckInfo. A remote target gets only a not-supported message. Packages
 * whose entry is false are gathered and named in one bracketed list, and that outcome decides the
 * repair mode that RepairMode returns. Repair runs ComplusHelper.RepairAppAccessCheck on its own
 * and does not read Check's list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Kingdee.DeskTool.Detector.Common;
using Kingdee.K3;

namespace Kingdee.DeskTool.Detector.Complus
{
    /// <summary>
    /// COM+包[对此应用程序强制进行访问权限检查]属性检测
    /// </summary>
    public class AppAccessDetector : IDetector
    {
        #region IDetector 成员

        /// <summary>
        /// Written by Check only on a run without an exception. Before the first Check it holds the
        /// enum's default value.
        /// </summary>
        private enu_RepairMode m_repairMode;

        /// <summary>
        /// Messages, ErrorMessage and CheckStatus carry the whole outcome; exceptions are caught
        /// here and never reach the caller.
        /// </summary>
        public CheckInfo Check()
        {
            CheckInfo checkInfo = new CheckInfo();//检测结果
            bool isNeedRepair = false;
            try
            {
                if (ConfigInfo.IsLocalHost)
                {
                    // Keyed by package name. A value that is not a bool is ignored, so such a
                    // package is treated neither as right nor as wrong.
                    System.Collections.Hashtable htInfo = ComplusHelper.GetAppAccessCheck();
                    // With no packages there is nothing to repair, and only an informational
                    // message is added.
                    if (htInfo.Count == 0)
                    {
                        checkInfo.Message.Add(ResManager.LoadKDString("不存在需要检测的COM+包。", "013001050861",SubSystemType.CLOUD));
                        isNeedRepair = false;
                    }
                    else
                    {
                        bool bStatus = true;
                        List<string> lstWrong = new List<string>();
                        // Example: {X: false, Y: true} leaves lstWrong as [X]. Because a Hashtable
                        // has no fixed key order, a longer list may be printed in any order.
                        foreach (string strKey in htInfo.Keys)
                        {
                            if (htInfo[strKey] is bool)
                            {
                                bStatus = (bool)(htInfo[strKey]);
                                if (!bStatus)
                                {
                                    lstWrong.Add(strKey);
                                }
                            }
                        }

                        if (lstWrong.Count == 0)
                        {
                            checkInfo.Message.Add(ResManager.LoadKDString("所有需要检测的COM+包中[对此应用程序强制进行访问权限检查]属性设置正确。", "013001050871",SubSystemType.CLOUD));
                            isNeedRepair = false;
                        }
                        else
                        {
                            StringBuilder sbTemp = new StringBuilder(ResManager.LoadKDString("需要检测的COM+包中[对此应用程序强制进行访问权限检查]属性设置不完全正确，以下COM+包需要修复：", "013001050872",SubSystemType.CLOUD));
                            // Produces "prefix[X]" for one name and "prefix[X, Y]" for two, with
                            // the separator written before every name after the first.
                            bool isFirstClass = true;
                            sbTemp.Append("[");
                            foreach (string strWrong in lstWrong)
                            {
                                if (!isFirstClass)
                                {
                                    sbTemp.Append(", ");
                                }
                                else
                                {
                                    isFirstClass = false;
                                }
                                sbTemp.Append(strWrong);
                            }
                            sbTemp.Append("]");
                            checkInfo.Message.Add(sbTemp.ToString());
                            isNeedRepair = true;
                        }
                    }
                }
                else
                {
                    checkInfo.Message.Add(ResManager.LoadKDString("该项只支持本机检测。", "013001050879",SubSystemType.CLOUD));
                    isNeedRepair = false;
                }

                // isNeedRepair is true only when some package was wrong. In that case the host
                // test picks the mode; a clean or empty result gives NoRapair.
                if (isNeedRepair)
                {
                    if (ConfigInfo.IsLocalHost)
                    {
                        m_repairMode = enu_RepairMode.Local;
                    }
                    else
                    {
                        m_repairMode = enu_RepairMode.RemoteHelper;
                    }
                }
                else
                {
                    m_repairMode = enu_RepairMode.NoRapair;
                }
                checkInfo.CheckStatus = true;
            }
            catch (Exception ex)
            {
                // Uses the inner exception's message when present, otherwise the exception's own
                // message.
                if (ex.InnerException != null)
                {
                    checkInfo.ErrorMessage = ex.InnerException.Message;
                }
                else
                {
                    checkInfo.ErrorMessage = ex.Message;
                }
                checkInfo.Message.Add(ResManager.LoadKDString("检测COM+包失败。", "013001050868",SubSystemType.CLOUD));
                checkInfo.CheckStatus = false;
            }

            return checkInfo;
        }

        /// <summary>
        /// Calls the helper's repair routine whatever Check reported. A failure stores ex.Message,
        /// without the inner exception, and sets RepairStatus false; success leaves RepairStatus at
        /// RepairInfo's default.
        /// </summary>
        public RepairInfo Repair()
        {
            RepairInfo repairInfo = new RepairInfo();

            try
            {
                ComplusHelper.RepairAppAccessCheck();
                repairInfo.Message.Add(ResManager.LoadKDString("COM+包中[对此应用程序强制进行访问权限检查]属性已成功修复。", "013001050873",SubSystemType.CLOUD));
            }
            catch (Exception ex)
            {
                repairInfo.Message.Add(ResManager.LoadKDString("修复COM+包失败。", "013001050870",SubSystemType.CLOUD));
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
