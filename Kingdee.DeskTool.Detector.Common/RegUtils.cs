/*
 * Adds and removes program entries under the machine-wide Run key in LocalMachine, so writing
 * needs write access to that hive.
 */
using System;
using System.IO;
namespace Kingdee.DeskTool.Detector.Common
{
    public class RegUtils
    {
        /// <summary>
        /// 设置自启动
        /// </summary>
        /// <param name="name">自己起的任意名称，如WebStatus</param>
        /// <param name="fileName">.exe文件名，一般为Application.ExecutablePath.ToString() ，该属性会返回Debug或者Release编译所对应的.exe文件路径,如c:\\test.exe</param>
        /// <param name="isAutoRun">是否自动启动或关闭,输入true或者false</param>
        public static void SetAutoRun(string name, string fileName, bool isAutoRun)
        {
            Microsoft.Win32.RegistryKey hklm = null;
            try
            {
                // If fileName does not exist on disk, the method returns without touching the
                // registry.
                if (!File.Exists(fileName))
                {
                    return;
                }
                hklm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                // If the Run key cannot be opened it is created, so SetValue has a key to write
                // to.
                if (hklm == null)
                {
                    hklm = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
                }
                // Only a true isAutoRun writes the entry, replacing any value of the same name;
                // false leaves the registry as it is.
                if (isAutoRun)
                {
                    hklm.SetValue(name, fileName);
                }
            }
            catch (System.Exception ex)
            {
                // The rethrown Exception carries the original's full text, stack trace included,
                // but not the original as inner exception.
                throw new Exception(ex.ToString());
            }
            finally
            {
                if (hklm != null)
                {
                    hklm.Close();
                }
            }
        }

        public static void DeleteKey(string keyName)
        {
            Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
            Microsoft.Win32.RegistryKey key = localMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            try
            {
                string[] names = key.GetValueNames();
                foreach (string n in names)
                {
                    // Names match case-insensitively, so keyName "webstatus" also deletes
                    // "WebStatus". Any exception in the loop is swallowed, and the key is still
                    // closed.
                    if (n.ToUpper() == keyName.ToUpper())
                    {
                        key.DeleteValue(n, false);

                    }
                }

            }
            catch
            {

            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
        }
    }
}
