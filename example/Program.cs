/*
 * Runs one helper call per command-line command. The first argument picks a case, which calls
 * methods of IKeyUtil, NetUtil, Browser or the static MD5Util and prints each result on its own
 * line. Both utility objects are built before the switch, whatever the command. A missing or
 * unknown command prints the usage line.
 */
using System;
using norlatec.iKeyHelper;

namespace iKeyHelper.Example
{
    /// <summary>
    /// 调用示例: 每个命令调用一个方法,每行打印一个返回值
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            // No arguments gives an empty command, which only the default case matches.
            string strCommand = args.Length > 0 ? args[0] : "";
            IKeyUtil ikeyUtil = new IKeyUtil();
            NetUtil netUtil = new NetUtil();
            switch (strCommand)
            {
                case "browser":
                    // Needs NAME and VERSION as the second and third arguments, which are read by
                    // index without a count check.
                    Console.WriteLine(new Browser { Name = args[1], Version = args[2] }.IsSupport());
                    break;
                case "installed":
                    Console.WriteLine(ikeyUtil.IsIKeyInstalled());
                    Console.WriteLine(ikeyUtil.GetInstallerVersion());
                    break;
                case "status":
                    Console.WriteLine(ikeyUtil.IsServiceStatusOK());
                    break;
                case "restart":
                    // Reinstall is asked for only when the second argument is exactly "reinstall";
                    // any other value, or none, passes false.
                    Console.WriteLine(ikeyUtil.RestartServer(args.Length > 1 && args[1] == "reinstall"));
                    break;
                case "fixdns":
                    Console.WriteLine(netUtil.FixDNS());
                    break;
                case "dns":
                    Console.WriteLine(netUtil.WssHostNameDNS());
                    break;
                case "ssl":
                    Console.WriteLine(netUtil.SocketWithSSLCheck());
                    break;
                case "port":
                    // With a number this checks that port, and int.Parse throws on text that isn't
                    // an integer; without one it prints the first free port.
                    if (args.Length > 1)
                    { Console.WriteLine(netUtil.CheckPortAvailable(int.Parse(args[1]))); }
                    else
                    { Console.WriteLine(netUtil.GetFirstAvailablePort()); }
                    break;
                case "card":
                    Console.WriteLine(MD5Util.CanOpenCard());
                    Console.WriteLine(MD5Util.GetLocalCardVersion());
                    Console.WriteLine(MD5Util.CanCloseCard());
                    break;
                case "md5":
                    Console.WriteLine(MD5Util.GetMD5Str(args[1]));
                    break;
                case "filemd5":
                    Console.WriteLine(MD5Util.GetLocalMD5Str(args[1]));
                    break;
                case "unzip":
                    Console.WriteLine(MD5Util.ExtractZipFile(args[1], args[2]));
                    break;
                default:
                    Console.WriteLine("commands: browser NAME VERSION | installed | status | restart [reinstall] | fixdns | dns"
                        + " | ssl | port [N] | card | md5 TEXT | filemd5 LIST | unzip ZIP DIR");
                    break;
            }
        }
    }
}
