/*
 * Wraps a native device library and a few file helpers. Three P/Invoke calls into SPSecureAPI.dll
 * set up and clear the device environment and read the library version. GetMD5Str hashes a string
 * to lowercase hex, GetLocalMD5Str hashes a list of system files together with their actual sizes
 * through GetMD5Str, and ExtractZipFile unpacks a zip archive. All members are static and share no
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
namespace norlatec.iKeyHelper
{
    /// <summary>
    /// MD5相关方法
    /// </summary>
    internal class MD5Util
    {
        #region API

        /// <summary>
        /// 初始化设置
        /// </summary>
        /// <returns>0则成功,否则错误</returns>
        [DllImport("SPSecureAPI.dll", EntryPoint = "SpcInitEnvEx")]
        public static extern uint SpcInitEnvEx();

        /// <summary>
        ///  清除环境, 成功返回0, 否则其他错误
        /// </summary>
        /// <returns></returns>
        [DllImport("SPSecureAPI.dll", EntryPoint = "SpcClearEnv")]
        public static extern uint SpcClearEnv();

        /// <summary>
        /// 获取版本
        /// </summary>
        /// <param name="sb"></param>
        [DllImport("SPSecureAPI.dll", EntryPoint = "SpcGetModuleVer")]
        public static extern void SpcGetModuleVer(StringBuilder sb);

        #endregion

        /// <summary>
        /// 测试是否能开启身份多应用设备
        /// </summary>
        public static bool CanOpenCard()
        {
            // A native return of 0 means success. Any other code gives false, and the code itself
            // is not kept. CanCloseCard calls SpcClearEnv, the matching cleanup for the
            // environment set up here.
            return SpcInitEnvEx() == 0;
        }

        /// <summary>
        /// 测试是否能关闭身份多应用设备
        /// </summary>
        public static bool CanCloseCard()
        {
            return SpcClearEnv() == 0;
        }

        /// <summary>
        /// 获取动态库版本
        /// </summary>
        public static string GetLocalCardVersion()
        {
            StringBuilder sb = new StringBuilder();
            SpcGetModuleVer(sb);
            // Only the first three characters of what the native call writes are kept. A shorter
            // result makes Substring throw ArgumentOutOfRangeException.
            return sb.ToString().Substring(0, 3);
        }

        /// <summary>
        /// 获取字符串MD5
        /// </summary>
        /// <param name="input">输入值</param>
        /// <returns>MD5加密串</returns>
        public static string GetMD5Str(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            MD5 md5 = new MD5CryptoServiceProvider();
            // Each char is cast to one byte, which keeps only its low 8 bits. For ASCII text this
            // matches an ASCII encoding of the string.
            char[] array = input.ToCharArray();
            byte[] bits = new byte[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                bits[i] = (byte)array[i];
            }
            byte[] hash = md5.ComputeHash(bits);
            StringBuilder strRet = new StringBuilder();
            // The 16-byte MD5 hash becomes 32 lowercase hex characters, two per byte through the
            // "x2" format.
            for (int i = 0; i < hash.Length; i++)
            {
                strRet.Append(hash[i].ToString("x2"));
            }
            return strRet.ToString();
        }

        /// <summary>
        /// 获取文件的MD5值
        /// </summary>
        /// <param name="input">文件名#文件大小，多个文件以@分隔，如WSSHELPER.dll#278016@........</param>
        /// <returns>MD5加密串</returns>
        public static string GetLocalMD5Str(String input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }
            string[] files = input.Split('@');
            List<string> filesList=new List<string>(files);
            // Each entry's given size is replaced with the real file length, so "WSSHELPER.dll#0"
            // for a 278016-byte file becomes "WSSHELPER.dll#278016" before hashing. The result
            // therefore depends only on the names, their order and the real sizes. An entry
            // without '#' makes eachFile[1] throw.
            for (int i = 0; i < filesList.Count; i++)
            {
                string[] eachFile = filesList[i].Split('#');
                FileInfo fi = null;
                string fil = @"C:\Windows\System32\" + eachFile[0];
                //System32文件夹由于遇到wow64文件重定向的情况
                //已安装在64位系统的32位动态库文件需要指定SysWOW64文件夹，而非System32
                if (File.Exists(fil))
                {
                    fi = new FileInfo(fil);
                }
                else
                {
                    fil = @"C:\Windows\SysWOW64\" + eachFile[0];
                    fi = new FileInfo(fil);
                }
                // A file found in neither folder makes the whole result an empty string, the same
                // as for empty input.
                if (fi.Exists)
                {
                    eachFile[1] = fi.Length + "";
                    filesList[i] = string.Join("#", eachFile);
                }
                else
                {
                    return string.Empty;
                }
            }
            string strRet = GetMD5Str(string.Join("@", filesList.ToArray()));
            return strRet;
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="srcPath">源路径</param>
        /// <param name="targetPath">目标路径</param>
        /// <returns>成功则返回true</returns>
        public static bool ExtractZipFile(string srcPath, string targetPath)
        {
            if (!File.Exists(srcPath))
            { return false; }
            try
            {
                // Existing files in targetPath are overwritten without prompting. Any exception
                // while opening or extracting becomes false.
                using (Ionic.Zip.ZipFile zipFile = new Ionic.Zip.ZipFile(srcPath))
                {
                    zipFile.ExtractAll(targetPath, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
