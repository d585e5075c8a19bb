using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SharpCompress.Archives.Zip;
using Xunit;

namespace PridaLor.DeltaPDF.Tests
{
    /// <summary>
    /// A .dpdf bundle's entries read through "zip://" names, and manifests written and read with
    /// ZipFilenameConverter.
    /// </summary>
    public class BundleTests
    {
        static string WriteBundle()
        {
            var zip = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dpdf");
            using (var archive = ZipArchive.Create())
            using (var stream = File.Create(zip))
            {
                archive.AddEntry("page-1.png", new MemoryStream(new byte[] { 1, 2, 3 }));
                archive.AddEntry("manifest.json", new MemoryStream(new byte[] { (byte)'{', (byte)'}' }));
                archive.SaveTo(stream);
            }
            return zip;
        }

        [Fact]
        public void EntriesReadThroughZipNamesAndLocalCopiesWin()
        {
            FileUtils.ZipFile = WriteBundle();
            FileUtils.DeleteTemporaryBundleFiles(FileUtils.ZipFile);
            Assert.Equal(new byte[] { 1, 2, 3 }, FileUtils.ReadAllBytes("zip://page-1.png"));

            var keys = FileUtils.ExtractEntryKeysFromZipFile(FileUtils.ZipFile).ToArray();
            Assert.Equal(new[] { "page-1.png", "manifest.json" }, keys);
            Assert.True(keys.All(k => File.Exists(Path.Combine(FileUtils.LOCAL_TEMP, k))));

            File.WriteAllBytes(Path.Combine(FileUtils.LOCAL_TEMP, "page-1.png"), new byte[] { 9 });
            Assert.Equal(new byte[] { 9 }, FileUtils.ReadAllBytes("zip://page-1.png"));
            Assert.Equal(new[] { "page-1.png", "manifest.json" }, FileUtils.ExtractEntryKeysFromZipFile(FileUtils.ZipFile));
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(Path.Combine(FileUtils.LOCAL_TEMP, "page-1.png")));

            FileUtils.DeleteTemporaryBundleFiles(FileUtils.ZipFile);
            Assert.DoesNotContain(keys, k => File.Exists(Path.Combine(FileUtils.LOCAL_TEMP, k)));
            Assert.Equal(new byte[] { 1, 2, 3 }, FileUtils.ReadAllBytes("zip://page-1.png"));
        }

        [Fact]
        public void DeleteRemovesPlainFilesAndLeavesEntriesAlone()
        {
            FileUtils.ZipFile = WriteBundle();
            var plain = Path.GetTempFileName();
            FileUtils.Delete(plain);
            FileUtils.Delete("zip://page-1.png");
            Assert.False(File.Exists(plain));
            Assert.Equal(new byte[] { 1, 2, 3 }, FileUtils.ReadAllBytes("zip://page-1.png"));
        }

        class Manifest
        {
            [JsonConverter(typeof(ZipFilenameConverter))]
            public string Image { get; set; }

            [JsonConverter(typeof(ZipFilenameConverter))]
            public string Missing { get; set; }

            [JsonConverter(typeof(ZipFilenameConverter))]
            public string[] Layers { get; set; }
        }

        [Fact]
        public void ManifestsHoldEntryNamesAndReadBackAsZipNames()
        {
            var json = JsonConvert.SerializeObject(new Manifest { Image = "/tmp/results/page-1.png", Layers = new[] { "zip://a.png", "/tmp/b.png" } });
            Assert.Equal("{\"Image\":\"page-1.png\",\"Missing\":null,\"Layers\":[\"a.png\",\"b.png\"]}", json);

            var read = JsonConvert.DeserializeObject<Manifest>(json);
            Assert.Equal("zip://page-1.png", read.Image);
            Assert.Null(read.Missing);
            Assert.Equal(new[] { "zip://a.png", "zip://b.png" }, read.Layers);
        }
    }
}
