namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// .NET Framework版本
    /// </summary>
    public enum FrameworkVersion
    {
        V11,
        V20,
        Version_11 = V11,
        Version_20 = V20,
        v2_0_50727 = V20,
    }
}
