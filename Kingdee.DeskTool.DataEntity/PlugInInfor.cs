/*
 * Holds one plug-in's descriptive and usage data as plain settable properties, each reading and
 * writing only its own private field with no validation, conversion or events. Nothing here loads,
 * checks or links plug-ins, so callers fill an instance and read it back in any order. An instance
 * created without setting anything has null strings, zero integers and false flags.
 */
namespace Kingdee.DeskTool.DataEntity
{
    public class PlugInInfor
    {
        private string _plugInId;
        public string PlugInId
        {
            get { return _plugInId; }
            set { _plugInId = value; }
        }

        private string _pluginName;
        public string PluginName
        {
            get { return _pluginName; }
            set { _pluginName = value; }
        }

        private string _showName;
        public string ShowName
        {
            get { return _showName; }
            set { _showName = value; }
        }

        private int _pluginType;
        public int PluginType
        {
            get { return _pluginType; }
            set { _pluginType = value; }
        }
        /// <summary>
        /// ParentId is a string while GroupId below is an int; the two are stored separately, and
        /// nothing here ties one to the other or checks that a parent exists.
        /// </summary>
        private string _parentId;
        public string ParentId
        {
            get { return _parentId; }
            set { _parentId = value; }
        }
        private string _pluginIcon;
        public string PluginIcon
        {
            get { return _pluginIcon; }
            set { _pluginIcon = value; }
        }
        private string _pluginVersion;
        public string PluginVersion
        {
            get { return _pluginVersion; }
            set { _pluginVersion = value; }
        }
        private string _pluginAuthor;
        public string PluginAuthor
        {
            get { return _pluginAuthor; }
            set { _pluginAuthor = value; }
        }
        /// <summary>
        /// The class name and DLL name are kept as raw strings; nothing in this class resolves,
        /// loads or verifies them, so empty or mismatched values pass through unchanged.
        /// </summary>
        private string _pluginClassName;
        public string PluginClassName
        {
            get { return _pluginClassName; }
            set { _pluginClassName = value; }
        }
        private string _pluginDllName;
        public string PluginDllName
        {
            get { return _pluginDllName; }
            set { _pluginDllName = value; }
        }
        private string _pluginArg;
        public string PluginArg
        {
            get { return _pluginArg; }
            set { _pluginArg = value; }
        }
        /// <summary>
        /// Width and height accept any int, including zero or negative values, since no bounds are
        /// enforced.
        /// </summary>
        private int _frmWidth;
        public int FrmWidth
        {
            get { return _frmWidth; }
            set { _frmWidth = value; }
        }
        private int _frmHeight;
        public int FrmHeight
        {
            get { return _frmHeight; }
            set { _frmHeight = value; }
        }
        private bool _isFree;
        public bool IsFree
        {
            get { return _isFree; }
            set { _isFree = value; }
        }
        private bool _isInUse;
        public bool IsInUse
        {
            get { return _isInUse; }
            set { _isInUse = value; }
        }
        private int _groupId;
        public int GroupId
        {
            get { return _groupId; }
            set { _groupId = value; }
        }
        /// <summary>
        /// The counters are ordinary settable ints with no increment helper, so a caller that
        /// counts must read, add and write back itself.
        /// </summary>
        private int _commentCount;
        public int CommentCount
        {
            get { return _commentCount; }
            set { _commentCount = value; }
        }
        private int _useCount;
        public int UseCount
        {
            get { return _useCount; }
            set { _useCount = value; }
        }
        /// <summary>
        /// The creation date is held as text rather than a DateTime, so its format is whatever the
        /// setter supplied and no parsing takes place.
        /// </summary>
        private string _createDate;
        public string CreateDate
        {
            get { return _createDate; }
            set { _createDate = value; }
        }
    }
}
