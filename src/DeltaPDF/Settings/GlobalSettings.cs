/*
 * Settings store backed by up to two INI files, exported as one shared instance. The constructor
 * may open a network INI named by a descriptor and probes whether it can be written. Every Put and
 * Get then routes by the local flag and the two status properties. Writes go to the network file
 * only when it exists, is writable and local is false. Reads consult it whenever it exists and
 * local is false.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace PridaLor.DeltaPDF.Settings
{
    [Export(typeof(ISettings))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class GlobalSettings : ISettings
    {
        /// <summary>
        /// True once the network INI was found and opened. _network is null otherwise and is used
        /// only under this flag.
        /// </summary>
        public bool IsNetworkIni { get; private set; }

        /// <summary>
        /// Set only when the constructor's write probe succeeds. It stays false if the probe throws
        /// or reads back something else.
        /// </summary>
        public bool IsNetworkWriteable { get; private set; }

        /// <summary>
        /// The per-user INI is always opened, so it is used with no check.
        /// </summary>
        private IniReader _ini;

        private IniReader _network;

        /// <summary>
        /// Looks for a shared INI named by an XML file next to the entry assembly. It always opens
        /// a per-user INI under ApplicationData\PridaLor as well.
        /// </summary>
        public GlobalSettings()
        {
            var directory = string.Empty;
            IsNetworkIni = false;
            IsNetworkWriteable = false;

            // The descriptor is looked for beside the entry assembly, not in the working
            // directory.
            var assemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            var networkDescriptor = Path.Combine(assemblyPath, "deltapdf-network.xml");

            if (File.Exists(networkDescriptor))
            {

                // The descriptor's root element must be named location; its text is the folder
                // that holds DeltaPDF.ini.
                var xml = XDocument.Load(networkDescriptor);
                directory = xml.Element("location").Value;
                directory = Path.Combine(directory, "DeltaPDF.ini");
                if (File.Exists(directory))
                {
                    _network = new IniReader(directory);
                    IsNetworkIni = true;
                    try
                    {
                        // Write probe: a fresh GUID written under General/WriteTest must read back
                        // unchanged, and the key is then removed. Any exception leaves the network
                        // INI readable but not writable.
                        var guid = Guid.NewGuid().ToString();
                        _network.Write("General", "WriteTest", guid);
                        if (_network.ReadString("General", "WriteTest") == guid)
                        {
                            _network.DeleteKey("General", "WriteTest");
                            IsNetworkWriteable = true;
                        }
                    }
                    catch (Exception) { }
                }
            }

            directory = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PridaLor");
            // Creates the per-user folder if needed; an existing folder is left as is.
            System.IO.Directory.CreateDirectory(directory);
            directory = System.IO.Path.Combine(directory, "DeltaPDF.ini");
            _ini = new IniReader(directory);
        }

        /// <summary>
        /// Writes locally when local is true or the network INI is absent or read-only, and to the
        /// network INI otherwise. E.g. with the network INI present and writable, local false
        /// writes to the network file and local true to the per-user file.
        /// </summary>
        public void PutInt(string SectionName, string PropertyName, int Value, bool local)
        {
            if (local || IsNetworkIni == false || IsNetworkWriteable == false)
            {
                _ini.Write(SectionName, PropertyName, Value);
            }
            else if (IsNetworkIni == true && IsNetworkWriteable == true)
            {
                _network.Write(SectionName, PropertyName, Value);
            }
        }

        public void PutLong(string SectionName, string PropertyName, long Value, bool local)
        {
            if (local || IsNetworkIni == false || IsNetworkWriteable == false)
            {
                _ini.Write(SectionName, PropertyName, Value);
            }
            else if (IsNetworkIni == true && IsNetworkWriteable == true)
            {
                _network.Write(SectionName, PropertyName, Value);
            }
        }

        public void PutString(string SectionName, string PropertyName, string Value, bool local)
        {
            if (local || IsNetworkIni == false || IsNetworkWriteable == false)
            {
                _ini.Write(SectionName, PropertyName, Value);
            }
            else if (IsNetworkIni == true && IsNetworkWriteable == true)
            {
                _network.Write(SectionName, PropertyName, Value);
            }
        }

        public void PutBool(string SectionName, string PropertyName, bool Value, bool local)
        {
            if (local || IsNetworkIni == false || IsNetworkWriteable == false)
            {
                _ini.Write(SectionName, PropertyName, Value);
            }
            else if (IsNetworkIni == true && IsNetworkWriteable == true)
            {
                _network.Write(SectionName, PropertyName, Value);
            }
        }

        public void PutBytes(string SectionName, string PropertyName, byte[] Value, bool local)
        {
            if (local || IsNetworkIni == false || IsNetworkWriteable == false)
            {
                _ini.Write(SectionName, PropertyName, Value);
            }
            else if (IsNetworkIni == true && IsNetworkWriteable == true)
            {
                _network.Write(SectionName, PropertyName, Value);
            }
        }

        /// <summary>
        /// Doubles are stored as text from ToString, which uses the current culture's number
        /// format; GetDouble parses them back the same way.
        /// </summary>
        public void PutDouble(string SectionName, string PropertyName, double Value, bool local)
        {
            if (local || IsNetworkIni == false || IsNetworkWriteable == false)
            {
                _ini.Write(SectionName, PropertyName, Value.ToString());
            }
            else if (IsNetworkIni == true && IsNetworkWriteable == true)
            {
                _network.Write(SectionName, PropertyName, Value.ToString());
            }
        }

        public int GetInt(string SectionName, string PropertyName, int DefaultValue, bool local)
        {
            // Reads use the network INI whenever it exists and local is false. When it is
            // read-only, writes went to the local INI, so a key it lacks is read from there.
            if (!local && IsNetworkIni)
            {
                return _network.ReadInteger(SectionName, PropertyName, IsNetworkWriteable ? DefaultValue : _ini.ReadInteger(SectionName, PropertyName, DefaultValue));
            }
            return _ini.ReadInteger(SectionName, PropertyName, DefaultValue);
        }

        /// <summary>
        /// Same routing as GetInt: with a read-only network INI, the nested default supplies the
        /// local value.
        /// </summary>
        public long GetLong(string SectionName, string PropertyName, long DefaultValue, bool local)
        {
            if (!local && IsNetworkIni)
            {
                return _network.ReadLong(SectionName, PropertyName, IsNetworkWriteable ? DefaultValue : _ini.ReadLong(SectionName, PropertyName, DefaultValue));
            }
            return _ini.ReadLong(SectionName, PropertyName, DefaultValue);
        }

        public string GetString(string SectionName, string PropertyName, string DefaultValue, bool local)
        {
            if (!local && IsNetworkIni)
            {
                return _network.ReadString(SectionName, PropertyName, IsNetworkWriteable ? DefaultValue : _ini.ReadString(SectionName, PropertyName, DefaultValue));
            }
            return _ini.ReadString(SectionName, PropertyName, DefaultValue);
        }

        public bool GetBool(string SectionName, string PropertyName, bool DefaultValue, bool local)
        {
            if (!local && IsNetworkIni)
            {
                return _network.ReadBoolean(SectionName, PropertyName, IsNetworkWriteable ? DefaultValue : _ini.ReadBoolean(SectionName, PropertyName, DefaultValue));
            }
            return _ini.ReadBoolean(SectionName, PropertyName, DefaultValue);
        }

        public byte[] GetBytes(string SectionName, string PropertyName, byte[] DefaultValue, bool local)
        {
            if (!local && IsNetworkIni)
            {
                // ReadByteArray takes no default, so null means not found. With a read-only
                // network INI the order is network, then local, then DefaultValue; with a writable
                // one it is network, then DefaultValue.
                return _network.ReadByteArray(SectionName, PropertyName) ?? (IsNetworkWriteable ? null : _ini.ReadByteArray(SectionName, PropertyName)) ?? DefaultValue;
            }
            return _ini.ReadByteArray(SectionName, PropertyName) ?? DefaultValue;
        }

        public double GetDouble(string SectionName, string PropertyName, double DefaultValue, bool local)
        {
            if (!local && IsNetworkIni)
            {
                return Convert.ToDouble(_network.ReadString(SectionName, PropertyName, IsNetworkWriteable ? DefaultValue.ToString() : _ini.ReadString(SectionName, PropertyName, DefaultValue.ToString())));
            }
            return Convert.ToDouble(_ini.ReadString(SectionName, PropertyName, DefaultValue.ToString()));
        }
    }
}
