// Stand-in for the COM+ admin catalog (COMAdmin interop) of a Windows machine: its applications and
// their values, kept in the <ComPlus> section of the machine data file (MachineData).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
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

    public class COMAdminCatalogCollection : IEnumerable
    {
        private List<CatalogObject> m_items = new List<CatalogObject>();

        public void Populate()
        {
            m_items = MachineData.Section(MachineData.Load(), "ComPlus").Elements("Application")
                .Select(a => new CatalogObject(a.Attributes().ToDictionary(x => x.Name.LocalName, x => x.Value)))
                .ToList();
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
                CatalogObject item = m_items.FirstOrDefault(i => i.Values["Name"] == (string)application.Attribute("Name"));
                if (item != null && item.Changed)
                {
                    foreach (KeyValuePair<string, string> value in item.Values)
                    {
                        application.SetAttributeValue(value.Key, value.Value);
                    }
                    item.Changed = false;
                    changed++;
                }
            }
            MachineData.Save(doc);
            return changed;
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        private class CatalogObject : ICatalogObject
        {
            internal readonly Dictionary<string, string> Values;
            internal bool Changed;

            internal CatalogObject(Dictionary<string, string> values)
            {
                Values = values;
            }

            public object Name
            {
                get { return Values["Name"]; }
            }

            public object get_Value(string propertyName)
            {
                string text;
                return Values.TryGetValue(propertyName, out text) ? MachineData.Typed(text) : null;
            }

            /// <summary>
            /// COM keeps what it is given as a variant: an enum member as its number.
            /// </summary>
            public void set_Value(string propertyName, object value)
            {
                Values[propertyName] = MachineData.Text(value);
                Changed = true;
            }
        }
    }
}
