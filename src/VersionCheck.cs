/*
 * Asks an update server for the newest release and reports it as a VersionInfo. UrlDecoration
 * builds a query string from the build's version, the Windows edition, the days since install and
 * an optional source tag. GetCurrentVersion adds that string to an address made from BuildProps,
 * downloads a text reply of "Key|Value" lines and picks out the version parts, message, download
 * address and release date. Any failure is logged and yields null.
 */
using System;
using System.IO;
using System.Net;
using Ixledor.Library;
using System.Threading;
using Microsoft.Win32;
using System.Globalization;
using log4net;

namespace Ixledor
{
    public class UrlDecoration
    {
        /// <summary>
        /// Returns only the query part, without a leading "?", which GetCurrentVersion appends
        /// after the file name.
        /// </summary>
        public static string GetUrlVariables()
        {
            string osType = "unknown";
            if (Ixledor.Library.OS.IsXP()) { osType = "xp"; }
            else if (Ixledor.Library.OS.IsVista()) { osType = "vista"; }
            else if (Ixledor.Library.OS.IsWin7()) { osType = "win7"; }
            else if (Ixledor.Library.OS.IsWin8()) { osType = "win8"; }

            TimeSpan diff = new TimeSpan(0); // zero time
            try
            {
                string date = Ixledor.Library.Registry.ReadString(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Ixledor", "InstallDate");
                // The stored date is read with the en-US short date pattern, month/day/year; if
                // the value is missing or won't parse, diff stays zero and d is sent as 0.
                diff = (DateTime.Now - DateTime.ParseExact(date, "d", CultureInfo.CreateSpecificCulture("en-US")));
            }
            catch (Exception) { }

            // When no Source value exists the ref parameter is left out entirely.
            string source = Ixledor.Library.Registry.ReadString(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Ixledor", "Source");

            return String.Format("v={0}&maj={1}&min={2}&bug={3}&rev={4}&osPlatform={5}&osServicePack={6}&osVersion={7}&d={8}{9}",
                BuildProps.Props.FullVersionStr, BuildProps.Props.thisMajorRev, BuildProps.Props.thisMinorRev, BuildProps.Props.thisBugFixRev,
                BuildProps.Props.thisSVNRev, osType, Ixledor.Library.OS.ServicePackVersion(),
                Ixledor.Library.OS.Version(), diff.Days, String.IsNullOrEmpty(source) ? "" : "&ref=" + source);
        }
    }

    public class VersionCheck
    {
        static readonly ILog log = LogManager.GetLogger(typeof(VersionCheck));

        public class VersionInfo
        {
            public Version version;
            public string message;
            public string url;
            public DateTime releaseDate;
        }

        public static VersionInfo GetCurrentVersion()
        {
            return GetCurrentVersion(UrlDecoration.GetUrlVariables());
        }

        public static VersionInfo GetCurrentVersion(string urlVars)
        {
            string url = "https://" +
                 BuildProps.Props.updatesSub +
                 "." +
                 BuildProps.Props.baseUrl +
                 "/" +
                 BuildProps.Props.updatesFile +
                 "?" +
                 urlVars;

            return GetCurrentVersionFrom(url);
        }

        /// <summary>
        /// Returns null instead of throwing when the request times out after 15 seconds, the
        /// address is invalid or the reply can't be parsed, so callers must check for null.
        /// </summary>
        private static VersionInfo GetCurrentVersionFrom(string url)
        {
            try
            {
                Uri uri = new Uri(url);

                WebRequest request = WebRequest.Create(uri);
                request.Timeout = 15 * 1000; // 15 seconds in milliseconds

                int major = 0;
                int minor = 0;
                int build = 0;
                int revision = 0;
                string message = "";
                string downloadUrl = "";
                // Fields the reply leaves out keep these defaults: version parts become 0, text
                // fields stay empty and the release date stays at DateTime.MaxValue.
                DateTime releaseDate = DateTime.MaxValue;
                using (Stream stream = request.GetResponse().GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string text;
                        while (!reader.EndOfStream && (text = reader.ReadLine()) != null)
                        {
                            string delimiter = "|";
                            // With a limit of two parts, "Message|a|b" gives the key "Message" and
                            // the value "a|b".
                            string[] splits = text.Split(delimiter.ToCharArray(), 2); // only split into two peices, incase message contains |
                            // Unknown keys are ignored, and a repeated key overwrites the earlier
                            // value. A known key with no "|" after it, a non-numeric version part
                            // or a date not in yyyyMMdd form throws, and the whole check returns
                            // null.
                            switch (splits[0])
                            {
                                case "Message":
                                    message = splits[1].Trim();
                                    break;
                                case "VersionMajor": // included in case we do versions like 1.0.1
                                    major = Convert.ToInt32(splits[1].Trim());
                                    break;
                                case "VersionMinor":
                                    minor = Convert.ToInt32(splits[1].Trim());
                                    break;
                                case "VersionBuild":
                                    build = Convert.ToInt32(splits[1].Trim());
                                    break;
                                case "VersionRevision":
                                    revision = Convert.ToInt32(splits[1].Trim());
                                    break;
                                case "DownloadURL":
                                    downloadUrl = splits[1].Trim();
                                    break;
                                case "ReleaseDate":
                                    releaseDate = DateTime.ParseExact(splits[1].Trim(), "yyyyMMdd", CultureInfo.CreateSpecificCulture("en-US"));
                                    break;
                            }
                        }
                    }
                }
                request.GetResponse().Close();

                var info = new VersionInfo();
                info.version = new Version(major, minor, build, revision);
                info.message = message;
                info.url = downloadUrl;
                info.releaseDate = releaseDate;
                return info;
            }
            catch (Exception e)
            {
                log.Error("could not grab current online version", e);
            }

            return null;
        }
    }
}
