/*
 * Returns the Windows Forms application's startup folder or the current AppDomain's base
 * directory, both taken straight from the framework.
 */
using System;
using System.Windows.Forms;

namespace Kingdee.DeskTool.Detector.Common
{
    public class PathUtils
    {
        public static string StartUpPath()
        {
            return System.Windows.Forms.Application.StartupPath;
        }
        public static string BaseDirectory()
        {
            return System.AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
