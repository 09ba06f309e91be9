// Example host for the detector plug-ins: sets ConfigInfo from its arguments, creates the named
// detector, runs Check (and Repair with --repair) and prints what they return.
using System;
using System.Data.SqlClient;
using Kingdee.DeskTool.Detector.Common;

namespace DetectorHost
{
    /// <summary>
    /// The host: arguments into ConfigInfo, then the named detector's Check and Repair.
    /// </summary>
    public class Program
    {
        private const string Usage = "DetectorHost.exe <detector full class name> [--repair] [--remote] [--machine name] [--user name] [--password text] [--connection string] [--frag databases]";

        public static int Main(string[] args)
        {
            // With no arguments the usage is printed and the exit code is 2, the same as for an
            // unknown option.
            if (args.Length == 0)
            {
                Console.WriteLine(Usage);
                return 2;
            }
            bool repair = false;
            // Options start after the class name in args[0]. An option with a value takes the next
            // argument through ++i, so such an option given last throws IndexOutOfRangeException.
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--repair": repair = true; break;
                    case "--remote": ConfigInfo.IsLocalHost = false; break;
                    case "--machine": ConfigInfo.MachineName = args[++i]; break;
                    case "--user": ConfigInfo.UserName = args[++i]; break;
                    case "--password": ConfigInfo.Password = args[++i]; break;
                    case "--connection": ConfigInfo.ConnectString = args[++i]; break;
                    case "--frag": ConfigInfo.FragDataBases = args[++i]; break;
                    default:
                        Console.WriteLine(Usage);
                        return 2;
                }
            }
            // This is set after all options are read, so --connection may appear anywhere. It is
            // also set before the detector is created, so Check can read it.
            ConfigInfo.CanConnectToDataBase = CanConnect(ConfigInfo.ConnectString);

            IDetector detector = Create(args[0]);
            // Check always runs; Repair runs only with --repair, after Check's output is printed.
            CheckInfo checkInfo = detector.Check();
            Console.WriteLine("Check:");
            foreach (string message in checkInfo.Message)
            {
                Console.WriteLine("  " + message);
            }
            Console.WriteLine("CheckStatus: " + checkInfo.CheckStatus);
            Console.WriteLine("ErrorMessage: " + checkInfo.ErrorMessage);
            Console.WriteLine("RepairMode: " + detector.RepairMode);
            if (repair)
            {
                RepairInfo repairInfo = detector.Repair();
                Console.WriteLine("Repair:");
                // A detector that returns no RepairInfo still ends with exit code 0.
                if (repairInfo == null)
                {
                    Console.WriteLine("  (null RepairInfo)");
                    return 0;
                }
                foreach (string message in repairInfo.Message)
                {
                    Console.WriteLine("  " + message);
                }
                Console.WriteLine("RepairStatus: " + repairInfo.RepairStatus);
                Console.WriteLine("ErrorMessage: " + repairInfo.ErrorMessage);
            }
            return 0;
        }

        /// <summary>
        /// Each detector lives in the assembly named after its namespace.
        /// </summary>
        public static IDetector Create(string className)
        {
            // For "A.B.Checker" the type is loaded as "A.B.Checker, A.B". A name with no dot makes
            // LastIndexOf return -1, and Substring then throws.
            string assemblyName = className.Substring(0, className.LastIndexOf('.'));
            // The true argument makes an unknown type throw instead of returning null.
            // CreateInstance needs a public parameterless constructor.
            return (IDetector)Activator.CreateInstance(Type.GetType(className + ", " + assemblyName, true));
        }

        /// <summary>
        /// Whether the connection string opens a connection.
        /// </summary>
        public static bool CanConnect(string connectionString)
        {
            // A null or empty string counts as no database, and no connection is attempted.
            if (string.IsNullOrEmpty(connectionString))
            {
                return false;
            }
            // Any failure to build or open the connection, such as a malformed string or an
            // unreachable server, gives false. The using block closes a connection that did open.
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
