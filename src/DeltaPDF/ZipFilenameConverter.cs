using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PridaLor.DeltaPDF
{
    /// <summary>
    /// In a .dpdf manifest a file is stored by its entry name, the file name alone, as the bundle
    /// adds its entries; read back, the entry name becomes a "zip://" name of the open bundle.
    /// Works for string and string[] members; null stays null.
    /// </summary>
    public class ZipFilenameConverter : JsonConverter
    {
        const string ZIP_PREFIX = "zip://";

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string) || objectType == typeof(string[]);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var names = value as string[];
            serializer.Serialize(writer, names != null ? (object)names.Select(ToEntryName).ToArray() : ToEntryName((string)value));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (objectType == typeof(string[]))
            {
                return serializer.Deserialize<string[]>(reader)?.Select(ToZipName).ToArray();
            }
            return ToZipName(serializer.Deserialize<string>(reader));
        }

        static string ToEntryName(string filename)
        {
            return filename == null ? null : Path.GetFileName(filename.StartsWith(ZIP_PREFIX) ? filename.Substring(ZIP_PREFIX.Length) : filename);
        }

        static string ToZipName(string entryname)
        {
            return entryname == null ? null : ZIP_PREFIX + entryname;
        }
    }
}
