namespace Kingdee.DeskTool.Detector.Common
{
    /// <summary>
    /// Shared file, folder and colour names plus configuration key names. A renamed key no longer
    /// matches settings stored under the old name.
    /// </summary>
    public class DeskTopConstValue
    {
        /// <summary>
        /// 默认换肤图片
        /// </summary>
        public const string DEFAULT_SKIN_PIC = "Skin.jpg";

        /// <summary>
        /// 默认Skin文件夹
        /// </summary>
        public const string DEFAULT_THEMES_FOLD = "Themes";

        /// <summary>
        /// 默认升级文件夹
        /// </summary>
        public const string DEFAULT_TEMP_FOLD = "Temp";

        /// <summary>
        /// 默认八核文件名
        /// </summary>
        public const string DEFAULT_SKIN = "default";

        /// <summary>
        /// 默认八核Skin文件名
        /// </summary>
        public const string DEFAULT_SKIN_FILE = "default.dll";

        /// <summary>
        /// 默认的底色
        /// </summary>
        public const string DEFAULT_BOTTOMCOLOR = "#05253e";

        /// <summary>
        /// 默认的框架色
        /// </summary>
        public const string DEFAULT_FRAMECOLOR = "#05559a";

        /// <summary>
        /// 默认的新闻地址
        /// </summary>
        public const string DEFAULT_NEWSITEMURL = "http://service.example/attachment/links/default/NewsList.htm";

        /// <summary>
        /// 远程数据库名称
        /// </summary>
        public const string DB_NAME = "DeskTool.db3";

        /// <summary>
        /// 默认数据文件目录
        /// </summary>
        public const string DEFAULT_DB_FOLD = "DB";

        /// <summary>
        /// 默认日志目录
        /// </summary>
        public const string DEFAULT_LOG_FOLD = "SysLoger";

        /// <summary>
        /// 默认桌面后台配置文件
        /// </summary>
        public const string BW_DESKTOP_CONFIG_NAME = "BackgroudWorkService.dll.config";

        /// <summary>
        /// 默认桌面的配置文件
        /// </summary>
        public const string INITIAL_DESKTOP_CONFIG_NAME = "K3ServiceInitial.exe.config";

        /// <summary>
        /// 默认程序自动更新URL
        /// </summary>
        public const string DOWNLOAD_URL = "http://updates.example/k3serviceplatform/Service/";

        /// <summary>
        /// 前台图片更替图片
        /// </summary>
        public const string FRONT_ICONEX_IMAGE = "MouseDownBg.png";

        /// <summary>
        /// K10：顺邦财务（单机版）
        /// </summary>
        public const string KIS_FUWUSHANGCHENG_IMAGE = "scbtn_ljgm.png";

        /// <summary>
        /// K3标准企业管理系统
        /// </summary>
        public const string K3_FUWUSHANGCHENG_IMAGE = "scbtn_gmyx.png";

        /// <summary>
        /// 程序升级更新的方式
        /// </summary>
        public const string CONFIG_UPDATESTYLE = "UpdateStyle";

        /// <summary>
        /// 当前使用的皮肤名
        /// </summary>
        public const string CONFIG_CURRENTSKIN = "CurrentSkin";

        /// <summary>
        ///消息接收配置名称
        /// </summary>
        public const string CONFIG_ISRECEIVE = "IsReceive";

        /// <summary>
        /// 桌面系统的版本
        /// </summary>
        public const string CONFIG_SYSVERSION = "sysVersion";

        /// <summary>
        /// ip 地区名称
        /// </summary>
        public const string CONFIG_IPNAME = "IPName";

        /// <summary>
        /// ip地区ID
        /// </summary>
        public const string CONFIG_IPID = "IPID";
        /// <summary>
        /// Key for the IP area code, kept next to IPName and IPID.
        /// </summary>
        public const string CONFIG_IPCODE = "IPCode";

        /// <summary>
        /// 桌面版的序列号
        /// </summary>
        public const string CONFIG_SERIALNUMBER = "SerialNumber";

        /// <summary>
        /// 配置是否已经初始化过
        /// </summary>
        public const string CONFIG_ISINITIALS = "IsInitials";

        /// <summary>
        /// 配置当前的边框色
        /// </summary>
        public const string CONFIG_CURRENTFRAMECOLOR = "CurrentFrameColor";

        /// <summary>
        /// 配置当前的底色
        /// </summary>
        public const string CONFIG_CURRENTBOTTOMCOLOR = "CurrentBottomColor";

        /// <summary>
        /// 配置当前的新闻url
        /// </summary>
        public const string CONFIG_CURRENTNEWSITEMURL = "CurrentNewsItemUrl";

        /// <summary>
        /// //客户的IMID
        /// </summary>
        public const string CONFIG_IMID = "IMID";
    }
}
