// Stand-in for SQL Server: a console program that listens on a loopback port, speaks TDS to
// System.Data.SqlClient and answers the statements that the database detectors send from one data
// file (the server's properties, sp_configure options, fixed drives, files on the server, and the
// databases with their tables). Every change is written back to the file at once.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    /// <summary>
    /// The listener: one thread for each connection.
    /// </summary>
    public class Program
    {
        private static readonly object m_lock = new object();
        private static string m_dataFile;

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("SqlServer.exe <port> [data file]");
                return;
            }
            m_dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.xml");
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SqlServer stand-in listening on " + listener.LocalEndpoint);
            while (true)
            {
                Thread connection = new Thread(new ParameterizedThreadStart(Serve));
                connection.IsBackground = true;
                connection.Start(listener.AcceptTcpClient());
            }
        }

        private static void Serve(object state)
        {
            using (TcpClient client = (TcpClient)state)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    XElement server = null;
                    while ((message = Tds.Read(stream, out type)) != null)
                    {
                        Tds.TokenWriter reply = new Tds.TokenWriter();
                        switch (type)
                        {
                            case Tds.PreLogin:
                                server = Server();
                                Tds.Send(stream, Tds.Reply, Tds.PreLoginReply(Version(server)));
                                continue;
                            case Tds.Login7:
                                if (Login(server, message, reply))
                                {
                                    Tds.Send(stream, Tds.Reply, Tds.LoginAck(Version(server)));
                                    continue;
                                }
                                Tds.Send(stream, Tds.Reply, reply.ToArray());
                                return;
                            case Tds.SqlBatch:
                                lock (m_lock)
                                {
                                    new Batch(m_dataFile, reply).Run(Tds.BatchText(message));
                                }
                                break;
                            default:
                                // SqlClient sends parameterized commands and stored-procedure
                                // calls as RPC requests, which SQL Server runs. Here every request
                                // type other than pre-login, login and SQL batch gets error 16.
                                reply.Error(16, 16, "Request type " + type + " is not supported.");
                                reply.Done(0x02, 0);
                                break;
                        }
                        Tds.Send(stream, Tds.Reply, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static XElement Server()
        {
            lock (m_lock)
            {
                return XDocument.Load(m_dataFile).Root;
            }
        }

        /// <summary>
        /// The data file's ProductVersion (major.minor.build) as TDS carries it: major, minor, and
        /// the build in two bytes.
        /// </summary>
        private static byte[] Version(XElement server)
        {
            string[] parts = ((string)Batch.Find(server, "Property", "Name", "ProductVersion").Attribute("Value")).Split('.');
            int build = int.Parse(parts[2]);
            return new byte[] { byte.Parse(parts[0]), byte.Parse(parts[1]), (byte)(build >> 8), (byte)build };
        }

        /// <summary>
        /// The login is checked against the user and password in the data file, as read at pre-login.
        /// </summary>
        private static bool Login(XElement server, byte[] message, Tds.TokenWriter reply)
        {
            string user, password;
            Tds.ReadLogin(message, out user, out password);
            if (user == (string)server.Attribute("User") && password == (string)server.Attribute("Password"))
            {
                return true;
            }
            reply.Error(18456, 14, "Login failed for user '" + user + "'.");
            reply.Done(0x02, 0);
            return false;
        }
    }

    /// <summary>
    /// One SQL batch run against the data file, as SQL Server answers it.
    /// </summary>
    internal class Batch
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly string[] m_configureColumns = { "name", "minimum", "maximum", "config_value", "run_value" };

        private readonly string m_dataFile;
        private readonly Tds.TokenWriter m_reply;
        private readonly XDocument m_doc;
        private readonly XElement m_server;
        private bool m_changed;

        internal Batch(string dataFile, Tds.TokenWriter reply)
        {
            m_dataFile = dataFile;
            m_reply = reply;
            m_doc = XDocument.Load(dataFile);
            m_server = m_doc.Root;
        }

        /// <summary>
        /// The index batches run as one; a select is one statement whatever its lines; any other
        /// batch is one statement per line. An error ends the batch.
        /// </summary>
        internal void Run(string text)
        {
            try
            {
                List<string> statements = new List<string>();
                if (Regex.IsMatch(text, @"showcontig|DBREINDEX", Options) || Regex.IsMatch(text, @"^\s*select\b", Options))
                {
                    statements.Add(text.Trim());
                }
                else
                {
                    // SQL Server compiles a whole batch as one unit. Here each nonblank line is
                    // its own statement, so a statement written over several lines fails unless it
                    // is a select or an index batch.
                    foreach (string line in text.Split('\n'))
                    {
                        if (line.Trim().Length > 0)
                        {
                            statements.Add(line.Trim());
                        }
                    }
                }
                for (int i = 0; i < statements.Count; i++)
                {
                    Execute(statements[i], i < statements.Count - 1);
                }
                if (m_changed)
                {
                    m_doc.Save(m_dataFile);
                }
            }
            catch (Exception error)
            {
                // SQL Server runs nothing from a batch with a syntax error. Here the earlier lines
                // have already run and answered, and their changes are lost because the save above
                // is skipped.
                m_reply.Error(error is SqlError ? ((SqlError)error).Number : 50000, 16, error.Message);
                m_reply.Done(0x02, 0);
            }
        }

        private void Execute(string statement, bool more)
        {
            Match m;
            List<string[]> rows = new List<string[]>();
            // DBCC SHOWCONTIG reports scan density and more for each table. Here one row with one
            // unnamed column gives the percent of the USE target's tables whose ScanDensity is
            // under 80; for example, one of four tables at 75 gives 25.
            if (Regex.IsMatch(statement, "showcontig", Options))
            {
                int tables = 0;
                int fragmented = 0;
                foreach (XElement table in Database(UseTarget(statement)).Elements("Table"))
                {
                    tables++;
                    if (Number((string)table.Attribute("ScanDensity")) < 80)
                    {
                        fragmented++;
                    }
                }
                double percent = tables == 0 ? 0 : fragmented * 100.0 / tables;
                m_reply.ResultSet(new string[] { "" }, new string[][] { new string[] { percent.ToString("R", CultureInfo.InvariantCulture) } }, more);
            }
            else if (Regex.IsMatch(statement, "DBREINDEX", Options))
            {
                // The table that DBREINDEX names is not read: every table of the USE target gets
                // ScanDensity 100.
                foreach (XElement table in Database(UseTarget(statement)).Elements("Table"))
                {
                    table.SetAttributeValue("ScanDensity", "100");
                }
                m_changed = true;
                m_reply.Done((ushort)(more ? 1 : 0), 0);
            }
            else if ((m = Regex.Match(statement, @"^exec\s+(master\.\.)?xp_msver\s*(.*)$", Options)).Success)
            {
                // In SQL Server, xp_msver with no names lists every item. Here only named items
                // found in the data file are returned, so no names give no rows.
                foreach (string name in Literals(m.Groups[2].Value))
                {
                    XElement value = Find(m_server, "Msver", "Name", name);
                    if (value != null)
                    {
                        rows.Add(new string[] { (rows.Count + 1).ToString(), (string)value.Attribute("Name"), (string)value.Attribute("Internal"), (string)value.Attribute("Character") });
                    }
                }
                m_reply.ResultSet(new string[] { "Index", "Name", "Internal_Value", "Character_Value" }, rows, more);
            }
            else if (Regex.IsMatch(statement, @"^(exec\s+)?(master\.\.)?xp_fixeddrives$", Options))
            {
                foreach (XElement drive in m_server.Elements("Drive"))
                {
                    rows.Add(new string[] { (string)drive.Attribute("Name"), (string)drive.Attribute("FreeMB") });
                }
                m_reply.ResultSet(new string[] { "drive", "MB free" }, rows, more);
            }
            else if ((m = Regex.Match(statement, @"^exec\s+(master\.\.)?xp_cmdshell\s+N?'((?:[^']|'')*)'$", Options)).Success)
            {
                // Only "if exist" and "type" over the data file's File elements are handled. Any
                // other command, which SQL Server would pass to the command shell, is not run.
                CommandShell(m.Groups[2].Value.Replace("''", "'"), more);
            }
            else if ((m = Regex.Match(statement, @"^(exec\s+)?sp_configure\s+N?'((?:[^']|'')*)'(\s*,\s*(\d+))?$", Options)).Success)
            {
                Configure(m.Groups[2].Value.Replace("''", "'"), m.Groups[4].Success ? m.Groups[4].Value : null, more);
            }
            else if (Regex.IsMatch(statement, @"^reconfigure(\s+with\s+override)?$", Options))
            {
                // Every option's run value takes its config value at once, including options that
                // SQL Server applies only after a restart.
                foreach (XElement option in m_server.Elements("Option"))
                {
                    option.SetAttributeValue("Run", (string)option.Attribute("Config"));
                }
                m_changed = true;
                m_reply.Done((ushort)(more ? 1 : 0), 0);
            }
            else if (Regex.IsMatch(statement, @"^(exec\s+)?sp_helpdb$", Options))
            {
                foreach (XElement database in m_server.Elements("Database"))
                {
                    rows.Add(new string[] { (string)database.Attribute("Name"), Number((string)database.Attribute("SizeMB")).ToString("0.00", CultureInfo.InvariantCulture) + " MB" });
                }
                m_reply.ResultSet(new string[] { "name", "db_size" }, rows, more);
            }
            else if ((m = Regex.Match(statement, @"^alter\s+database\s+\[((?:[^\]]|\]\])*)\]\s+set\s+(\w+)\s+(\w+)$", Options)).Success)
            {
                AlterDatabase(m.Groups[1].Value.Replace("]]", "]"), m.Groups[2].Value.ToUpperInvariant(), m.Groups[3].Value.ToUpperInvariant());
                m_reply.Done((ushort)(more ? 1 : 0), 0);
            }
            else if (Regex.IsMatch(statement, @"^select\b", Options))
            {
                Select(statement, more);
            }
            else
            {
                throw new SqlError(102, "Incorrect syntax near '" + statement.Split(' ')[0] + "'.");
            }
        }

        private void Select(string statement, bool more)
        {
            MatchCollection properties = Regex.Matches(statement, @"serverproperty\(N'(\w+)'\)\s+as\s+(\w+)", Options);
            Match databaseProperty = Regex.Match(statement, @"DATABASEPROPERTYEX\(N'((?:[^']|'')*)',\s*N'(\w+)'\)\s+as\s+(\w+)", Options);
            if (properties.Count > 0)
            {
                string[] columns = new string[properties.Count];
                string[] values = new string[properties.Count];
                for (int i = 0; i < properties.Count; i++)
                {
                    columns[i] = properties[i].Groups[2].Value;
                    XElement property = Find(m_server, "Property", "Name", properties[i].Groups[1].Value);
                    values[i] = property == null ? null : (string)property.Attribute("Value");
                }
                m_reply.ResultSet(columns, new string[][] { values }, more);
            }
            else if (databaseProperty.Success)
            {
                XElement database = Find(m_server, "Database", "Name", databaseProperty.Groups[1].Value.Replace("''", "'"));
                string name = databaseProperty.Groups[2].Value;
                // Any property other than Recovery and IsAutoShrink reads the AutoUpdateStatistics
                // attribute, where DATABASEPROPERTYEX would report the named property itself.
                string attribute = Same(name, "RECOVERY") ? "Recovery" : Same(name, "IsAutoShrink") ? "AutoShrink" : "AutoUpdateStatistics";
                m_reply.ResultSet(new string[] { databaseProperty.Groups[3].Value }, new string[][] { new string[] { database == null ? null : (string)database.Attribute(attribute) } }, more);
            }
            else if (Regex.IsMatch(statement, @"\bfrom\s+sysdatabases\b", Options))
            {
                bool withDrive = Regex.IsMatch(statement, @"substring\(filename,\s*1,\s*1\)\s+as\s+drive", Options);
                Match notIn = Regex.Match(statement, @"where\s+name\s+not\s+in\s*\(([^)]*)\)", Options);
                Match equals = Regex.Match(statement, @"where\s+name\s*=\s*'((?:[^']|'')*)'", Options);
                List<string> excluded = Literals(notIn.Groups[1].Value);
                List<string[]> rows = new List<string[]>();
                foreach (XElement database in m_server.Elements("Database"))
                {
                    string name = (string)database.Attribute("Name");
                    if (Listed(excluded, name) || (equals.Success && !Same(name, equals.Groups[1].Value.Replace("''", "'"))))
                    {
                        continue;
                    }
                    rows.Add(withDrive ? new string[] { name, (string)database.Attribute("Drive") } : new string[] { name });
                }
                m_reply.ResultSet(withDrive ? new string[] { "name", "drive" } : new string[] { "name" }, rows, more);
            }
            else
            {
                throw new SqlError(102, "Incorrect syntax near 'select'.");
            }
        }

        /// <summary>
        /// sp_configure: without a value, the option's row; with one, sets its config value.
        /// Advanced options need 'show advanced options' running at 1.
        /// </summary>
        private void Configure(string name, string value, bool more)
        {
            XElement option = Find(m_server, "Option", "Name", name);
            if (option == null || ((string)option.Attribute("Advanced") == "1" && RunValue("show advanced options") != "1"))
            {
                throw new SqlError(15123, "The configuration option '" + name + "' does not exist, or it may be an advanced option.");
            }
            if (value != null)
            {
                // The value is not checked against Minimum and Maximum, and no "changed from … to
                // …" message is sent, unlike SQL Server's sp_configure.
                option.SetAttributeValue("Config", value);
                m_changed = true;
                m_reply.Done((ushort)(more ? 1 : 0), 0);
                return;
            }
            m_reply.ResultSet(m_configureColumns, new string[][] { new string[] { (string)option.Attribute("Name"), (string)option.Attribute("Minimum"), (string)option.Attribute("Maximum"), (string)option.Attribute("Config"), (string)option.Attribute("Run") } }, more);
        }

        private string RunValue(string optionName)
        {
            XElement option = Find(m_server, "Option", "Name", optionName);
            return option == null ? null : (string)option.Attribute("Run");
        }

        /// <summary>
        /// xp_cmdshell over the server's files: "if exist PATH @echo TEXT" and "type PATH", paths
        /// in any case, one output row per line and a NULL row. Refused while the option runs at 0.
        /// </summary>
        private void CommandShell(string command, bool more)
        {
            if (RunValue("xp_cmdshell") == "0")
            {
                throw new SqlError(15281, "SQL Server blocked access to procedure 'sys.xp_cmdshell' of component 'xp_cmdshell' because this component is turned off as part of the security configuration for this server.");
            }
            List<string[]> output = new List<string[]>();
            Match exist = Regex.Match(command, @"^if\s+exist\s+""?([^""]+?)""?\s+@?echo\s+(.*)$", Options);
            if (exist.Success)
            {
                if (FindFile(exist.Groups[1].Value) != null)
                {
                    output.Add(new string[] { exist.Groups[2].Value.Trim() });
                }
            }
            else
            {
                XElement file = FindFile(Regex.Match(command, @"^type\s+""?([^""]+?)""?$", Options).Groups[1].Value);
                if (file == null)
                {
                    output.Add(new string[] { "The system cannot find the file specified." });
                }
                else
                {
                    foreach (string line in file.Value.Replace("\r\n", "\n").Trim('\n').Split('\n'))
                    {
                        output.Add(new string[] { line });
                    }
                }
            }
            output.Add(new string[] { null });
            m_reply.ResultSet(new string[] { "output" }, output, more);
        }

        private void AlterDatabase(string name, string option, string value)
        {
            XElement database = Database(name);
            switch (option)
            {
                case "RECOVERY":
                    // RECOVERY stores whatever word is given, and any value other than ON turns
                    // AUTO_SHRINK and AUTO_UPDATE_STATISTICS off. SQL Server rejects values
                    // outside each option's set.
                    database.SetAttributeValue("Recovery", value);
                    break;
                case "AUTO_SHRINK":
                    database.SetAttributeValue("AutoShrink", value == "ON" ? "1" : "0");
                    break;
                case "AUTO_UPDATE_STATISTICS":
                    database.SetAttributeValue("AutoUpdateStatistics", value == "ON" ? "1" : "0");
                    break;
                default:
                    throw new SqlError(102, "Incorrect syntax near '" + option + "'.");
            }
            m_changed = true;
        }

        private static string UseTarget(string batch)
        {
            Match use = Regex.Match(batch, @"\buse\s+\[((?:[^\]]|\]\])*)\]", Options);
            if (!use.Success)
            {
                throw new SqlError(102, "Incorrect syntax near 'use'.");
            }
            return use.Groups[1].Value.Replace("]]", "]");
        }

        /// <summary>
        /// The first element of that name whose attribute holds the value, in any case; null when none does.
        /// </summary>
        internal static XElement Find(XElement server, string elementName, string attributeName, string value)
        {
            foreach (XElement element in server.Elements(elementName))
            {
                if (Same((string)element.Attribute(attributeName), value))
                {
                    return element;
                }
            }
            return null;
        }

        private XElement Database(string name)
        {
            XElement database = Find(m_server, "Database", "Name", name);
            if (database == null)
            {
                throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            }
            return database;
        }

        private XElement FindFile(string path)
        {
            return Find(m_server, "File", "Path", path.Trim());
        }

        private static List<string> Literals(string list)
        {
            List<string> literals = new List<string>();
            foreach (Match literal in Regex.Matches(list, @"N?'((?:[^']|'')*)'"))
            {
                literals.Add(literal.Groups[1].Value.Replace("''", "'"));
            }
            return literals;
        }

        private static bool Listed(List<string> names, string name)
        {
            foreach (string listed in names)
            {
                if (Same(listed, name))
                {
                    return true;
                }
            }
            return false;
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// An error that SQL Server reports with its number.
    /// </summary>
    internal class SqlError : Exception
    {
        private readonly int m_number;

        internal SqlError(int number, string message) : base(message)
        {
            m_number = number;
        }

        internal int Number
        {
            get { return m_number; }
        }
    }
}
