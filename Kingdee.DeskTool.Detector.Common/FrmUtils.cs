/*
 * Forces a full garbage collection and waits for finalizers. Then, on Windows NT platforms, it
 * passes -1 for both sizes to SetProcessWorkingSetSize, which asks the system to trim the current
 * process's working set.
 */
using System;
using System.Runtime.InteropServices;
namespace Kingdee.DeskTool.Detector.Common
{
    public class FrmUtils
    {
        [DllImport("kernel32.dll")]
        public static extern int SetProcessWorkingSetSize(IntPtr process, int minSize, int maxSize);
        public static void ClearMemory()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using (System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess())
                {
                    SetProcessWorkingSetSize(process.Handle, -1, -1);
                }
            }
        }
    }
}
