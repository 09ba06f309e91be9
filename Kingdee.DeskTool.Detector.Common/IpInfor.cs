/*
 * Carries an IP address, a region code and a region name, and each getter returns a fixed fallback
 * whenever its backing field is null or empty.
 */
namespace Kingdee.DeskTool.Detector.Common
{
    public class IpInfor
    {
        private string _cip;
        public string Cip
        {
            get
            {
                // Setting a property to null or an empty string does not clear it: the getter
                // returns the fallback again, so callers never see an empty value.
                if (string.IsNullOrEmpty(_cip))
                {
                    return "203.0.113.10";
                }
                else
                {
                    return _cip;
                }
            }
            set
            {
                _cip = value;
            }
        }

        private string _cid;
        public string Cid
        {
            get
            {
                if (string.IsNullOrEmpty(_cid))
                {
                    return "440300"; //深圳
                }
                else
                {
                    return _cid;
                }
            }
            set
            {
                _cid = value;
            }
        }

        private string _cname;
        public string Cname
        {
            get
            {
                if (string.IsNullOrEmpty(_cname))
                {
                    return "广东省深圳市";
                }
                else
                {
                    return _cname;
                }
            }
            set
            {
                _cname = value;
            }
        }
    }
}
