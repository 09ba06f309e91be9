namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// 检测插件：宿主创建插件，调用Check，读取RepairMode，需要时调用Repair
    /// </summary>
    public interface IDetector
    {
        /// <summary>
        /// 检测
        /// </summary>
        CheckInfo Check();

        /// <summary>
        /// 修复
        /// </summary>
        RepairInfo Repair();

        /// <summary>
        /// 修复模式，由最近一次Check设置
        /// </summary>
        enu_RepairMode RepairMode { get; }
    }
}
