using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace Ixledor.Tests
{
    // The registry and the default proxy are shared by the whole process: these tests stay in one class.
    public class HostTests
    {
        private string requested;

        [Fact]
        public void UrlVariablesDescribeThisInstall()
        {
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Ixledor"))
            {
                key.SetValue("InstallDate", DateTime.Now.AddDays(-3).ToString("d", CultureInfo.CreateSpecificCulture("en-US")));
                key.SetValue("Source", "mag");
            }
            string vars = UrlDecoration.GetUrlVariables();
            Assert.StartsWith("v=1.4.2.317&maj=1&min=4&bug=2&rev=317&osPlatform=unknown&osServicePack=", vars);
            Assert.EndsWith("&d=3&ref=mag", vars);

            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Ixledor");
            Assert.EndsWith("&d=0", UrlDecoration.GetUrlVariables());
        }

        [Fact]
        public void CurrentVersionIsReadFromTheUpdateHost()
        {
            VersionCheck.VersionInfo info = CheckAgainst(200,
                "Message|Update now | it is better\nVersionMajor|2\nVersionMinor|0\nVersionBuild|5\nVersionRevision|400\n" +
                "DownloadURL|http://localhost/setup.exe\nReleaseDate|20261201\n", null);

            Assert.StartsWith("http://updates.localhost/version.txt?v=1.4.2.317&maj=1", requested);
            Assert.Equal(new Version(2, 0, 5, 400), info.version);
            Assert.Equal("Update now | it is better", info.message);
            Assert.Equal("http://localhost/setup.exe", info.url);
            Assert.Equal(new DateTime(2026, 12, 1), info.releaseDate);
        }

        [Fact]
        public void MissingUpdatesFileGivesNull()
        {
            Assert.Null(CheckAgainst(404, "", "a=1"));
            Assert.Equal("http://updates.localhost/version.txt?a=1", requested);
        }

        private VersionCheck.VersionInfo CheckAgainst(int status, string body, string urlVars)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            HttpListener host = new HttpListener();
            host.Prefixes.Add("http://+:" + port + "/");
            host.Start();
            IWebProxy saved = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("localhost", port);
            try
            {
                Task served = Task.Run(() =>
                {
                    HttpListenerContext context = host.GetContext();
                    requested = context.Request.RawUrl;
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });
                VersionCheck.VersionInfo info = urlVars == null ? VersionCheck.GetCurrentVersion() : VersionCheck.GetCurrentVersion(urlVars);
                served.Wait(15000);
                return info;
            }
            finally
            {
                WebRequest.DefaultWebProxy = saved;
                host.Close();
            }
        }
    }
}
