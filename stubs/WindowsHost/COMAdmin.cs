// Stand-in for the COM+ admin catalog (COMAdmin interop) of a Windows machine: its applications and
// their values, kept in the <ComPlus> section of the machine data file (MachineData).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;
using WindowsHost;

namespace COMAdmin
{
    public enum COMAdminAuthenticationLevelOptions
    {
        COMAdminAuthenticationLevelConnect = 2,
    }

    public enum COMAdminImpersonationLevelOptions
    {
        COMAdminImpersonationIdentify = 2,
    }

    public enum COMAdminAccessChecksLevelOptions
    {
        COMAdminAccessChecksApplicationLevel = 0,
    }

    public interface ICatalogObject
    {
        object Name { get; }
        object get_Value(string propertyName);
        void set_Value(string propertyName, object value);
    }

    /// <summary>
    /// The catalog: every collection is the machine's applications.
    /// </summary>
    public class COMAdminCatalogClass
    {
        /// <summary>
        /// A remote catalog is the same catalog here.
        /// </summary>
        public object Connect(string machineName)
        {
            return GetCollection("Root");
        }

        public object GetCollection(string collectionName)
        {
            return new COMAdminCatalogCollection();
        }
    }

    /// <summary>
    /// The applications as Populate read them.
    /// </summary>
    public class COMAdminCatalogCollection : IEnumerable
    {
        private List<CatalogObject> m_items = new List<CatalogObject>();

        /// <summary>
        /// Reads the applications and their values from the data file.
        /// </summary>
        public void Populate()
        {
            m_items = new List<CatalogObject>();
            foreach (XElement application in MachineData.Section(MachineData.Load(), "ComPlus").Elements("Application"))
            {
                Dictionary<string, string> values = new Dictionary<string, string>();
                foreach (XAttribute value in application.Attributes())
                {
                    values[value.Name.LocalName] = value.Value;
                }
                m_items.Add(new CatalogObject(values));
            }
        }

        /// <summary>
        /// Writes every application's values back to the data file; returns how many changed.
        /// </summary>
        public int SaveChanges()
        {
            XDocument doc = MachineData.Load();
            int changed = 0;
            foreach (XElement application in MachineData.Section(doc, "ComPlus").Elements("Application"))
            {
                foreach (CatalogObject item in m_items)
                {
                    if (item.m_changed && item.m_values["Name"] == (string)application.Attribute("Name"))
                    {
                        foreach (KeyValuePair<string, string> value in item.m_values)
                        {
                            application.SetAttributeValue(value.Key, value.Value);
                        }
                        item.m_changed = false;
                        changed++;
                    }
                }
            }
            MachineData.Save(doc);
            return changed;
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        /// <summary>
        /// One application's values, by name, as the data file holds them.
        /// </summary>
        private class CatalogObject : ICatalogObject
        {
            internal readonly Dictionary<string, string> m_values;
            internal bool m_changed;

            internal CatalogObject(Dictionary<string, string> values)
            {
                m_values = values;
            }

            public object Name
            {
                get { return m_values["Name"]; }
            }

            public object get_Value(string propertyName)
            {
                string text;
                return m_values.TryGetValue(propertyName, out text) ? MachineData.Typed(text) : null;
            }

            /// <summary>
            /// COM keeps what it is given as a variant: an enum member as its number.
            /// </summary>
            public void set_Value(string propertyName, object value)
            {
                m_values[propertyName] = MachineData.Text(value);
                m_changed = true;
            }
        }
    }
}
