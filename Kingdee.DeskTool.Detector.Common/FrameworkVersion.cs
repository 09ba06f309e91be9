namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// .NET Framework版本
    /// </summary>
    public enum FrameworkVersion
    {
        V11,
        V20,
    }
}
