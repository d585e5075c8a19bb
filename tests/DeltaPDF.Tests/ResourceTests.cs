using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using Newtonsoft.Json;
using PridaLor.DeltaPDF.GUI;
using Xunit;

namespace PridaLor.DeltaPDF.Tests
{
    public class ResourceTests
    {
        /// <summary>
        /// The windows load "pack://application:,,,/Resources/..." URIs, which WPF finds by their
        /// lower-cased path in the assembly's "DeltaPDF.g.resources".
        /// </summary>
        [Fact]
        public void PackUrisTheWindowsLoadAreInTheAssembly()
        {
            var names = new List<string>();
            using (var stream = typeof(App).Assembly.GetManifestResourceStream("DeltaPDF.g.resources"))
            using (var reader = new ResourceReader(stream))
            {
                var entry = reader.GetEnumerator();
                while (entry.MoveNext())
                {
                    names.Add((string)entry.Key);
                }
            }

            Assert.Contains("resources/deltapdf.ico", names);
            Assert.Contains("resources/large/document.png", names);
        }

        /// <summary>
        /// The video help reads its topics from deltapdf_help.json beside the exe and opens on
        /// "DeltaPDF Help" > "Introduction" > "Overview", showing that topic's text.
        /// </summary>
        [Fact]
        public void VideoHelpOpensOnATopicWithText()
        {
            var json = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "deltapdf_help.json"));
            var root = new VideoViewer.HelpFile { SubHelp = JsonConvert.DeserializeObject<VideoViewer.HelpData>(json).HelpFiles };
            var topic = new[] { "DeltaPDF Help", "Introduction", "Overview" }.Aggregate(root, (parent, name) => parent.SubHelp.Single(h => h.Name == name));
            Assert.False(string.IsNullOrEmpty(topic.Text));
        }
    }
}
