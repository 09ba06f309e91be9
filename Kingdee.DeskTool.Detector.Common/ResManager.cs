namespace Kingdee.K3
{
    /// <summary>
    /// 子系统
    /// </summary>
    public enum SubSystemType
    {
        CLOUD,
        GJ,
        SYS,
        BOS,
        SETUP,
        WEB,
        ADVANCE,
        FORM,
    }

    /// <summary>
    /// 多语言资源。The texts are given in plain form, so the given text is the text shown.
    /// </summary>
    public class ResManager
    {
        public static string LoadKDString(string text, string id, SubSystemType subSystem)
        {
            return text;
        }

        public static string LoadKDString(string text, string id, SubSystemType subSystem, object[] args)
        {
            return text;
        }
    }
}
