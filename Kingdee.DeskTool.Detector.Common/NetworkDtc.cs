/*
 * Nine MSDTC network-access options as symbolic names, so callers pass a member instead of a
 * registry key string.
 */
namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// MSDTC网络访问设置，ComplusHelper.GetDtcKeyName给出其注册表键名
    /// </summary>
    public enum NetworkDtc
    {
        Access,
        AccessAdmin,
        AccessClients,
        AccessInbound,
        AccessOutbound,
        AccessTip,
        AccessTransactions,
        DomainControllerState,
        XaTransactions,
    }
}
