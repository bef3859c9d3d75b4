using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Configuration;

namespace norlatec.iKeyHelper
{
    [Serializable]
    public class NetUtil
    {
        /// <summary>
        /// Both delegate types match the signatures of ClientMethod and ServerMethod, so either
        /// side can be invoked through a delegate; the server side is invoked asynchronously.
        /// </summary>
        public delegate void ClientDelegate(int port);

        public delegate bool ServerDelegate(int port);

        /// <summary>
        /// 将wsshelpername解释到127.0.0.1上
        /// </summary>
        public bool FixDNS()
        {
            // Environment.SystemDirectory is the System32 folder, so the target file is
            // System32\drivers\etc\hosts.
            string strSysRoot = Environment.SystemDirectory;
            string strWssHostName = ConfigurationUtil.GetWssHostName();
            if (strWssHostName != null && strWssHostName.Trim().Length > 0)
            {
                try
                {
                    // Every successful call appends another line, even when the mapping is already
                    // there. Any write failure returns false.
                    File.AppendAllText(strSysRoot + @"\drivers\etc\hosts", "\r\n127.0.0.1        " + strWssHostName,
                        Encoding.ASCII);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// 测试wsshelpername域名解析是否正确
        /// </summary>
        /// <returns>0.0.0.0则表示wsshelpername域名未解析 其他则为解析的IP</returns>
        public string WssHostNameDNS()
        {
            string strHostname;
            strHostname = ConfigurationUtil.GetWssHostName();
            if (string.IsNullOrEmpty(strHostname))
            {
                return "0.0.0.0";
            }
            IPAddress[] IPs = null;
            try
            {
                IPs = Dns.GetHostAddresses(strHostname);
            }
            catch (Exception ex)
            {
                return null;
            }
            if ((IPs == null) || (IPs.Length == 0))
            {
                return null;
            }
            foreach (IPAddress ip in IPs)
            {
                //只记录IPv4 IPv6地址忽略
                if ((!ip.IsIPv6LinkLocal) && (!ip.IsIPv6SiteLocal))
                {
                    return ip.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// 检查SSL协议
        /// </summary>
        /// <returns>true：支持  false：不支持</returns>
        public bool SocketWithSSLCheck()
        {
            //1.查找可用端口
            int port = GetFirstAvailablePort();

            //2. 开启服务器线程
            ServerDelegate svrDelegate = new ServerDelegate(ServerMethod);
            // BeginInvoke runs ServerMethod on a thread-pool thread, and its result or exception
            // comes back only through EndInvoke below. A port of -1 from GetFirstAvailablePort
            // makes the client throw, so the check returns false.
            IAsyncResult svrIAR = svrDelegate.BeginInvoke(port, null, null);

            //3. 开启客户端
            System.Threading.Thread.Sleep(1000); //休眠一下
            // The 1 s pause only gives the listener time to start; if it has not started, the
            // client connect throws. A client exception, such as a failed handshake, is reported
            // as false.
            ClientDelegate clientDelegate = new ClientDelegate(ClientMethod);
            try
            {
                clientDelegate.Invoke(port);
            }
            catch (Exception)
            {
                return false;
            }

            //4. 等待服务器线程返回结果 
            while (!svrIAR.IsCompleted)
            {
                // The wait ends only when the server call completes, and a * is written to the
                // console for each second of waiting.
                Console.Write("*");
                System.Threading.Thread.Sleep(1000); //休眠一下
            }
            try
            {
                // EndInvoke rethrows any exception from ServerMethod, such as a certificate or
                // handshake failure, and that is reported as false.
                bool bRet = svrDelegate.EndInvoke(svrIAR);
                return bRet;
            }
            catch (Exception excep)
            {
                return false;
            }
        }

        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// 客户端连接线程方法
        /// </summary>
        /// <param name="port">服务器端口号</param>
        /// <returns></returns>
        private void ClientMethod(int port)
        {
            string hostname = "";
            if (string.IsNullOrEmpty(hostname))
            {
                hostname = "127.0.0.1";
            }
            // The client connects to loopback on the chosen port and passes that same address as
            // the target name to AuthenticateAsClient.
            using (TcpClient client = new TcpClient(hostname, port))
            {
                using (SslStream sslStream = new SslStream(client.GetStream(), false, ValidateServerCertificate, null))
                {
                    X509Certificate2Collection clientCertificates = new X509Certificate2Collection();
                    // eport.cer from the application base directory is offered as the client
                    // certificate. TLS is limited to SslProtocols.Tls, and revocation is not
                    // checked on this side.
                    X509Certificate2 cert =
                        new X509Certificate2(AppDomain.CurrentDomain.BaseDirectory + @"eport.cer");
                    clientCertificates.Add(cert);
                    sslStream.AuthenticateAsClient(hostname, clientCertificates, SslProtocols.Tls, false);
                    // The single ASCII byte "W" is the whole test message that ServerMethod
                    // compares against.
                    sslStream.Write(Encoding.ASCII.GetBytes("W"));
                    sslStream.Flush();
                }
            }
        }

        /// <summary>
        /// 服务器线程方法
        /// </summary>
        /// <param name="port">端口号</param>
        /// <returns></returns>
        private bool ServerMethod(int port)
        {
            TcpListener listner = new TcpListener(IPAddress.Parse("127.0.0.1"), port); //服务器在本机的TcpListener对象
            listner.Start();
            // The listener is stopped once its one connection is accepted, and the connection is
            // closed on every way out, so that a failing server never leaves the client waiting.
            using (TcpClient client = listner.AcceptTcpClient())
            {
                listner.Stop();
                // The server certificate and its private key come from eport.pfx in the base
                // directory, opened with the CertPwd app setting.
                string strCertPwd = System.Configuration.ConfigurationManager.AppSettings["CertPwd"];
                X509Certificate2 serverCertificate =
                    new X509Certificate2(AppDomain.CurrentDomain.BaseDirectory + @"eport.pfx", strCertPwd);

                // 注:SslStream可类似 NetworkStream操作
                using (SslStream sslStream = new SslStream(client.GetStream(), false))
                {
                    sslStream.ReadTimeout = 5000; //Timeout设置短些，以便快速认证时可正常工作。
                    sslStream.WriteTimeout = 5000;
                    // The server does not ask for a client certificate (false) but does check
                    // revocation (true), and allows only SslProtocols.Tls.
                    sslStream.AuthenticateAsServer(serverCertificate, false, SslProtocols.Tls, true);

                    byte[] buffer = new byte[128];
                    StringBuilder messageData = new StringBuilder();
                    int bytes = -1;

                    do
                    {
                        bytes = sslStream.Read(buffer, 0, buffer.Length);

                        // Use Decoder class to convert from bytes to ASCII
                        // in case a character spans two buffers.
                        Decoder decoder = Encoding.ASCII.GetDecoder();
                        char[] chars = new char[decoder.GetCharCount(buffer, 0, bytes)];
                        decoder.GetChars(buffer, 0, bytes, chars, 0);
                        messageData.Append(chars);

                        // Check for EOF or an empty message.
                        if (messageData.ToString().IndexOf("") != -1)
                        {
                            break;
                        }
                    } while (bytes != 0);
                    string str = messageData.ToString();
                    // The comparison is exact and case-sensitive, so any extra or different byte
                    // makes the check fail.
                    return "W".Equals(str);
                }
            }
        }

        /// <summary>
        /// 获取有效端口
        /// </summary>
        /// <returns>-1未找到</returns>
        public int GetFirstAvailablePort()
        {
            // 端口范围
            int begin = 60000;
            // The search covers ports 60000 to 65535 inclusive.
            int end = 65535;
            // 获取已用端口号
            ArrayList usedPortList = PortIsUsed(begin, end);
            // For example, if PortIsUsed reports 60000 and 60001, BinarySearch finds both, misses
            // 60002, and 60002 is returned. A result of -1 means every port in the range is in
            // use.
            for (int i = begin; i <= end; i++)
            {
                // 比较端口序号列表
                if (usedPortList.BinarySearch(i) < 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// 检查端口是否有效
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool CheckPortAvailable(int port)
        {
            // A port counts as used if any TCP listener, UDP listener or TCP connection has it as
            // its local port, on any local address.
            ArrayList usedPortList = PortIsUsed(port, port);
            return usedPortList.Count == 0;
        }

        /// <summary>
        /// 获取端口范围内已使用的端口序号
        /// </summary>
        /// <param name="begin">起始序号</param>
        /// <param name="end">结尾序号</param>
        /// <returns>获得已使用的端口序号集合</returns>
        public ArrayList PortIsUsed(int begin, int end)
        {
            // The three snapshots are taken once, when the method is called, so a port may be
            // taken or freed afterwards.
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            // 获取活动的TCP监听器
            IPEndPoint[] tcpListenerInfoArray = properties.GetActiveTcpListeners();
            // 获取活动的UDP监听器
            IPEndPoint[] udpListenerInfoArray = properties.GetActiveUdpListeners();
            // 获取活动的连接信息
            TcpConnectionInformation[] connInfoArray = properties.GetActiveTcpConnections();
            // 记录
            ArrayList usedPortList = new ArrayList();

            foreach (IPEndPoint info in tcpListenerInfoArray)
            {
                if (info.Port >= begin && info.Port <= end)
                {
                    usedPortList.Add(info.Port);
                }
            }
            foreach (IPEndPoint info in udpListenerInfoArray)
            {
                if (info.Port >= begin && info.Port <= end)
                {
                    usedPortList.Add(info.Port);
                }
            }
            // Only the local end of each connection is considered; its remote port is ignored.
            foreach (TcpConnectionInformation info in connInfoArray)
            {
                if (info.LocalEndPoint.Port >= begin && info.LocalEndPoint.Port <= end)
                {
                    usedPortList.Add(info.LocalEndPoint.Port);
                }
            }
            // The list may hold the same port more than once, for example a port with both a TCP
            // and a UDP listener. Sorting is what lets GetFirstAvailablePort use BinarySearch.
            usedPortList.Sort();
            return usedPortList;
        }
    }
}
