/*
 * Holds the build's settings (host names, file paths, version numbers and a beta flag) and exposes
 * them through the lazily created shared instance Props. The first read of Props deserializes them
 * from an embedded XML resource, and any failure gives a default instance instead. SaveBuildProps
 * writes that same instance back out as XML, and Version and FullVersionStr turn the four revision
 * fields into one version value.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Win32;
using Ixledor.Library;

namespace Ixledor {
    public class BuildProps {
        public string baseUrl;

        public string newsSub;
        public string newsFile;
        public string bannerSub;
        public string bannerFile;
        public string updatesSub; // host subdomain for version checking
        public string updatesFile; // file used for updates
        public string reportingSub;
        public string reportingConfigUpdate;
        public string webSub;
        public string dataSub;
        public string supportSub;

        public int thisMajorRev;
        public int thisMinorRev;
        public int thisBugFixRev;
        public int thisSVNRev;
        public bool thisSVNMods;

        public bool beta;

        private static string BUILDPROPS_FILENAME = "BuildProps.xml";

        private static BuildProps BuildPropsSingleton = null;
        /// <summary>
        /// Loads on first access only; after that every caller gets the same instance, so changes
        /// to its fields are seen everywhere.
        /// </summary>
        public static BuildProps Props {
            get
            {
                if (BuildPropsSingleton == null)
                {
                    LoadBuildProps();
                }
                return BuildPropsSingleton;
            }
        }

        /// <summary>
        /// Never leaves the shared instance null: a missing resource, bad XML or any other
        /// exception is printed and replaced by a new BuildProps with default field values.
        /// </summary>
        private static void LoadBuildProps()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(BuildProps));
                Assembly thisAssembly = Assembly.GetExecutingAssembly();

                // The resource is looked up as "Ixledor.BuildProps.xml"; if it isn't found the
                // stream is null, the StreamReader constructor throws, and the catch below
                // supplies the defaults.
                System.IO.Stream file = thisAssembly.GetManifestResourceStream("Ixledor." + BUILDPROPS_FILENAME);
                using (System.IO.StreamReader reader = new System.IO.StreamReader(file))
                {
                    BuildPropsSingleton = (BuildProps)serializer.Deserialize(reader);
                }
                if (BuildPropsSingleton == null)
                {   // file was corrupted or something, create default
                    BuildPropsSingleton = new BuildProps();
                }
            }
            catch (Exception e) {
                Console.WriteLine(e.ToString());
                BuildPropsSingleton = new BuildProps();
            }
        }

        /// <summary>
        /// Serializes Props, loading it first if needed, to a file named BuildProps.xml relative to
        /// the working directory; errors are printed and not rethrown.
        /// </summary>
        public static void SaveBuildProps() {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(BuildProps));
                using (System.IO.TextWriter writer = new System.IO.StreamWriter(BUILDPROPS_FILENAME))
                {
                    serializer.Serialize(writer, Props);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        public string FullVersionStr
        {
            get
            {
                return String.Format("{0}", Version.ToString());
            }
        }

        public Version Version
        {
            get
            {
                return new Version(thisMajorRev, thisMinorRev, thisBugFixRev, thisSVNRev);
            }
        }
    }
}
