/*
 * Reads a registry value as a string, looking in the current user's hive before the local
 * machine's.
 */
using Microsoft.Win32;
namespace norlatec.iKeyHelper
{
    /// <summary>
    /// 注册表相关方法
    /// </summary>
    public class RegUtil
    {
        /// <summary>
        /// 读取注册表值,先HKEY_CURRENT_USER,后HKEY_LOCAL_MACHINE
        /// </summary>
        /// <param name="subKey">子键</param>
        /// <param name="valueName">值名称</param>
        /// <returns>都没有则返回null</returns>
        public string Get_HKCU_HKLM_Value(string subKey, string valueName)
        {
            string strValue = GetValue(Registry.CurrentUser, subKey, valueName);
            // A value under HKEY_CURRENT_USER hides the same value under HKEY_LOCAL_MACHINE.
            if (strValue == null)
            {
                strValue = GetValue(Registry.LocalMachine, subKey, valueName);
            }
            return strValue;
        }

        private static string GetValue(RegistryKey root, string subKey, string valueName)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                object objValue = key == null ? null : key.GetValue(valueName);
                // A missing subkey or value gives null; any other type is turned to text with
                // ToString, so a DWORD 5 gives "5".
                return objValue == null ? null : objValue.ToString();
            }
        }
    }
}
