using System.Xml;

namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// XML文件操作
    /// </summary>
    public class XmlFiles : XmlDocument
    {
        private string _xmlFileName;

        /// <summary>
        /// XML文件
        /// </summary>
        public string XmlFileName
        {
            get { return _xmlFileName; }
            set { _xmlFileName = value; }
        }
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="xmlFile"></param>
        public XmlFiles(string xmlFile)
        {
            // With no resolver, external entities and DTDs are not fetched while loading. It must
            // be set before Load.
            XmlResolver = null;
            XmlFileName = xmlFile;
            Load(xmlFile);
        }

        /// <summary>
        /// This overload leaves XmlFileName null.
        /// </summary>
        public XmlFiles(System.IO.FileStream fs)
        {
            XmlResolver = null;
            Load(fs);
        }

        /// <summary>
        /// 查找节点
        /// </summary>
        /// <param name="xPath">XPath</param>
        /// <returns></returns>
        public XmlNode FindNode(string xPath)
        {
            return SelectSingleNode(xPath);
        }

        /// <summary>
        /// 获取节点值
        /// </summary>
        /// <param name="xPath">XPath</param>
        /// <returns></returns>
        public string GetNodeValue(string xPath)
        {
            return SelectSingleNode(xPath).InnerText;
        }

        /// <summary>
        /// 获取节点列表
        /// </summary>
        /// <param name="xPath">XPath</param>
        /// <returns></returns>
        public XmlNodeList GetNodeList(string xPath)
        {
            return SelectSingleNode(xPath).ChildNodes;
        }



    }
}
