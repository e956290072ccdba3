/*
 * Tests the query string that describes this install and the update check. The query is driven by
 * setting and then removing HKLM\SOFTWARE\Ixledor in the real registry. For the update check, a
 * loopback listener stands in as the default web proxy and answers as the update host inside a TLS
 * tunnel. CheckAgainst installs that proxy and a certificate callback, serves one request on a
 * background task while the check runs, and stores the requested URL in a field. It restores the
 * shared settings in finally.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace Ixledor.Tests
{
    // The registry and the default proxy are shared by the whole process: these tests stay in one class.
    public class HostTests
    {
        /// <summary>
        /// Created once, when the class is first used, so openssl runs at most once per test run;
        /// the fake host presents this certificate and the validation callback matches it by hash.
        /// </summary>
        private static readonly X509Certificate2 certificate = MakeCertificate();
        /// <summary>
        /// Written by the serving task and read by the test after CheckAgainst has waited for that
        /// task.
        /// </summary>
        private string requested;

        [Fact]
        public void UrlVariablesDescribeThisInstall()
        {
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Ixledor"))
            {
                // A US short date three days back, from which the query is expected to report d=3,
                // with ref=mag coming from Source.
                key.SetValue("InstallDate", DateTime.Now.AddDays(-3).ToString("d", CultureInfo.CreateSpecificCulture("en-US")));
                key.SetValue("Source", "mag");
            }
            string vars = UrlDecoration.GetUrlVariables();
            // The expected osPlatform=unknown ties this assertion to a host where none of the
            // known Windows checks match; the service-pack value in between is not checked.
            Assert.StartsWith("v=1.4.2.317&maj=1&min=4&bug=2&rev=317&osPlatform=unknown&osServicePack=", vars);
            Assert.EndsWith("&d=3&ref=mag", vars);

            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Ixledor");
            // With the key gone, the query ends in d=0 and has no ref part.
            Assert.EndsWith("&d=0", UrlDecoration.GetUrlVariables());
        }

        [Fact]
        public void CurrentVersionIsReadFromTheUpdateHost()
        {
            // One Name|value pair per line; the expected message shows that only the first '|'
            // splits a line, and ReleaseDate is read as year, month, day digits.
            VersionCheck.VersionInfo info = CheckAgainst(200,
                "Message|Update now | it is better\nVersionMajor|2\nVersionMinor|0\nVersionBuild|5\nVersionRevision|400\n" +
                "DownloadURL|http://localhost/setup.exe\nReleaseDate|20261201\n", null);

            // Without urlVars, the request carries the query built for this install, sent to port
            // 443 of updates.localhost.
            Assert.StartsWith("https://updates.localhost:443/version.txt?v=1.4.2.317&maj=1", requested);
            Assert.Equal(new Version(2, 0, 5, 400), info.version);
            Assert.Equal("Update now | it is better", info.message);
            Assert.Equal("http://localhost/setup.exe", info.url);
            Assert.Equal(new DateTime(2026, 12, 1), info.releaseDate);
        }

        [Fact]
        public void MissingUpdatesFileGivesNull()
        {
            // A 404 reply yields null rather than an exception, and explicit urlVars are sent in
            // place of the built query unchanged.
            Assert.Null(CheckAgainst(404, "", "a=1"));
            Assert.Equal("https://updates.localhost:443/version.txt?a=1", requested);
        }

        // The proxy opens the tunnel itself and answers through it as updates.localhost, with a certificate that only these tests trust.
        private VersionCheck.VersionInfo CheckAgainst(int status, string body, string urlVars)
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the proxy setting.
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            IWebProxy saved = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("localhost", ((IPEndPoint)proxy.LocalEndpoint).Port);
            // Accepts only the test certificate, compared by hash, whatever the chain or name
            // errors; the callback is process-wide, so finally clears it.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => cert.GetCertHashString() == certificate.GetCertHashString();
            try
            {
                // Serves one connection in the order an HTTPS proxy client expects: read the
                // CONNECT line, confirm the tunnel, complete the TLS handshake, then answer the
                // single request inside it.
                Task served = Task.Run(() =>
                {
                    using (TcpClient client = proxy.AcceptTcpClient())
                    using (SslStream tls = new SslStream(client.GetStream()))
                    {
                        string tunnel = ReadHead(client.GetStream());
                        Write(client.GetStream(), "HTTP/1.1 200 Connection established\r\nContent-Length: 0\r\n\r\n");
                        tls.AuthenticateAsServer(certificate);
                        requested = "https://" + tunnel + ReadHead(tls);
                        Write(tls, "HTTP/1.1 " + status + " X\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                    }
                });
                VersionCheck.VersionInfo info = urlVars == null ? VersionCheck.GetCurrentVersion() : VersionCheck.GetCurrentVersion(urlVars);
                // Waits up to 15 seconds for the serving task so that requested is set before the
                // caller asserts on it.
                served.Wait(15000);
                return info;
            }
            finally
            {
                // Restoring these here keeps later tests in the process from sending requests to a
                // stopped listener.
                WebRequest.DefaultWebProxy = saved;
                ServicePointManager.ServerCertificateValidationCallback = null;
                proxy.Stop();
            }
        }

        // The target of a request's first line; the headers after it are skipped.
        private static string ReadHead(Stream stream)
        {
            StreamReader reader = new StreamReader(stream);
            // The second space-separated token of the request line: host:port for CONNECT, or the
            // path and query for GET.
            string target = reader.ReadLine().Split(' ')[1];
            // Header lines are skipped up to the blank line that ends them; end of stream returns
            // null and also stops the loop.
            while (!String.IsNullOrEmpty(reader.ReadLine())) { }
            return target;
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        // Mono reads PKCS#12 files only in their legacy encryption.
        private static X509Certificate2 MakeCertificate()
        {
            // A random temporary folder keeps the key files apart, and the folder is removed once
            // the certificate has been loaded.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // Makes a one-day self-signed certificate for updates.localhost, then packs it with
            // its key into a PKCS#12 file with an empty password.
            foreach (string arguments in new[] {
                "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=updates.localhost -keyout key.pem -out cert.pem",
                "pkcs12 -export -legacy -in cert.pem -inkey key.pem -out cert.pfx -passout pass:" })
            {
                // Each openssl run must finish before the next one reads its output files.
                Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = folder, UseShellExecute = false }).WaitForExit();
            }
            X509Certificate2 made = new X509Certificate2(Path.Combine(folder, "cert.pfx"), "");
            Directory.Delete(folder, true);
            return made;
        }
    }
}
