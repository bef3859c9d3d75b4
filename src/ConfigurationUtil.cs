/*
 * Reads the helper's settings from appSettings, one static method per key, with no defaults or
 * caching.
 */
using System.Configuration;
namespace norlatec.iKeyHelper
{
    /// <summary>
    /// 读取appSettings配置
    /// </summary>
    public class ConfigurationUtil
    {
        /// <summary>
        /// 受支持的浏览器,多个以逗号分隔,如 Chrome 49+
        /// </summary>
        public static string[] GetSupportedBrowser()
        {
            // Splits on commas only, so spaces after a comma stay in the entries; a missing key
            // gives null from AppSettings, and Split then throws NullReferenceException.
            return ConfigurationManager.AppSettings["SupportedBrowser"].Split(',');
        }

        /// <summary>
        /// 护U服务名称
        /// </summary>
        public static string GetIKeyServerName()
        {
            // Gives null when the key is absent.
            return ConfigurationManager.AppSettings["IKeyServerName"];
        }

        /// <summary>
        /// 护U主程序进程名称
        /// </summary>
        public static string GetIKeyProcessName()
        {
            return ConfigurationManager.AppSettings["IKeyProcessName"];
        }

        /// <summary>
        /// wsshelpername域名
        /// </summary>
        public static string GetWssHostName()
        {
            return ConfigurationManager.AppSettings["WssHostName"];
        }
    }
}
