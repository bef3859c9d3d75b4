/*
 * Holds a browser's name, version and path as plain properties, and decides whether this browser
 * is supported by checking the configured list of supported browsers. IsSupport scans that list in
 * order and answers from the first entry whose trimmed text starts with Name.
 */
using System;
namespace norlatec.iKeyHelper
{
    /// <summary>
    /// 浏览器
    /// </summary>
    public class Browser
    {
        /// <summary>
        /// IE浏览器
        /// </summary>
        public const string TYPE_IE = "IE";
        /// <summary>
        /// FireFox浏览器
        /// </summary>
        public const string TYPE_FIREFOX = "FireFox";
        /// <summary>
        /// Chrome浏览器
        /// </summary>
        public const string TYPE_CHROME = "Chrome";
        /// <summary>
        /// 360浏览器
        /// </summary>
        public const string TYPE_360 = "360";
        /// <summary>
        /// 搜狗浏览器
        /// </summary>
        public const string TYPE_SOGOU = "Sogou";
        private string name;
        private string version;
        private string path;

        /// <summary>
        /// 浏览器名称
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }

        /// <summary>
        /// 浏览器版本号
        /// </summary>
        public string Version
        {
            get
            {
                return version;
            }

            set
            {
                version = value;
            }
        }

        /// <summary>
        /// 浏览器路径
        /// </summary>
        public string Path
        {
            get
            {
                return path;
            }

            set
            {
                path = value;
            }
        }

        /// <summary>
        /// 是否为受支持的浏览器
        /// </summary>
        /// <returns></returns>
        public bool IsSupport()
        {
            string[] arrConfigBrowser = ConfigurationUtil.GetSupportedBrowser();
            foreach (string strBrowser in arrConfigBrowser)
            {
                string strBrowserName = strBrowser.Trim();
                if (strBrowserName.StartsWith(this.Name))
                {
                    // The entry must hold one separator character and then a version after the
                    // name. For entry "Chrome 49+" and Name "Chrome" this gives "49+". An entry
                    // equal to Name alone makes the length negative, and Substring throws.
                    string strMinVer = strBrowserName.Substring(this.Name.Length + 1, strBrowserName.Length - this.Name.Length - 1);
                    if (strMinVer.EndsWith("+"))
                    {
                        strMinVer = strMinVer.Substring(0, strMinVer.Length - 1);
                        while (strMinVer.Split('.').Length < 4)
                        { strMinVer += ".0"; }
                        return new System.Version(this.Version) >= new System.Version(strMinVer);
                    }
                    // Without a +, the entry is a prefix of the version. Entry "IE 11" accepts any
                    // Version starting with "11", such as "11.0.9600".
                    return this.Version.StartsWith(strMinVer);
                }
            }
            // Reached only when no entry starts with Name, because the first matching entry always
            // returns.
            return false;
        }
    }
}
