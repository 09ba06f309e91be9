/*
 * Gathers facts about the local machine: the host name, the processor address width read through
 * WMI, the MAC address of the first IP-enabled adapter, and public IP details fetched over HTTP.
 * The IP path runs GetIp, then GetMsgByHttp, then ConvertJsonToObject. Each step on that path
 * turns failure into an empty string or null rather than an exception. The static methods share no
 * state, so they can be called in any order.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Management;

namespace Kingdee.DeskTool.Detector.Common
{
    public class ComputerInfo
    {
        /// <summary>
        /// GetIp reads this endpoint, and ConvertJsonToObject expects its reply to hold a JSON
        /// object after an '=' sign.
        /// </summary>
        private const string API_URL = "http://pv.sohu.com/cityjson?ie=utf-8";

        public static string GetHostName()
        {
            return Dns.GetHostName();
        }

        /// <summary>
        /// Returns the processor address width as an int, or 32 when the WMI query, the property
        /// read or the parse fails.
        /// </summary>
        public static int GetOSBit()
        {
            string addressWidth;
            ConnectionOptions conn;
            ManagementScope scope;
            ObjectQuery query;
            ManagementObjectSearcher searcher;
            ManagementObjectCollection collection;
            try
            {
                addressWidth = string.Empty;
                conn = new ConnectionOptions();
                scope = new ManagementScope(@"\\localhost", conn);
                query = new ObjectQuery(@"select AddressWidth from Win32_Processor");
                searcher = new ManagementObjectSearcher(scope, query);
                collection = searcher.Get();

                foreach (ManagementObject m in collection)
                {
                    // With several processors the last one listed wins; with none, addressWidth
                    // stays empty, int.Parse throws, and the catch turns that into 32.
                    addressWidth = m["AddressWidth"].ToString();
                }
                collection.Dispose();
                searcher.Dispose();
                return int.Parse(addressWidth);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return 32;
            }
        }

        public static string GetMAC()
        {
            string macAddress = string.Empty;
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // Takes the first adapter with IP enabled; if no adapter qualifies, the result
                // stays an empty string.
                if ((bool)mo["IPEnabled"])
                {
                    macAddress = mo["MacAddress"].ToString();
                    break;
                }

                // Adapters that are passed over are disposed before the loop moves on.
                mo.Dispose();
            }
            return macAddress;
        }

        public static IpInfor GetIp()
        {

            string json = GetMsgByHttp(API_URL);
            if (!string.IsNullOrEmpty(json))
            {
                return ConvertJsonToObject(json);
            }
            // Null means either that the request produced no text or that the text could not be
            // parsed.
            return null;
        }

        private static string GetMsgByHttp(string url)
        {
            HttpWebRequest req = null;
            HttpWebResponse rsp = null;
            StreamReader reader = null;
            string json = string.Empty;
            // Any network or read failure is swallowed, so callers get an empty string instead of
            // an exception.
            try
            {
                req = (HttpWebRequest)WebRequest.Create(url);
                rsp = (HttpWebResponse)req.GetResponse();
                reader = new StreamReader(rsp.GetResponseStream(), Encoding.GetEncoding("utf-8"));
                json = reader.ReadToEnd();
            }
            catch (Exception)
            {

            }
            finally
            {
                // The reader is closed before the response whose stream it wraps.
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                if (rsp != null)
                {
                    rsp.Close();
                    rsp = null;
                }
            }
            return json;
        }

        private static IpInfor ConvertJsonToObject(string js)
        {
            // Everything after the first '=' is treated as JSON; for a reply like x = {"a":1}; the
            // text passed on is {"a":1} with the trailing semicolon blanked to a space. Without an
            // '=' sign, or on a deserialization error, the result is null.
            int index = js.IndexOf('=');
            if (index > -1)
            {
                try
                {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<IpInfor>(js.Substring(index + 1).Replace(';', ' '));
                }
                catch (Exception)
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
    }
}
