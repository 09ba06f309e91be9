/*
 * Checks whether the configured target machine is listed as a trusted site for the current user in
 * the Internet Settings zone map, and adds it when it is not. A dotted IPv4 address is looked for
 * under ZoneMap\Ranges and also under ZoneMap\Domains; any other name only under Domains. An entry
 * counts as trusted when its "http" or "*" value is 2, the Trusted Sites zone. Repair repeats the
 * address test on ConfigInfo.MachineName and writes either a Ranges or a Domains entry with http
 * set to 2.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Kingdee.K3;
using Kingdee.DeskTool.Detector.Common;

namespace Kingdee.DeskTool.Detector.IIS
{
	public class TrustDomainDetector : IDetector
    {
        string m_dnsName = "";
        string m_ipAddress = "";
        enu_RepairMode m_repairMode ;

        #region IDetector 成员

        public CheckInfo Check()
        {
            CheckInfo objCheckInfo = new CheckInfo();
            try
            {
                string strMachine = ConfigInfo.MachineName;
                bool blnIsTrusted = false;
                if (IsIPAddress(strMachine))
                {
                    m_ipAddress = strMachine;
                    // An address may also have been stored as a Domains key, so both maps are
                    // tried. The Ranges test runs first, and the Domains test is skipped when it
                    // succeeds.
                    blnIsTrusted = IsIPTrusted(m_ipAddress) || IsDnsNameTrusted(m_ipAddress);
                }
                else
                {
                    m_dnsName = strMachine;
                    blnIsTrusted = IsDnsNameTrusted(m_dnsName);
                }
                if (blnIsTrusted)
                {
                    objCheckInfo.Message.Add(string.Format(ResManager.LoadKDString("[{0}]是本机的可信站点。", "013004050841", SubSystemType.SETUP), strMachine));
                    m_repairMode = enu_RepairMode.NoNeedRepair;   
                }   
                else 
                {
                    objCheckInfo.Message.Add(string.Format(ResManager.LoadKDString("[{0}]不是本机的可信站点。", "013004050842", SubSystemType.SETUP), strMachine));
                    m_repairMode = enu_RepairMode.NeedRepair;       
                }

                 objCheckInfo.CheckStatus = true;
            }
            catch (Exception ex)
            {
                objCheckInfo.Message.Add(ResManager.LoadKDString("检测信任站点失败。", "013004050843", SubSystemType.SETUP));
                objCheckInfo.ErrorMessage = ex.Message;
                objCheckInfo.CheckStatus = false;  
            }

            return objCheckInfo;
        }

        public RepairInfo Repair()
        {
            RepairInfo objRepairInfo = new RepairInfo();
            try
            {
                RegistryKey objUserKey = null;
                RegistryKey objSubKey  = null;

                string strMachine = ConfigInfo.MachineName;
                if (IsIPAddress(strMachine))
                {
                    // The key is opened writable under HKEY_CURRENT_USER. If the Ranges key is
                    // absent, the call returns null and the next line throws, which the catch
                    // reports as a failed repair.
                    objUserKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Ranges",true);

                    string[] subKeys = objUserKey.GetSubKeyNames();
                    List<string> listKey = new List<string>(subKeys);
                    string rangeKey = "Range1";

                    // This finds the first unused RangeN name. With Range1 and Range2 present, the
                    // loop probes Range1, Range2 and then Range3, which is missing, and uses
                    // Range3. With no subkeys at all, Range1 is used without probing.
                    int i = 1;
                    if (listKey.Count > 0)
                    {
                        while (objUserKey.OpenSubKey(rangeKey) != null)
                        {
                            i++;
                            rangeKey = "Range" + i.ToString();
                        }
                    }

                    using (objSubKey = objUserKey.CreateSubKey(rangeKey))
                    {
                        if (objSubKey != null)
                        {
                            // ":Range" holds the address, and http = 2 places it in the Trusted
                            // Sites zone; these are the same values that IsIPTrusted looks for.
                            objSubKey.SetValue(":Range", strMachine, RegistryValueKind.String);
                            objSubKey.SetValue("http", 2, RegistryValueKind.DWord);
                        }
                    }
                    
                }
                else
                {
                    objUserKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Domains",true);
                    // The machine name becomes a direct subkey of Domains, which is the only
                    // layout that IsDnsNameTrusted matches.
                    using (objSubKey = objUserKey.CreateSubKey(strMachine))
                    {
                        if (objSubKey != null)
                        {
                            objSubKey.SetValue("http", 2, RegistryValueKind.DWord); 
                        }
                    }
                }
                // The using blocks have already closed the subkey; only the parent key is still
                // open here.
                if (objUserKey != null)
                {
                    objUserKey.Close();
                    objUserKey = null;
                }

                objRepairInfo.Message.Add(string.Format(ResManager.LoadKDString("对本机添加可信站点[{0}]成功。", "013004050844", SubSystemType.SETUP), strMachine));
                objRepairInfo.RepairStatus = true;   
            }
            catch (Exception ex)
            {
                objRepairInfo.Message.Add(ResManager.LoadKDString("设置信任站点失败。", "013004050845", SubSystemType.SETUP));
                objRepairInfo.ErrorMessage = ex.Message;
                objRepairInfo.RepairStatus = false;
            }

            return objRepairInfo;      
        }

        public enu_RepairMode RepairMode
        {
            get { return m_repairMode; }
        }

        #endregion

        private bool IsIPAddress(string ipAddress)
        {
            Regex objRegex = new Regex(@"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$", RegexOptions.IgnoreCase);   
            return objRegex.Match(ipAddress).Success;
        }

        private bool IsIPTrusted(String ipAddress)
        {
            bool blnResult =false;
            RegistryKey objUserKey=null;
            RegistryKey objSubKey=null;

            // The key is opened read-only, and a missing Ranges key simply means the address is
            // not trusted.
            objUserKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Ranges");
            if (objUserKey != null)
            {
                string[] subKeyNames = objUserKey.GetSubKeyNames();
                foreach (string keyName in subKeyNames)
                {
                    objSubKey = objUserKey.OpenSubKey(keyName);
                    // The first range whose ":Range" equals the address exactly decides the
                    // result, trusted or not, and later ranges are not examined. Missing values
                    // default to "" and 0.
                    if (objSubKey.GetValue(":Range", "").ToString() == ipAddress)
                    {
                        if (Convert.ToInt32(objSubKey.GetValue("http", 0)) == 2 ||
                            Convert.ToInt32(objSubKey.GetValue("*", 0)) == 2)
                        {
                            blnResult = true;
                            break;
                        }
                        else
                        {
                            break;
                        }
                    }
                    objSubKey.Close();
                    objSubKey = null;
                }
                // Only a subkey that ended the loop with break is still open.
                if (objSubKey != null)
                {
                    objSubKey.Close();
                }
                objUserKey.Close();
                objUserKey = null;
            }

            return blnResult;
        }

        private bool IsDnsNameTrusted(string dnsName)
        {
            bool blnResult =false;
            RegistryKey objUserKey = null;
            RegistryKey objSubKey=null;

            objUserKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Domains");
            if (objUserKey != null)
            {
                string[] subKeyNames = objUserKey.GetSubKeyNames();
                foreach (string keyName in subKeyNames)
                {
                    // Key names are compared without regard to case and only at the first level,
                    // so the name must be stored whole as one subkey. The first match decides, and
                    // only that subkey is ever opened.
                    if (string.Compare(keyName, dnsName, true) == 0)
                    {
                        objSubKey = objUserKey.OpenSubKey(keyName);
                        if (Convert.ToInt32(objSubKey.GetValue("http", 0)) == 2 ||
                            Convert.ToInt32(objSubKey.GetValue("*", 0)) == 2)
                        {
                            blnResult = true;
                            break;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                if (objSubKey != null)
                {
                    objSubKey.Close();
                }
                objUserKey.Close();
                objUserKey = null;
            }

            return blnResult;
        }
    }
}
