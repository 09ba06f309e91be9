// Stand-in for SQL Server: a console program that listens on a loopback port, speaks TDS to
// System.Data.SqlClient and answers the statements that the database detectors send from one data
// file (the server's properties, sp_configure options, fixed drives, files on the server, and the
// databases with their tables). Every change is written back to the file at once.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    public class Program
    {
        private static readonly object s_lock = new object();
        private static string s_dataFile;

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("SqlServer.exe <port> [data file]");
                return;
            }
            s_dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.xml");
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SqlServer stand-in listening on " + listener.LocalEndpoint);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread connection = new Thread(() => Serve(client));
                connection.IsBackground = true;
                connection.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = Tds.Read(stream, out type)) != null)
                    {
                        Tds.TokenWriter reply = new Tds.TokenWriter();
                        switch (type)
                        {
                            case Tds.PreLogin:
                                Tds.Send(stream, Tds.Reply, Tds.PreLoginReply());
                                continue;
                            case Tds.Login7:
                                if (Login(message, reply))
                                {
                                    Tds.Send(stream, Tds.Reply, Tds.LoginAck());
                                    continue;
                                }
                                Tds.Send(stream, Tds.Reply, reply.ToArray());
                                return;
                            case Tds.SqlBatch:
                                lock (s_lock)
                                {
                                    new Batch(s_dataFile, reply).Run(Tds.BatchText(message));
                                }
                                break;
                            case Tds.Attention:
                                reply.Done(0x20, 0);
                                break;
                            default:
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

        /// <summary>
        /// The login is checked against the user and password in the data file.
        /// </summary>
        private static bool Login(byte[] message, Tds.TokenWriter reply)
        {
            string user, password;
            Tds.ReadLogin(message, out user, out password);
            XElement server;
            lock (s_lock)
            {
                server = XDocument.Load(s_dataFile).Root;
            }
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
        private static readonly string[] s_configureColumns = { "name", "minimum", "maximum", "config_value", "run_value" };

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
                List<string> statements;
                if (Regex.IsMatch(text, @"showcontig|DBREINDEX", Options) || Regex.IsMatch(text, @"^\s*select\b", Options))
                {
                    statements = new List<string> { text.Trim() };
                }
                else
                {
                    statements = text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
                }
                for (int i = 0; i < statements.Count; i++)
                {
                    Execute(statements[i], i < statements.Count - 1);
                }
                if (statements.Count == 0)
                {
                    m_reply.Done(0, 0);
                }
                if (m_changed)
                {
                    m_doc.Save(m_dataFile);
                }
            }
            catch (Exception error)
            {
                m_reply.Error(error is SqlError ? ((SqlError)error).Number : 50000, 16, error.Message);
                m_reply.Done(0x02, 0);
            }
        }

        private void Execute(string statement, bool more)
        {
            Match m;
            if (Regex.IsMatch(statement, "showcontig", Options))
            {
                List<XElement> tables = Database(UseTarget(statement)).Elements("Table").ToList();
                int fragmented = tables.Count(t => Number((string)t.Attribute("ScanDensity")) < 80);
                double percent = tables.Count == 0 ? 0 : fragmented * 100.0 / tables.Count;
                m_reply.ResultSet(new[] { "" }, new[] { new[] { percent.ToString("R", CultureInfo.InvariantCulture) } }, more);
            }
            else if (Regex.IsMatch(statement, "DBREINDEX", Options))
            {
                foreach (XElement table in Database(UseTarget(statement)).Elements("Table"))
                {
                    table.SetAttributeValue("ScanDensity", "100");
                }
                m_changed = true;
                m_reply.Done((ushort)(more ? 1 : 0), 0);
            }
            else if ((m = Regex.Match(statement, @"^exec\s+(master\.\.)?xp_msver\s*(.*)$", Options)).Success)
            {
                string[] names = Literals(m.Groups[2].Value);
                int index = 0;
                m_reply.ResultSet(new[] { "Index", "Name", "Internal_Value", "Character_Value" },
                    m_server.Elements("Msver")
                        .Where(v => names.Length == 0 || names.Any(n => Same(n, (string)v.Attribute("Name"))))
                        .Select(v => new[] { (++index).ToString(), (string)v.Attribute("Name"), (string)v.Attribute("Internal"), (string)v.Attribute("Character") })
                        .ToList(), more);
            }
            else if (Regex.IsMatch(statement, @"^(exec\s+)?(master\.\.)?xp_fixeddrives$", Options))
            {
                m_reply.ResultSet(new[] { "drive", "MB free" },
                    m_server.Elements("Drive").Select(d => new[] { (string)d.Attribute("Name"), (string)d.Attribute("FreeMB") }).ToList(), more);
            }
            else if ((m = Regex.Match(statement, @"^exec\s+(master\.\.)?xp_cmdshell\s+N?'((?:[^']|'')*)'$", Options)).Success)
            {
                CommandShell(m.Groups[2].Value.Replace("''", "'"), more);
            }
            else if ((m = Regex.Match(statement, @"^(exec\s+)?sp_configure(\s+N?'((?:[^']|'')*)'(\s*,\s*(\d+))?)?$", Options)).Success)
            {
                Configure(m.Groups[3].Success ? m.Groups[3].Value.Replace("''", "'") : null, m.Groups[5].Success ? m.Groups[5].Value : null, more);
            }
            else if (Regex.IsMatch(statement, @"^reconfigure(\s+with\s+override)?$", Options))
            {
                foreach (XElement option in m_server.Elements("Option"))
                {
                    option.SetAttributeValue("Run", (string)option.Attribute("Config"));
                }
                m_changed = true;
                m_reply.Done((ushort)(more ? 1 : 0), 0);
            }
            else if (Regex.IsMatch(statement, @"^(exec\s+)?sp_helpdb$", Options))
            {
                m_reply.ResultSet(new[] { "name", "db_size" },
                    m_server.Elements("Database").Select(d => new[] { (string)d.Attribute("Name"), Number((string)d.Attribute("SizeMB")).ToString("0.00", CultureInfo.InvariantCulture) + " MB" }).ToList(), more);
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
                m_reply.ResultSet(properties.Cast<Match>().Select(p => p.Groups[2].Value).ToArray(),
                    new[] { properties.Cast<Match>().Select(p => (string)m_server.Elements("Property").Where(e => Same((string)e.Attribute("Name"), p.Groups[1].Value)).Select(e => e.Attribute("Value")).FirstOrDefault()).ToArray() }, more);
            }
            else if (databaseProperty.Success)
            {
                XElement database = FindDatabase(databaseProperty.Groups[1].Value.Replace("''", "'"));
                string name = databaseProperty.Groups[2].Value;
                string attribute = Same(name, "RECOVERY") ? "Recovery" : Same(name, "IsAutoShrink") ? "AutoShrink" : Same(name, "IsAutoUpdateStatistics") ? "AutoUpdateStatistics" : null;
                m_reply.ResultSet(new[] { databaseProperty.Groups[3].Value }, new[] { new[] { database == null || attribute == null ? null : (string)database.Attribute(attribute) } }, more);
            }
            else if (Regex.IsMatch(statement, @"\bfrom\s+sysdatabases\b", Options))
            {
                bool withDrive = Regex.IsMatch(statement, @"substring\(filename,\s*1,\s*1\)\s+as\s+drive", Options);
                Match notIn = Regex.Match(statement, @"where\s+name\s+not\s+in\s*\(([^)]*)\)", Options);
                Match equals = Regex.Match(statement, @"where\s+name\s*=\s*'((?:[^']|'')*)'", Options);
                IEnumerable<XElement> databases = m_server.Elements("Database");
                if (notIn.Success)
                {
                    string[] excluded = Literals(notIn.Groups[1].Value);
                    databases = databases.Where(d => !excluded.Any(x => Same(x, (string)d.Attribute("Name"))));
                }
                if (equals.Success)
                {
                    databases = databases.Where(d => Same((string)d.Attribute("Name"), equals.Groups[1].Value.Replace("''", "'")));
                }
                m_reply.ResultSet(withDrive ? new[] { "name", "drive" } : new[] { "name" },
                    databases.Select(d => withDrive ? new[] { (string)d.Attribute("Name"), (string)d.Attribute("Drive") } : new[] { (string)d.Attribute("Name") }).ToList(), more);
            }
            else
            {
                throw new SqlError(102, "Incorrect syntax near 'select'.");
            }
        }

        /// <summary>
        /// sp_configure: without a value, the option's row (all shown options without a name); with
        /// one, sets its config value. Advanced options need 'show advanced options' running at 1.
        /// </summary>
        private void Configure(string name, string value, bool more)
        {
            bool showAdvanced = m_server.Elements("Option").Any(o => (string)o.Attribute("Name") == "show advanced options" && (string)o.Attribute("Run") == "1");
            List<XElement> options = m_server.Elements("Option")
                .Where(o => (name == null || Same((string)o.Attribute("Name"), name)) && (showAdvanced || (string)o.Attribute("Advanced") != "1"))
                .ToList();
            if (name != null && options.Count == 0)
            {
                throw new SqlError(15123, "The configuration option '" + name + "' does not exist, or it may be an advanced option.");
            }
            if (value != null)
            {
                options[0].SetAttributeValue("Config", value);
                m_changed = true;
                m_reply.Done((ushort)(more ? 1 : 0), 0);
                return;
            }
            m_reply.ResultSet(s_configureColumns,
                options.Select(o => new[] { (string)o.Attribute("Name"), (string)o.Attribute("Minimum"), (string)o.Attribute("Maximum"), (string)o.Attribute("Config"), (string)o.Attribute("Run") }).ToList(), more);
        }

        /// <summary>
        /// xp_cmdshell over the server's files: "if exist PATH @echo TEXT" and "type PATH", paths
        /// in any case, one output row per line and a NULL row. Refused while the option runs at 0.
        /// </summary>
        private void CommandShell(string command, bool more)
        {
            XElement option = m_server.Elements("Option").FirstOrDefault(o => (string)o.Attribute("Name") == "xp_cmdshell");
            if (option != null && (string)option.Attribute("Run") == "0")
            {
                throw new SqlError(15281, "SQL Server blocked access to procedure 'sys.xp_cmdshell' of component 'xp_cmdshell' because this component is turned off as part of the security configuration for this server.");
            }
            List<string[]> output = new List<string[]>();
            Match exist = Regex.Match(command, @"^if\s+exist\s+""?([^""]+?)""?\s+@?echo\s+(.*)$", Options);
            Match type = Regex.Match(command, @"^type\s+""?([^""]+?)""?$", Options);
            if (exist.Success)
            {
                if (FindFile(exist.Groups[1].Value) != null)
                {
                    output.Add(new[] { exist.Groups[2].Value.Trim() });
                }
            }
            else if (type.Success)
            {
                XElement file = FindFile(type.Groups[1].Value);
                if (file == null)
                {
                    output.Add(new[] { "The system cannot find the file specified." });
                }
                else
                {
                    output.AddRange(file.Value.Replace("\r\n", "\n").Trim('\n').Split('\n').Select(line => new[] { line }));
                }
            }
            else
            {
                output.Add(new[] { "'" + command.Split(' ')[0] + "' is not recognized as an internal or external command," });
            }
            output.Add(new string[] { null });
            m_reply.ResultSet(new[] { "output" }, output, more);
        }

        private void AlterDatabase(string name, string option, string value)
        {
            XElement database = Database(name);
            switch (option)
            {
                case "RECOVERY":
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

        private XElement FindDatabase(string name)
        {
            return m_server.Elements("Database").FirstOrDefault(d => Same((string)d.Attribute("Name"), name));
        }

        private XElement Database(string name)
        {
            XElement database = FindDatabase(name);
            if (database == null)
            {
                throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            }
            return database;
        }

        private XElement FindFile(string path)
        {
            return m_server.Elements("File").FirstOrDefault(f => Same((string)f.Attribute("Path"), path.Trim()));
        }

        private static string[] Literals(string list)
        {
            return Regex.Matches(list, @"N?'((?:[^']|'')*)'").Cast<Match>().Select(l => l.Groups[1].Value.Replace("''", "'")).ToArray();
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

    internal class SqlError : Exception
    {
        internal SqlError(int number, string message) : base(message)
        {
            Number = number;
        }

        internal int Number { get; private set; }
    }
}
