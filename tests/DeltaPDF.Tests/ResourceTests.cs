using System.Collections.Generic;
using System.Resources;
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
    }
}
