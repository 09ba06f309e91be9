/*
 * Holds one installed product's registration details as four plain string properties: version,
 * install path, display name and product type. Nothing is checked, and unset values stay null. The
 * class only carries data for other code to fill in and read.
 */
using System;

namespace Kingdee.DeskTool.Detector.Common.Reg
{
   public class RegEntity
    {
        /// <summary>
        /// The backing fields are read and written only through their matching properties.
        /// </summary>
        private string version;

       /// <summary>
       /// 版本号
       /// </summary>
        public string Version
        {
            get { return version; }
            set { version = value; }
        }
        private string path;

       /// <summary>
       /// 安装路径
       /// </summary>
        public string Path
        {
            get { return path; }
            set { path = value; }
        }
        private string displayName;

       /// <summary>
       /// 安装过后的名称
       /// </summary>
        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }
        private string productType;

       /// <summary>
       ///  产品类型
       /// </summary>
        public string ProductType
        {
            get { return productType; }
            set { productType = value; }
        }
    }
}
