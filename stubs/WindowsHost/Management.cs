// Stand-in for System.Management (WMI) on a Windows machine: the types and members the parts call,
// answered from the machine data file (MachineData). Queries read the <Wmi> section; methods of
// StdRegProv hand on to Microsoft.Win32.Registry; Win32_Service, Win32_LogicalFileSecuritySetting
// and Win32_Process methods change the data file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;
using WindowsHost;

namespace System.Management
{
    /// <summary>
    /// The credentials of a remote machine, which reaches the same data file here.
    /// </summary>
    public class ConnectionOptions
    {
        private string m_username;
        private string m_password;
        private bool m_enablePrivileges;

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

        public bool EnablePrivileges
        {
            get { return m_enablePrivileges; }
            set { m_enablePrivileges = value; }
        }
    }

    /// <summary>
    /// Every machine and namespace reaches the same data file.
    /// </summary>
    public class ManagementScope
    {
        private ConnectionOptions m_options;

        public ManagementScope(string path) : this(path, new ConnectionOptions()) { }

        /// <summary>
        /// The path is ignored and every scope reaches the same data file, unlike the library,
        /// which connects to the machine and namespace that the path names.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            m_options = options;
        }

        public ConnectionOptions Options
        {
            get { return m_options; }
            set { m_options = value; }
        }
    }

    /// <summary>
    /// A WMI path; only its relative part (Class or Class.Key='value') is read.
    /// </summary>
    public class ManagementPath
    {
        private string m_server;
        private string m_namespacePath;
        private string m_relativePath;

        public ManagementPath() { }

        /// <summary>
        /// The whole string is kept as RelativePath without being parsed, unlike the library, which
        /// splits off the server and namespace; a path with those parts fails the match in
        /// ManagementObject.
        /// </summary>
        public ManagementPath(string path)
        {
            m_relativePath = path;
        }

        public string Server
        {
            get { return m_server; }
            set { m_server = value; }
        }

        public string NamespacePath
        {
            get { return m_namespacePath; }
            set { m_namespacePath = value; }
        }

        public string RelativePath
        {
            get { return m_relativePath; }
            set { m_relativePath = value; }
        }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    /// <summary>
    /// A WQL query or a bare class name.
    /// </summary>
    public class ObjectQuery
    {
        private string m_queryString;

        public ObjectQuery(string query)
        {
            m_queryString = query;
        }

        public string QueryString
        {
            get { return m_queryString; }
            set { m_queryString = value; }
        }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryOrClassName) : base(queryOrClassName) { }
    }

    /// <summary>
    /// One named value of an object.
    /// </summary>
    public class PropertyData
    {
        private readonly PropertyDataCollection m_owner;
        private readonly string m_name;
        private object m_value;

        internal PropertyData(PropertyDataCollection owner, string name, object value)
        {
            m_owner = owner;
            m_name = name;
            m_value = value;
        }

        public string Name
        {
            get { return m_name; }
        }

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

    /// <summary>
    /// An object's properties by name, in any case.
    /// </summary>
    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> m_items = new List<PropertyData>();

        /// <summary>
        /// A property the object lacks comes back empty, and is added once it is set.
        /// </summary>
        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData data = Find(propertyName);
                // A missing property comes back as an empty value here instead of the
                // ManagementException the library throws, and setting its Value adds it.
                return data ?? new PropertyData(this, propertyName, null);
            }
        }

        private PropertyData Find(string propertyName)
        {
            foreach (PropertyData data in m_items)
            {
                if (MachineData.SameName(data.Name, propertyName))
                {
                    return data;
                }
            }
            return null;
        }

        internal void Attach(PropertyData data)
        {
            PropertyData held = Find(data.Name);
            if (held != data)
            {
                m_items.Remove(held);
                m_items.Add(data);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }

    /// <summary>
    /// A WMI object of a class: an instance, an embedded object or method parameters.
    /// </summary>
    public class ManagementBaseObject : ICloneable
    {
        internal string m_className;
        private readonly PropertyDataCollection m_properties = new PropertyDataCollection();

        internal ManagementBaseObject(string className)
        {
            m_className = className;
        }

        public PropertyDataCollection Properties
        {
            get { return m_properties; }
        }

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
            ManagementBaseObject copy = new ManagementBaseObject(m_className);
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
                ManagementBaseObject[] copies = new ManagementBaseObject[embeddedArray.Length];
                for (int i = 0; i < embeddedArray.Length; i++)
                {
                    copies[i] = (ManagementBaseObject)embeddedArray[i].Clone();
                }
                return copies;
            }
            Array array = value as Array;
            return array != null ? array.Clone() : value;
        }
    }

    /// <summary>
    /// An instance of the data file, or a class whose methods and instances are asked for.
    /// </summary>
    public class ManagementObject : ManagementBaseObject, IDisposable
    {
        private static readonly Regex m_relativePath = new Regex(@"^(?<cls>\w+)(\.(?<key>\w+)='(?<val>(?:[^'\\]|\\.)*)')?$");

        /// <summary>
        /// The instance this object stands for in the data file, found again at each method call.
        /// </summary>
        internal string m_keyName;
        internal string m_keyValue;
        private ManagementScope m_scope = new ManagementScope(@"\\.\root\cimv2");

        internal ManagementObject(string className, string keyName, string keyValue) : base(className)
        {
            m_keyName = keyName;
            m_keyValue = keyValue;
        }

        public ManagementObject(ManagementPath path) : this(null, null, null)
        {
            Match match = m_relativePath.Match(path.RelativePath);
            m_className = match.Groups["cls"].Value;
            if (match.Groups["key"].Success)
            {
                m_keyName = match.Groups["key"].Value;
                m_keyValue = WmiHost.Unescape(match.Groups["val"].Value);
            }
        }

        public ManagementScope Scope
        {
            get { return m_scope; }
            set { m_scope = value; }
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // The method name is ignored and the object starts with no properties, unlike the
            // library, which returns the method's declared in-parameters.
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

        /// <summary>
        /// Does nothing here, unlike the library, which releases the underlying WMI object.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>
    /// A WMI class: its instances, and new instances of it.
    /// </summary>
    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(ClassOf(path), null, null) { }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(ClassOf(path.RelativePath), null, null)
        {
            Scope = scope;
        }

        /// <summary>
        /// Only the text after the last colon is kept, so a server or namespace in the path is
        /// dropped.
        /// </summary>
        private static string ClassOf(string path)
        {
            return path.Substring(path.LastIndexOf(':') + 1);
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(WmiHost.Query(m_className));
        }

        public ManagementObject CreateInstance()
        {
            // Gives an object of the class with no properties and no key, unlike the library,
            // which fills it with the class's defaults.
            return new ManagementObject(m_className, null, null);
        }
    }

    /// <summary>
    /// The objects a query found.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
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

        public void Dispose() { }
    }

    /// <summary>
    /// Runs a query against the data file.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery m_query;

        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(@"\\.\root\cimv2"), new ObjectQuery(queryString)) { }

        /// <summary>
        /// The scope is ignored; every query reads the data file.
        /// </summary>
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
        private static readonly Regex m_query = new Regex(
            @"^\s*(?:select\s+(?<props>.+?)\s+from\s+)?(?<cls>\w+)(?:\s+where\s+(?<key>\w+)\s*=\s*'(?<val>(?:[^'\\]|\\.)*)')?\s*$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// The parameter names, in order, of the methods that are called with an argument array:
        /// StdRegProv's Get and Set methods of a value, and Win32_Process.Create.
        /// </summary>
        internal static string[] Parameters(string methodName)
        {
            if (methodName == "Create")
            {
                return new string[] { "CommandLine", "CurrentDirectory", "ProcessStartupInformation" };
            }
            if (methodName.EndsWith("Value"))
            {
                bool number = methodName.EndsWith("DWORDValue") || methodName.EndsWith("BinaryValue");
                return new string[] { "hDefKey", "sSubKeyName", "sValueName", number ? "uValue" : "sValue" };
            }
            return new string[0];
        }

        internal static string Unescape(string literal)
        {
            return Regex.Replace(literal, @"\\(.)", "$1");
        }

        internal static List<ManagementObject> Query(string wql)
        {
            Match match = m_query.Match(wql);
            if (!match.Success)
            {
                throw new ArgumentException("Invalid query: " + wql);
            }
            string className = match.Groups["cls"].Value;
            string[] selected = null;
            if (match.Groups["props"].Success && match.Groups["props"].Value.Trim() != "*")
            {
                selected = match.Groups["props"].Value.Split(',');
                for (int i = 0; i < selected.Length; i++)
                {
                    selected[i] = selected[i].Trim();
                }
            }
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
                XAttribute key = MachineData.Attribute(element, "Name") ?? MachineData.Attribute(element, "Path");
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

        private static List<XElement> Instances(XDocument doc, string className)
        {
            List<XElement> instances = new List<XElement>();
            foreach (XElement element in MachineData.Section(doc, "Wmi").Elements())
            {
                if (MachineData.SameName(element.Name.LocalName, className))
                {
                    instances.Add(element);
                }
            }
            return instances;
        }

        /// <summary>
        /// The value as WMI types it: the properties the parts read as other types than text.
        /// </summary>
        private static object Typed(XAttribute attribute)
        {
            switch (attribute.Name.LocalName.ToLowerInvariant())
            {
                case "ipenabled":
                    return Convert.ToBoolean(attribute.Value, CultureInfo.InvariantCulture);
                case "addresswidth":
                    return Convert.ToUInt16(attribute.Value, CultureInfo.InvariantCulture);
                case "size":
                case "freespace":
                    return Convert.ToUInt64(attribute.Value, CultureInfo.InvariantCulture);
                case "accessmask":
                case "aceflags":
                case "acetype":
                    return Convert.ToUInt32(attribute.Value, CultureInfo.InvariantCulture);
                default:
                    return attribute.Value;
            }
        }

        private static XElement Instance(XDocument doc, ManagementObject target)
        {
            foreach (XElement element in Instances(doc, target.m_className))
            {
                XAttribute key = MachineData.Attribute(element, target.m_keyName ?? "");
                if (key != null && MachineData.SameName(key.Value, target.m_keyValue))
                {
                    return element;
                }
            }
            // A missing instance throws InvalidOperationException here, where the library throws a
            // ManagementException.
            throw new InvalidOperationException("Not found: " + target.m_className + "." + target.m_keyName + "='" + target.m_keyValue + "'");
        }

        internal static ManagementBaseObject Invoke(ManagementObject target, string methodName, ManagementBaseObject inParameters)
        {
            ManagementBaseObject outParameters = new ManagementBaseObject("__PARAMETERS");
            uint returnValue;
            switch (target.m_className.ToLowerInvariant())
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
                    returnValue = Process(methodName, inParameters);
                    break;
                default:
                    throw new NotSupportedException(target.m_className + "." + methodName);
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
            // Reads and writes the local registry whatever scope the object was opened on, unlike
            // WMI, which answers a remote scope from that machine's registry.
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
                List<ManagementBaseObject> dacl = new List<ManagementBaseObject>();
                foreach (XElement ace in setting.Elements("Ace"))
                {
                    ManagementBaseObject trustee = new ManagementBaseObject("Win32_Trustee");
                    trustee["Name"] = (string)ace.Attribute("Name");
                    trustee["Domain"] = (string)ace.Attribute("Domain");
                    string sidText = (string)ace.Attribute("SID") ?? "";
                    byte[] sid = new byte[sidText.Length / 2];
                    for (int i = 0; i < sid.Length; i++)
                    {
                        sid[i] = Convert.ToByte(sidText.Substring(i * 2, 2), 16);
                    }
                    trustee["SID"] = sid;
                    ManagementBaseObject entry = new ManagementBaseObject("Win32_ACE");
                    entry["Trustee"] = trustee;
                    entry["AccessMask"] = Typed(ace.Attribute("AccessMask"));
                    entry["AceFlags"] = Typed(ace.Attribute("AceFlags"));
                    entry["AceType"] = Typed(ace.Attribute("AceType"));
                    dacl.Add(entry);
                }
                // The descriptor holds only Dacl, unlike WMI, which also returns the owner, the
                // group and control flags.
                ManagementBaseObject descriptor = new ManagementBaseObject("Win32_SecurityDescriptor");
                descriptor["Dacl"] = dacl.ToArray();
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
        private static uint Process(string methodName, ManagementBaseObject inParameters)
        {
            if (methodName != "Create")
            {
                throw new NotSupportedException("Win32_Process." + methodName);
            }
            XDocument doc = MachineData.Load();
            // No process starts and no ProcessId is set in the out parameters, unlike WMI, which
            // starts the process and returns its ID.
            MachineData.Section(doc, "Wmi").Add(new XElement("Win32_Process", new XAttribute("CommandLine", inParameters["CommandLine"] ?? "")));
            MachineData.Save(doc);
            return 0;
        }
    }
}
