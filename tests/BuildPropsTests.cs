/*
 * Checks that the embedded build properties carry version 1.4.2.317. It also checks that saving
 * them writes BuildProps.xml in the working folder, and that XML deserialization reads that file
 * back with the same version and an updates subdomain of "updates".
 */
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace Ixledor.Tests
{
    public class BuildPropsTests
    {
        [Fact]
        public void PropsHoldTheEmbeddedBuild()
        {
            Assert.Equal(new System.Version(1, 4, 2, 317), BuildProps.Props.Version);
            Assert.Equal("1.4.2.317", BuildProps.Props.FullVersionStr);
        }

        [Fact]
        public void SavedPropsReadBack()
        {
            // Deleting first makes sure the read below sees this save and not a file left by an
            // earlier run.
            File.Delete("BuildProps.xml");
            BuildProps.SaveBuildProps();
            using (StreamReader reader = new StreamReader("BuildProps.xml"))
            {
                BuildProps saved = (BuildProps)new XmlSerializer(typeof(BuildProps)).Deserialize(reader);
                Assert.Equal("1.4.2.317", saved.FullVersionStr);
                Assert.Equal("updates", saved.updatesSub);
            }
            File.Delete("BuildProps.xml");
        }
    }
}
