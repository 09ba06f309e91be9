/*
 * An XmlDocument that loads the named file when it is constructed, with XmlResolver set to null so
 * external resources the file names are not fetched, and that offers XPath lookups over it.
 */
using System.Xml;

namespace SetDirtoryRight
{
   public class XmlFiles : XmlDocument
    {
        private string _xmlFileName;
        public string XmlFileName//仅实际应用时容易理解
        { 
            get
            {
                return _xmlFileName;
            }
            set
            {
                _xmlFileName = value;
            }
        }


        public XmlFiles(string xmlFile)
        {
            XmlFileName = xmlFile;

            this.XmlResolver = null;
            this.Load(xmlFile);

        }


        //--------------------------
        // 基本操作函数

        public XmlNode FindNode(string xPath)
        {
            return SelectSingleNode(xPath);
        }
        public string GetNodeValue(string xPath)
        {
            // SelectSingleNode gives null when nothing matches, so this method and GetNodeList
            // then throw NullReferenceException.
            return SelectSingleNode(xPath).InnerText;
        }
        public XmlNodeList GetNodeList(string xPath)
        {
            return SelectSingleNode(xPath).ChildNodes;
        }
    }
}
