using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharpCompress.Archives.Zip;

namespace PridaLor.DeltaPDF
{
    /// <summary>
    /// File access for page images that live either on disk or inside the open .dpdf bundle. A
    /// name starting "zip://" is an entry of ZipFile; the entry's copy in LOCAL_TEMP, where the
    /// viewer saves edited layers, wins over the entry itself.
    /// </summary>
    public static class FileUtils
    {
        const string ZIP_PREFIX = "zip://";

        /// <summary>
        /// The open bundle, or null when none is open.
        /// </summary>
        public static string ZipFile { get; set; }

        public static readonly string LOCAL_TEMP = Path.Combine(Path.GetTempPath(), "DeltaPDF");

        public static byte[] ReadAllBytes(string filename)
        {
            using (var stream = OpenRead(filename))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// The stream holds the whole file, so neither the file nor the bundle stays open.
        /// </summary>
        public static Stream OpenRead(string filename)
        {
            if (!filename.StartsWith(ZIP_PREFIX))
            {
                return new MemoryStream(File.ReadAllBytes(filename));
            }

            var entryname = filename.Substring(ZIP_PREFIX.Length);
            var localcopy = Path.Combine(LOCAL_TEMP, Path.GetFileName(entryname));
            if (File.Exists(localcopy))
            {
                return new MemoryStream(File.ReadAllBytes(localcopy));
            }

            using (var archive = ZipArchive.Open(ZipFile))
            {
                var memory = new MemoryStream();
                using (var entry = archive.Entries.First(e => e.Key == entryname).OpenEntryStream())
                {
                    entry.CopyTo(memory);
                }
                memory.Position = 0;
                return memory;
            }
        }

        /// <summary>
        /// Bundle entries are left alone; the bundle is only changed by saving it.
        /// </summary>
        public static void Delete(string filename)
        {
            if (!string.IsNullOrEmpty(filename) && !filename.StartsWith(ZIP_PREFIX))
            {
                File.Delete(filename);
            }
        }

        /// <summary>
        /// Makes sure every entry of the bundle has its copy in LOCAL_TEMP, keeping copies that are
        /// already there, and returns the entry names.
        /// </summary>
        public static IEnumerable<string> ExtractEntryKeysFromZipFile(string zip)
        {
            Directory.CreateDirectory(LOCAL_TEMP);
            var keys = new List<string>();
            using (var archive = ZipArchive.Open(zip))
            {
                foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
                {
                    var localcopy = Path.Combine(LOCAL_TEMP, entry.Key);
                    if (!File.Exists(localcopy))
                    {
                        using (var stream = File.Create(localcopy))
                        using (var entrystream = entry.OpenEntryStream())
                        {
                            entrystream.CopyTo(stream);
                        }
                    }
                    keys.Add(entry.Key);
                }
            }
            return keys;
        }

        /// <summary>
        /// Removes the LOCAL_TEMP copies of the bundle's entries. No bundle, nothing to remove.
        /// </summary>
        public static void DeleteTemporaryBundleFiles(string zip)
        {
            if (string.IsNullOrWhiteSpace(zip) || !File.Exists(zip))
            {
                return;
            }
            using (var archive = ZipArchive.Open(zip))
            {
                foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
                {
                    File.Delete(Path.Combine(LOCAL_TEMP, entry.Key));
                }
            }
        }
    }
}
