using System.Collections.Generic;

namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// 修复结果。Message starts empty and RepairStatus starts false.
    /// </summary>
    public class RepairInfo
    {
        private List<string> m_message = new List<string>();
        private bool m_repairStatus;
        private string m_errorMessage;

        /// <summary>
        /// 修复信息
        /// </summary>
        public List<string> Message
        {
            get { return m_message; }
        }

        /// <summary>
        /// 修复是否成功
        /// </summary>
        public bool RepairStatus
        {
            get { return m_repairStatus; }
            set { m_repairStatus = value; }
        }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMessage
        {
            get { return m_errorMessage; }
            set { m_errorMessage = value; }
        }
    }
}
