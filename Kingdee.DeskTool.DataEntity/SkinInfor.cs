/*
 * Carries one skin's display settings (name, picture, tip text, colours, scroll address,
 * description, size and sort position) as plain get/set properties over private fields with no
 * checks. Unset text properties stay null and unset numbers stay zero.
 */
namespace Kingdee.DeskTool.DataEntity
{
    /// <summary>
    /// 皮肤信息
    /// </summary>
    public class SkinInfor
    {
        private int _skinId;

        public int SkinId
        {
            get { return _skinId; }
            set { _skinId = value; }
        }
        private string _skinName;

        public string SkinName
        {
            get { return _skinName; }
            set { _skinName = value; }
        }

        private string _skinPic;

        public string SkinPic
        {
            get { return _skinPic; }
            set { _skinPic = value; }
        }
        private string _skinTipText;

        public string skinTipText
        {
            get { return _skinTipText; }
            set { _skinTipText = value; }
        }
        /// <summary>
        /// Both colours are kept as strings; nothing here parses them, so their format is fixed
        /// only by whoever sets and reads them.
        /// </summary>
        private string _frameColor;

        public string FrameColor
        {
            get { return _frameColor; }
            set { _frameColor = value; }
        }
        private string _backColor;

        public string BackColor
        {
            get { return _backColor; }
            set { _backColor = value; }
        }
        private string _scrollUrl;

        public string ScrollUrl
        {
            get { return _scrollUrl; }
            set { _scrollUrl = value; }
        }
        private string _skinDesc;

        public string SkinDesc
        {
            get { return _skinDesc; }
            set { _skinDesc = value; }
        }
        /// <summary>
        /// Width and height take any int, with no lower bound and no link to the picture's real
        /// size.
        /// </summary>
        private int _skinWidth;

        public int SkinWidth
        {
            get { return _skinWidth; }
            set { _skinWidth = value; }
        }
        private int skinHeight;

        public int SkinHeight
        {
            get { return skinHeight; }
            set { skinHeight = value; }
        }

        /// <summary>
        /// SortID is only stored; nothing in the class sorts instances or keeps the values unique.
        /// </summary>
        private int sortID;

        public int SortID
        {
            get { return sortID; }
            set { sortID = value; }
        }

    }
}
