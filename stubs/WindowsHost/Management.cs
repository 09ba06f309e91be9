// Stand-in for System.Management (WMI) on a Windows machine: the types and members the parts call,
// answered from the machine data file (MachineData). Queries read the <Wmi> section; methods of
// StdRegProv hand on to Microsoft.Win32.Registry; Win32_Service, Win32_LogicalFileSecuritySetting
// and Win32_Process methods change the data file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;
using WindowsHost;

namespace System.Management
{
    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) : this(path, new ConnectionOptions()) { }

        /// <summary>
        /// Every machine and namespace reaches the same data file.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            Options = options;
        }

        public ConnectionOptions Options { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath() { }

        public ManagementPath(string path)
        {
            RelativePath = path;
        }

        public string Server { get; set; }
        public string NamespacePath { get; set; }
        public string RelativePath { get; set; }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryOrClassName) : base(queryOrClassName) { }
    }

    public class PropertyData
    {
        private readonly PropertyDataCollection m_owner;
        private object m_value;

        internal PropertyData(PropertyDataCollection owner, string name, object value)
        {
            m_owner = owner;
            Name = name;
            m_value = value;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Setting a property the object did not hold yet adds it (method parameters, new instances).
        /// </summary>
        public object Value
        {
            get { return m_value; }
            set
            {
                m_value = value;
                m_owner.Attach(this);
            }
        }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> m_items = new List<PropertyData>();

        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData data = m_items.FirstOrDefault(p => MachineData.SameName(p.Name, propertyName));
                return data ?? new PropertyData(this, propertyName, null);
            }
        }

        internal void Attach(PropertyData data)
        {
            if (!m_items.Contains(data))
            {
                m_items.RemoveAll(p => MachineData.SameName(p.Name, data.Name));
                m_items.Add(data);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }

    public class ManagementBaseObject : ICloneable
    {
        internal ManagementBaseObject(string className)
        {
            ClassName = className;
            Properties = new PropertyDataCollection();
        }

        internal string ClassName { get; set; }

        public PropertyDataCollection Properties { get; private set; }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
            set { Properties[propertyName].Value = value; }
        }

        /// <summary>
        /// A copy that shares nothing with this object: embedded objects are copied too.
        /// </summary>
        public virtual object Clone()
        {
            ManagementBaseObject copy = new ManagementBaseObject(ClassName);
            foreach (PropertyData data in Properties)
            {
                copy[data.Name] = CloneValue(data.Value);
            }
            return copy;
        }

        private static object CloneValue(object value)
        {
            ManagementBaseObject embedded = value as ManagementBaseObject;
            if (embedded != null)
            {
                return embedded.Clone();
            }
            ManagementBaseObject[] embeddedArray = value as ManagementBaseObject[];
            if (embeddedArray != null)
            {
                return embeddedArray.Select(o => (ManagementBaseObject)o.Clone()).ToArray();
            }
            Array array = value as Array;
            return array != null ? array.Clone() : value;
        }
    }

    public class ManagementObject : ManagementBaseObject, IDisposable
    {
        private static readonly Regex s_relativePath = new Regex(@"^(?<cls>\w+)(\.(?<key>\w+)='(?<val>(?:[^'\\]|\\.)*)')?$");

        internal ManagementObject(string className, string keyName, string keyValue) : base(className)
        {
            KeyName = keyName;
            KeyValue = keyValue;
            Scope = new ManagementScope(@"\\.\root\cimv2");
        }

        public ManagementObject(ManagementPath path) : this(null, null, null)
        {
            Match match = s_relativePath.Match(path.RelativePath);
            ClassName = match.Groups["cls"].Value;
            if (match.Groups["key"].Success)
            {
                KeyName = match.Groups["key"].Value;
                KeyValue = WmiHost.Unescape(match.Groups["val"].Value);
            }
        }

        /// <summary>
        /// The instance this object stands for in the data file, found again at each method call.
        /// </summary>
        internal string KeyName { get; set; }
        internal string KeyValue { get; set; }

        public ManagementScope Scope { get; set; }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject("__PARAMETERS");
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return WmiHost.Invoke(this, methodName, inParameters ?? new ManagementBaseObject("__PARAMETERS"));
        }

        /// <summary>
        /// The arguments go in by position; out parameters are written back into their slots.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            string[] names = WmiHost.Parameters(methodName);
            ManagementBaseObject inParameters = new ManagementBaseObject("__PARAMETERS");
            for (int i = 0; args != null && i < args.Length && i < names.Length; i++)
            {
                if (args[i] != null)
                {
                    inParameters[names[i]] = args[i];
                }
            }
            ManagementBaseObject outParameters = WmiHost.Invoke(this, methodName, inParameters);
            for (int i = 0; args != null && i < args.Length && i < names.Length; i++)
            {
                PropertyData data = outParameters.Properties[names[i]];
                if (data.Value != null)
                {
                    args[i] = data.Value;
                }
            }
            return outParameters["ReturnValue"];
        }

        public void Dispose() { }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(ClassOf(path), null, null) { }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(ClassOf(path.RelativePath), null, null)
        {
            Scope = scope;
        }

        private static string ClassOf(string path)
        {
            return path.Substring(path.LastIndexOf(':') + 1);
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(WmiHost.Query(ClassName));
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(ClassName, null, null);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            m_items = items;
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery m_query;

        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(@"\\.\root\cimv2"), new ObjectQuery(queryString)) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            m_query = query;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(WmiHost.Query(m_query.QueryString));
        }

        public void Dispose() { }
    }
}

namespace WindowsHost
{
    using System.Management;

    /// <summary>
    /// The WMI classes of the machine data file: queries over its instances and the methods the parts call.
    /// </summary>
    internal static class WmiHost
    {
        private static readonly Regex s_query = new Regex(
            @"^\s*(?:select\s+(?<props>.+?)\s+from\s+)?(?<cls>\w+)(?:\s+where\s+(?<key>\w+)\s*=\s*'(?<val>(?:[^'\\]|\\.)*)')?\s*$",
            RegexOptions.IgnoreCase);

        private static readonly string[] s_keys = { "Name", "Path", "Handle" };

        /// <summary>
        /// Properties that WMI gives as other types than text.
        /// </summary>
        private static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "IPEnabled", typeof(bool) }, { "AddressWidth", typeof(ushort) }, { "Size", typeof(ulong) },
            { "FreeSpace", typeof(ulong) }, { "AccessMask", typeof(uint) }, { "AceFlags", typeof(uint) },
            { "AceType", typeof(uint) }, { "SidLength", typeof(uint) }, { "ProcessId", typeof(uint) },
        };

        private static readonly Dictionary<string, string[]> s_parameters = new Dictionary<string, string[]>
        {
            { "GetStringValue", new[] { "hDefKey", "sSubKeyName", "sValueName", "sValue" } },
            { "GetExpandedStringValue", new[] { "hDefKey", "sSubKeyName", "sValueName", "sValue" } },
            { "GetMultiStringValue", new[] { "hDefKey", "sSubKeyName", "sValueName", "sValue" } },
            { "GetDWORDValue", new[] { "hDefKey", "sSubKeyName", "sValueName", "uValue" } },
            { "GetBinaryValue", new[] { "hDefKey", "sSubKeyName", "sValueName", "uValue" } },
            { "SetStringValue", new[] { "hDefKey", "sSubKeyName", "sValueName", "sValue" } },
            { "SetExpandedStringValue", new[] { "hDefKey", "sSubKeyName", "sValueName", "sValue" } },
            { "SetMultiStringValue", new[] { "hDefKey", "sSubKeyName", "sValueName", "sValue" } },
            { "SetDWORDValue", new[] { "hDefKey", "sSubKeyName", "sValueName", "uValue" } },
            { "SetBinaryValue", new[] { "hDefKey", "sSubKeyName", "sValueName", "uValue" } },
            { "EnumKey", new[] { "hDefKey", "sSubKeyName", "sNames" } },
            { "Create", new[] { "CommandLine", "CurrentDirectory", "ProcessStartupInformation", "ProcessId" } },
        };

        internal static string[] Parameters(string methodName)
        {
            string[] names;
            return s_parameters.TryGetValue(methodName, out names) ? names : new string[0];
        }

        internal static string Unescape(string literal)
        {
            return Regex.Replace(literal, @"\\(.)", "$1");
        }

        internal static List<ManagementObject> Query(string wql)
        {
            Match match = s_query.Match(wql);
            if (!match.Success)
            {
                throw new ArgumentException("Invalid query: " + wql);
            }
            string className = match.Groups["cls"].Value;
            string[] selected = match.Groups["props"].Success && match.Groups["props"].Value.Trim() != "*"
                ? match.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray()
                : null;
            string whereValue = Unescape(match.Groups["val"].Value);

            List<ManagementObject> result = new List<ManagementObject>();
            foreach (XElement element in Instances(MachineData.Load(), className))
            {
                if (match.Groups["key"].Success)
                {
                    XAttribute where = MachineData.Attribute(element, match.Groups["key"].Value);
                    if (where == null || !MachineData.SameName(where.Value, whereValue))
                    {
                        continue;
                    }
                }
                XAttribute key = s_keys.Select(k => MachineData.Attribute(element, k)).FirstOrDefault(a => a != null);
                ManagementObject mo = new ManagementObject(element.Name.LocalName, key == null ? null : key.Name.LocalName, key == null ? null : key.Value);
                if (selected == null)
                {
                    foreach (XAttribute attribute in element.Attributes())
                    {
                        mo[attribute.Name.LocalName] = Typed(attribute);
                    }
                }
                else
                {
                    foreach (string name in selected)
                    {
                        XAttribute attribute = MachineData.Attribute(element, name);
                        mo[attribute == null ? name : attribute.Name.LocalName] = attribute == null ? null : Typed(attribute);
                    }
                }
                result.Add(mo);
            }
            return result;
        }

        private static IEnumerable<XElement> Instances(XDocument doc, string className)
        {
            return MachineData.Section(doc, "Wmi").Elements().Where(e => MachineData.SameName(e.Name.LocalName, className)).ToList();
        }

        private static object Typed(XAttribute attribute)
        {
            Type type;
            if (s_types.TryGetValue(attribute.Name.LocalName, out type))
            {
                return Convert.ChangeType(attribute.Value, type, CultureInfo.InvariantCulture);
            }
            return attribute.Value;
        }

        private static XElement Instance(XDocument doc, ManagementObject target)
        {
            XElement element = Instances(doc, target.ClassName).FirstOrDefault(e =>
            {
                XAttribute key = MachineData.Attribute(e, target.KeyName ?? "");
                return key != null && MachineData.SameName(key.Value, target.KeyValue);
            });
            if (element == null)
            {
                throw new InvalidOperationException("Not found: " + target.ClassName + "." + target.KeyName + "='" + target.KeyValue + "'");
            }
            return element;
        }

        internal static ManagementBaseObject Invoke(ManagementObject target, string methodName, ManagementBaseObject inParameters)
        {
            ManagementBaseObject outParameters = new ManagementBaseObject("__PARAMETERS");
            uint returnValue;
            switch (target.ClassName.ToLowerInvariant())
            {
                case "stdregprov":
                    returnValue = Registry(methodName, inParameters, outParameters);
                    break;
                case "win32_service":
                    returnValue = Service(target, methodName, inParameters);
                    break;
                case "win32_logicalfilesecuritysetting":
                    returnValue = Security(target, methodName, inParameters, outParameters);
                    break;
                case "win32_process":
                    returnValue = Process(methodName, inParameters, outParameters);
                    break;
                default:
                    throw new NotSupportedException(target.ClassName + "." + methodName);
            }
            outParameters["ReturnValue"] = returnValue;
            return outParameters;
        }

        /// <summary>
        /// StdRegProv: 0 done, 1 no such value, 2 no such key.
        /// </summary>
        private static uint Registry(string methodName, ManagementBaseObject inParameters, ManagementBaseObject outParameters)
        {
            RegistryHive hive = (RegistryHive)unchecked((int)Convert.ToUInt32(inParameters["hDefKey"]));
            string subKeyName = (string)inParameters["sSubKeyName"];
            string valueName = (string)inParameters["sValueName"];
            bool write = methodName.StartsWith("Set", StringComparison.Ordinal);
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey key = root.OpenSubKey(subKeyName, write))
            {
                if (key == null)
                {
                    return 2;
                }
                if (methodName == "EnumKey")
                {
                    outParameters["sNames"] = key.GetSubKeyNames();
                    return 0;
                }
                string valueParameter = Parameters(methodName)[3];
                if (write)
                {
                    object value = inParameters[valueParameter];
                    RegistryValueKind kind = RegistryValueKind.String;
                    switch (methodName)
                    {
                        case "SetDWORDValue":
                            kind = RegistryValueKind.DWord;
                            value = unchecked((int)Convert.ToInt64(value));
                            break;
                        case "SetExpandedStringValue":
                            kind = RegistryValueKind.ExpandString;
                            break;
                        case "SetMultiStringValue":
                            kind = RegistryValueKind.MultiString;
                            break;
                        case "SetBinaryValue":
                            kind = RegistryValueKind.Binary;
                            break;
                    }
                    key.SetValue(valueName, value, kind);
                    return 0;
                }
                object read = key.GetValue(valueName);
                if (read == null)
                {
                    return 1;
                }
                outParameters[valueParameter] = methodName == "GetDWORDValue" ? unchecked((uint)Convert.ToInt32(read)) : read;
                return 0;
            }
        }

        /// <summary>
        /// Win32_Service: 0 done, 5 cannot accept the control, 6 not active, 10 already running.
        /// </summary>
        private static uint Service(ManagementObject target, string methodName, ManagementBaseObject inParameters)
        {
            XDocument doc = MachineData.Load();
            XElement service = Instance(doc, target);
            string state = (string)service.Attribute("State") ?? "";
            switch (methodName)
            {
                case "StartService":
                    if (MachineData.SameName(state, "Running"))
                    {
                        return 10;
                    }
                    service.SetAttributeValue("State", "Running");
                    break;
                case "StopService":
                    if (MachineData.SameName(state, "Stopped"))
                    {
                        return 5;
                    }
                    service.SetAttributeValue("State", "Stopped");
                    break;
                case "ResumeService":
                    if (!MachineData.SameName(state, "Paused"))
                    {
                        return 6;
                    }
                    service.SetAttributeValue("State", "Running");
                    break;
                case "ChangeStartMode":
                    string mode = (string)inParameters["StartMode"];
                    service.SetAttributeValue("StartMode", MachineData.SameName(mode, "Automatic") ? "Auto" : mode);
                    break;
                default:
                    throw new NotSupportedException("Win32_Service." + methodName);
            }
            MachineData.Save(doc);
            return 0;
        }

        /// <summary>
        /// Win32_LogicalFileSecuritySetting: the folder's DACL as Win32_ACE objects with a Win32_Trustee each.
        /// </summary>
        private static uint Security(ManagementObject target, string methodName, ManagementBaseObject inParameters, ManagementBaseObject outParameters)
        {
            XDocument doc = MachineData.Load();
            XElement setting = Instance(doc, target);
            if (methodName == "GetSecurityDescriptor")
            {
                ManagementBaseObject descriptor = new ManagementBaseObject("Win32_SecurityDescriptor");
                descriptor["Dacl"] = setting.Elements("Ace").Select(ace =>
                {
                    ManagementBaseObject trustee = new ManagementBaseObject("Win32_Trustee");
                    trustee["Name"] = (string)ace.Attribute("Name");
                    trustee["Domain"] = (string)ace.Attribute("Domain");
                    string sid = (string)ace.Attribute("SID") ?? "";
                    trustee["SID"] = Enumerable.Range(0, sid.Length / 2).Select(i => Convert.ToByte(sid.Substring(i * 2, 2), 16)).ToArray();
                    trustee["SidLength"] = (uint)(sid.Length / 2);
                    ManagementBaseObject entry = new ManagementBaseObject("Win32_ACE");
                    entry["Trustee"] = trustee;
                    foreach (string name in new[] { "AccessMask", "AceFlags", "AceType" })
                    {
                        entry[name] = Typed(ace.Attribute(name));
                    }
                    return entry;
                }).ToArray();
                outParameters["Descriptor"] = descriptor;
                return 0;
            }
            if (methodName != "SetSecurityDescriptor")
            {
                throw new NotSupportedException("Win32_LogicalFileSecuritySetting." + methodName);
            }
            ManagementBaseObject newDescriptor = (ManagementBaseObject)inParameters["Descriptor"];
            setting.RemoveNodes();
            foreach (ManagementBaseObject entry in (ManagementBaseObject[])newDescriptor["Dacl"])
            {
                ManagementBaseObject trustee = (ManagementBaseObject)entry["Trustee"];
                byte[] sid = trustee["SID"] as byte[] ?? new byte[0];
                setting.Add(new XElement("Ace",
                    new XAttribute("Name", trustee["Name"] ?? ""),
                    new XAttribute("Domain", trustee["Domain"] ?? ""),
                    new XAttribute("SID", BitConverter.ToString(sid).Replace("-", "")),
                    new XAttribute("AccessMask", MachineData.Text(entry["AccessMask"])),
                    new XAttribute("AceFlags", MachineData.Text(entry["AceFlags"])),
                    new XAttribute("AceType", MachineData.Text(entry["AceType"]))));
            }
            MachineData.Save(doc);
            return 0;
        }

        /// <summary>
        /// Win32_Process.Create records the command line as a new Win32_Process instance.
        /// </summary>
        private static uint Process(string methodName, ManagementBaseObject inParameters, ManagementBaseObject outParameters)
        {
            if (methodName != "Create")
            {
                throw new NotSupportedException("Win32_Process." + methodName);
            }
            XDocument doc = MachineData.Load();
            XElement wmi = MachineData.Section(doc, "Wmi");
            uint processId = (uint)(1000 + wmi.Elements("Win32_Process").Count());
            wmi.Add(new XElement("Win32_Process",
                new XAttribute("Handle", processId),
                new XAttribute("ProcessId", processId),
                new XAttribute("CommandLine", inParameters["CommandLine"] ?? "")));
            MachineData.Save(doc);
            outParameters["ProcessId"] = processId;
            return 0;
        }
    }
}
