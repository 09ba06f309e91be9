/*
 * An XmlDocument that loads its file on construction and keeps the path. Lookups take the first
 * XPath match; GetNodeValue and GetNodeList throw a NullReferenceException when nothing matches.
 */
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
            return SelectSingleNode(xPath);
        }
        public string GetNodeValue(string xPath)
        {
            return SelectSingleNode(xPath).InnerText;
        }
        public XmlNodeList GetNodeList(string xPath)
        {
            return SelectSingleNode(xPath).ChildNodes;
        }
    }
}
