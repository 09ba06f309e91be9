using System.Xml;

namespace K3ServiceReload.PublicClass
{
    public class XmlFiles : XmlDocument
    {
        private string _xmlFileName;
        public string XmlFileName
        {
            set { _xmlFileName = value; }
            get { return _xmlFileName; }
        }

        public XmlFiles(string xmlFile)
        {
            XmlFileName = xmlFile;
            Load(xmlFile);
        }

        public XmlNode FindNode(string xPath)
        {
            XmlNode xNode = SelectSingleNode(xPath);
            return xNode;
        }
        public string GetNodeValue(string xPath)
        {
            XmlNode xNode = SelectSingleNode(xPath);
            return xNode.InnerText;
        }
        public XmlNodeList GetNodeList(string xPath)
        {
            XmlNodeList xNodeList = SelectSingleNode(xPath).ChildNodes;

            return xNodeList;
        }
    }
}
