using System.Collections.Generic;

namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// 检测结果。Message starts empty and CheckStatus starts false.
    /// </summary>
    public class CheckInfo
    {
        private List<string> m_message = new List<string>();
        private bool m_checkStatus;
        private string m_errorMessage;

        /// <summary>
        /// 检测信息
        /// </summary>
        public List<string> Message
        {
            get { return m_message; }
        }

        /// <summary>
        /// 检测是否成功执行
        /// </summary>
        public bool CheckStatus
        {
            get { return m_checkStatus; }
            set { m_checkStatus = value; }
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
