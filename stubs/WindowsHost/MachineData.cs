// Stand-in for a Windows machine: the data file that the WMI, COM+ catalog and IIS metabase
// stand-ins answer from. It is read at each call and every change is written back at once.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace WindowsHost
{
    /// <summary>
    /// The machine data file and the conversions its values go through.
    /// </summary>
    internal static class MachineData
    {
        /// <summary>
        /// The setting WINDOWSHOST_DATA names the file; without it, WindowsHost.xml beside the program.
        /// </summary>
        internal static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("WINDOWSHOST_DATA");
                return string.IsNullOrEmpty(path) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WindowsHost.xml") : path;
            }
        }

        internal static XDocument Load()
        {
            return XDocument.Load(FilePath);
        }

        internal static void Save(XDocument doc)
        {
            doc.Save(FilePath);
        }

        /// <summary>
        /// The section of the machine (Wmi, ComPlus, Iis), created when the file lacks it.
        /// </summary>
        internal static XElement Section(XDocument doc, string name)
        {
            XElement section = doc.Root.Element(name);
            if (section == null)
            {
                section = new XElement(name);
                doc.Root.Add(section);
            }
            return section;
        }

        internal static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The element's attribute of that name in any case; null when it has none.
        /// </summary>
        internal static XAttribute Attribute(XElement element, string name)
        {
            foreach (XAttribute attribute in element.Attributes())
            {
                if (SameName(attribute.Name.LocalName, name))
                {
                    return attribute;
                }
            }
            return null;
        }

        /// <summary>
        /// What the data file holds, as the value COM and ADSI give: a number, a boolean or text.
        /// </summary>
        internal static object Typed(string text)
        {
            int number;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            if (text == "true" || text == "false")
            {
                return text == "true";
            }
            return text;
        }

        internal static string Text(object value)
        {
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }
            if (value is Enum)
            {
                value = Convert.ToInt64(value);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
