// Stand-in for System.DirectoryServices on IIS:// paths: the IIS metabase of a Windows machine,
// kept in the <Iis> section of the machine data file (MachineData) as keys with their properties.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using WindowsHost;

namespace System.DirectoryServices
{
    /// <summary>
    /// One key of the metabase; its properties are read once and written back on commit.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        private readonly string m_keyPath;
        private PropertyCollection m_properties;
        private string m_username;
        private string m_password;

        /// <summary>
        /// IIS://machine/W3SVC/...: every machine name reaches the same metabase.
        /// </summary>
        public DirectoryEntry(string path)
        {
            if (!path.StartsWith("IIS://", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Only IIS:// paths: " + path);
            }
            string rest = path.Substring(6);
            int slash = rest.IndexOf('/');
            m_keyPath = slash < 0 ? "" : rest.Substring(slash + 1).Trim('/');
        }

        /// <summary>
        /// The credentials of a remote metabase, which is the same one here.
        /// </summary>
        public string Username
        {
            get { return m_username; }
            set { m_username = value; }
        }

        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }

        /// <summary>
        /// The key's own name; reading it binds, so a key the metabase lacks throws.
        /// </summary>
        public string Name
        {
            get
            {
                Key(MachineData.Load());
                return m_keyPath.Substring(m_keyPath.LastIndexOf('/') + 1);
            }
        }

        /// <summary>
        /// Nothing is held between calls: the data file is read at each one.
        /// </summary>
        public void Dispose() { }

        public PropertyCollection Properties
        {
            get
            {
                if (m_properties == null)
                {
                    m_properties = new PropertyCollection(Key(MachineData.Load()));
                }
                return m_properties;
            }
        }

        public void CommitChanges()
        {
            if (m_properties == null)
            {
                return;
            }
            XDocument doc = MachineData.Load();
            XElement key = Key(doc);
            key.RemoveNodes();
            foreach (KeyValuePair<string, PropertyValueCollection> property in m_properties.m_items)
            {
                XElement element = new XElement("Property", new XAttribute("Name", property.Key));
                foreach (object value in property.Value.m_values)
                {
                    element.Add(new XElement("Value", MachineData.Text(value)));
                }
                key.Add(element);
            }
            MachineData.Save(doc);
        }

        /// <summary>
        /// Only SetInfo, which writes the cached properties as CommitChanges does.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            if (methodName != "SetInfo")
            {
                throw new NotSupportedException(methodName);
            }
            CommitChanges();
            return null;
        }

        private XElement Key(XDocument doc)
        {
            foreach (XElement key in MachineData.Section(doc, "Iis").Elements("Key"))
            {
                if (MachineData.SameName(((string)key.Attribute("Path") ?? "").Trim('/'), m_keyPath))
                {
                    return key;
                }
            }
            throw new COMException("The system cannot find the path specified.", unchecked((int)0x80070003));
        }
    }

    /// <summary>
    /// A key's properties by name, in any case.
    /// </summary>
    public class PropertyCollection
    {
        internal readonly Dictionary<string, PropertyValueCollection> m_items =
            new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(XElement key)
        {
            foreach (XElement property in key.Elements("Property"))
            {
                PropertyValueCollection values = new PropertyValueCollection();
                foreach (XElement value in property.Elements("Value"))
                {
                    values.Add(MachineData.Typed(value.Value));
                }
                m_items[(string)property.Attribute("Name")] = values;
            }
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection values;
                if (!m_items.TryGetValue(propertyName, out values))
                {
                    values = new PropertyValueCollection();
                    m_items[propertyName] = values;
                }
                return values;
            }
        }

        public bool Contains(string propertyName)
        {
            return m_items.ContainsKey(propertyName) && m_items[propertyName].m_values.Count > 0;
        }
    }

    /// <summary>
    /// The values of one property.
    /// </summary>
    public class PropertyValueCollection
    {
        internal readonly List<object> m_values = new List<object>();

        /// <summary>
        /// As ADSI gives it: null, the single value, or object[] for several.
        /// </summary>
        public object Value
        {
            get
            {
                if (m_values.Count == 0)
                {
                    return null;
                }
                return m_values.Count == 1 ? m_values[0] : m_values.ToArray();
            }
        }

        public object this[int index]
        {
            get { return m_values[index]; }
            set { m_values[index] = value; }
        }

        public int Add(object value)
        {
            m_values.Add(value);
            return m_values.Count - 1;
        }
    }
}
