// Stand-in for System.DirectoryServices on IIS:// paths: the IIS metabase of a Windows machine,
// kept in the <Iis> section of the machine data file (MachineData) as keys with their properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using WindowsHost;

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        private readonly string m_keyPath;
        private PropertyCollection m_properties;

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

        public string Username { get; set; }
        public string Password { get; set; }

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
            foreach (KeyValuePair<string, PropertyValueCollection> property in m_properties.Items)
            {
                key.Add(new XElement("Property", new XAttribute("Name", property.Key),
                    property.Value.Values.Select(v => new XElement("Value", MachineData.Text(v)))));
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
            XElement key = MachineData.Section(doc, "Iis").Elements("Key")
                .FirstOrDefault(k => MachineData.SameName(((string)k.Attribute("Path") ?? "").Trim('/'), m_keyPath));
            if (key == null)
            {
                throw new COMException("The system cannot find the path specified.", unchecked((int)0x80070003));
            }
            return key;
        }
    }

    public class PropertyCollection
    {
        internal readonly Dictionary<string, PropertyValueCollection> Items =
            new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(XElement key)
        {
            foreach (XElement property in key.Elements("Property"))
            {
                Items[(string)property.Attribute("Name")] =
                    new PropertyValueCollection(property.Elements("Value").Select(v => MachineData.Typed(v.Value)));
            }
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection values;
                if (!Items.TryGetValue(propertyName, out values))
                {
                    values = new PropertyValueCollection(new object[0]);
                    Items[propertyName] = values;
                }
                return values;
            }
        }

        public bool Contains(string propertyName)
        {
            return Items.ContainsKey(propertyName) && Items[propertyName].Values.Count > 0;
        }
    }

    public class PropertyValueCollection
    {
        internal readonly List<object> Values;

        internal PropertyValueCollection(IEnumerable<object> values)
        {
            Values = new List<object>(values);
        }

        /// <summary>
        /// As ADSI gives it: null, the single value, or object[] for several.
        /// </summary>
        public object Value
        {
            get
            {
                if (Values.Count == 0)
                {
                    return null;
                }
                return Values.Count == 1 ? Values[0] : Values.ToArray();
            }
            set
            {
                Values.Clear();
                if (value is object[])
                {
                    Values.AddRange((object[])value);
                }
                else if (value != null)
                {
                    Values.Add(value);
                }
            }
        }

        public object this[int index]
        {
            get { return Values[index]; }
            set { Values[index] = value; }
        }

        public int Add(object value)
        {
            Values.Add(value);
            return Values.Count - 1;
        }
    }
}
