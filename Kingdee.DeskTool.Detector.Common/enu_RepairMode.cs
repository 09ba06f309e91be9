/*
 * Repair modes a detector sets in Check and the host reads to decide whether to call Repair; the
 * detectors shown use No, ResetOS, Guid, Server and NotSupport.
 */
namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// 修复模式：每个检测插件在Check后给出的修复方式
    /// </summary>
    public enum enu_RepairMode
    {
        Local,
        RemoteHelper,
        NoRapair,
        No,
        Guid,
        ResetOS,
        NoToDo,
        CanNotToDo,
        ToDo,
        NotSupport,
        Server,
        NoNeedRepair,
        NeedRepair,
        UnRepairable,
        RepairModeAfter,
        NoRepair,
        ManualModeAfter,
        FORBID_REPAIR,
        SELECT_TO_REPAIR,
        ONE_TO_REPAIR,
        None,
        Manual,
    }
}
