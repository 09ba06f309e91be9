/*
 * Flags enum of directory access rights; its values can be combined with bitwise OR.
 */
using System;

namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// 目录访问权限，取值为Windows的文件访问掩码
    /// </summary>
    [Flags]
    public enum AccessPrivileges
    {
        ListDirectory = 1,
        Write = 278,
        ReadAndExecute = 131241,
        FullControl = 2032127,
    }
}
