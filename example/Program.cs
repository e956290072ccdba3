/*
 * Runs a console demo that sets up basic log4net logging and prints the embedded build version and
 * this install's query string. It then asks for the current release, prints it or a failure
 * notice, and saves the build properties.
 */
using System;
using log4net.Config;

namespace Ixledor.Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            BasicConfigurator.Configure();
            Console.WriteLine("This build: " + BuildProps.Props.FullVersionStr);
            Console.WriteLine("Query: " + UrlDecoration.GetUrlVariables());

            VersionCheck.VersionInfo info = VersionCheck.GetCurrentVersion();
            // A null result is the only failure signal used here; the fields below are read only
            // when the check succeeded.
            if (info == null)
            {
                Console.WriteLine("The version check failed.");
            }
            else
            {
                Console.WriteLine("Current version: {0}, {1}, {2}, released {3:yyyy-MM-dd}", info.version, info.message, info.url, info.releaseDate);
            }
            BuildProps.SaveBuildProps();
        }
    }
}
