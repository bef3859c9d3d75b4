using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using norlatec.iKeyHelper;
using Xunit;

namespace iKeyHelper.Tests
{
    public class NetUtilTests
    {
        [Fact]
        public void FixDNSAppendsHostsLine()
        {
            // Environment.SystemDirectory is empty under Mono, so this names a file in the current folder.
            string strHosts = @"\drivers\etc\hosts";
            File.Delete(strHosts);
            try
            {
                Assert.True(new NetUtil().FixDNS());
                Assert.Equal("\r\n127.0.0.1        localhost", File.ReadAllText(strHosts));
            }
            finally
            {
                File.Delete(strHosts);
            }
        }

        [Fact]
        public void WssHostNameResolvesToLoopback()
        {
            Assert.True(IPAddress.IsLoopback(IPAddress.Parse(new NetUtil().WssHostNameDNS())));
        }

        [Fact]
        public void SocketWithSSLCheck()
        {
            // A program's folder ends with a separator, which NetUtil joins with eport.pfx and eport.cer;
            // xunit's own domain leaves it off, so the check runs in a domain set up as a program's.
            string strBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            Assert.Equal(true, SSLCheckInDomain(strBase + Path.DirectorySeparatorChar));
            // Without it the certificate files are not found: the client fails, and the check says false.
            Assert.Equal(false, SSLCheckInDomain(strBase));
        }

        private static object SSLCheckInDomain(string strBase)
        {
            AppDomainSetup setup = new AppDomainSetup
            {
                ApplicationBase = strBase,
                ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
            };
            AppDomain domain = AppDomain.CreateDomain("ssl", null, setup);
            try
            {
                domain.DoCallBack(RunSSLCheck);
                return domain.GetData("ssl");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void RunSSLCheck()
        {
            AppDomain.CurrentDomain.SetData("ssl", new NetUtil().SocketWithSSLCheck());
        }

        [Fact]
        public void FirstAvailablePortSkipsUsedPort()
        {
            NetUtil netUtil = new NetUtil();
            int port = netUtil.GetFirstAvailablePort();
            Assert.InRange(port, 60000, 65535);
            Assert.True(netUtil.CheckPortAvailable(port));
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            try
            {
                Assert.False(netUtil.CheckPortAvailable(port));
                Assert.NotEqual(port, netUtil.GetFirstAvailablePort());
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
