/*
 * Layers in-memory values over another ISettings. Override stores a value per section and
 * property. Each Get returns that value if present, ignoring DefaultValue and local, and otherwise
 * asks the wrapped settings. Puts and the two network flags go straight to the wrapped settings,
 * so a Put never changes or clears an override.
 */
using System.Collections.Generic;

namespace PridaLor.DeltaPDF.Settings
{
    public class OverrideSettings : ISettings
    {
        public bool IsNetworkIni { get { return old.IsNetworkIni; } }

        public bool IsNetworkWriteable { get { return old.IsNetworkWriteable; } }

        /// <summary>
        /// The key joins section and property with no separator, so ("PDF-Handler", "DPI") becomes
        /// "PDF-HandlerDPI" and any split of the same text shares an entry. A later Override on the
        /// same key replaces the value.
        /// </summary>
        private Dictionary<string, object> overrides;

        private ISettings old;

        /// <summary>
        /// previoussettings is kept and receives every Put and every Get that has no override.
        /// </summary>
        public OverrideSettings(ISettings previoussettings)
        {
            old = previoussettings;
            overrides = new Dictionary<string, object>();
        }

        public void Override(string SectionName, string PropertyName, object value)
        {
            overrides[SectionName + PropertyName] = value;
        }

        public bool GetBool(string SectionName, string PropertyName, bool DefaultValue, bool local)
        {
            object d;
            // A null stored under a key read here throws when unboxed to bool.
            return overrides.TryGetValue(SectionName + PropertyName, out d) ? (bool)d : old.GetBool(SectionName, PropertyName, DefaultValue, local);
        }

        public byte[] GetBytes(string SectionName, string PropertyName, byte[] DefaultValue, bool local)
        {
            object d;
            return overrides.TryGetValue(SectionName + PropertyName, out d) ? (byte[])d : old.GetBytes(SectionName, PropertyName, DefaultValue, local);
        }

        public double GetDouble(string SectionName, string PropertyName, double DefaultValue, bool local)
        {
            object d;
            // The stored object is unboxed, so it must be exactly the requested type.
            // Override("PDF-Handler", "DPI", 150.0) makes this return 150, while an int 150 stored
            // there throws InvalidCastException.
            return overrides.TryGetValue(SectionName + PropertyName, out d) ? (double)d : old.GetDouble(SectionName, PropertyName, DefaultValue, local);
        }

        public int GetInt(string SectionName, string PropertyName, int DefaultValue, bool local)
        {
            object d;
            return overrides.TryGetValue(SectionName + PropertyName, out d) ? (int)d : old.GetInt(SectionName, PropertyName, DefaultValue, local);
        }

        public long GetLong(string SectionName, string PropertyName, long DefaultValue, bool local)
        {
            object d;
            return overrides.TryGetValue(SectionName + PropertyName, out d) ? (long)d : old.GetLong(SectionName, PropertyName, DefaultValue, local);
        }

        public string GetString(string SectionName, string PropertyName, string DefaultValue, bool local)
        {
            object d;
            return overrides.TryGetValue(SectionName + PropertyName, out d) ? (string)d : old.GetString(SectionName, PropertyName, DefaultValue, local);
        }

        public void PutBool(string SectionName, string PropertyName, bool Value, bool local)
        {
            old.PutBool(SectionName, PropertyName, Value, local);
        }

        public void PutBytes(string SectionName, string PropertyName, byte[] Value, bool local)
        {
            old.PutBytes(SectionName, PropertyName, Value, local);
        }

        public void PutDouble(string SectionName, string PropertyName, double Value, bool local)
        {
            old.PutDouble(SectionName, PropertyName, Value, local);
        }

        public void PutInt(string SectionName, string PropertyName, int Value, bool local)
        {
            old.PutInt(SectionName, PropertyName, Value, local);
        }

        public void PutLong(string SectionName, string PropertyName, long Value, bool local)
        {
            old.PutLong(SectionName, PropertyName, Value, local);
        }

        public void PutString(string SectionName, string PropertyName, string Value, bool local)
        {
            old.PutString(SectionName, PropertyName, Value, local);
        }
    }
}
