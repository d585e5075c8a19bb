namespace PridaLor.DeltaPDF
{
    /// <summary>
    /// Every value is addressed by a section and a property name, and the local flag is passed on
    /// each call rather than set once, so one instance serves both stores. Left out, local is false.
    /// </summary>
    public interface ISettings
    {
        bool IsNetworkIni { get; }

        bool IsNetworkWriteable { get; }

        void PutInt(string SectionName, string PropertyName, int Value, bool local = false);

        void PutLong(string SectionName, string PropertyName, long Value, bool local);

        void PutString(string SectionName, string PropertyName, string Value, bool local = false);

        void PutBool(string SectionName, string PropertyName, bool Value, bool local = false);

        void PutBytes(string SectionName, string PropertyName, byte[] Value, bool local);
        void PutDouble(string SectionName, string PropertyName, double Value, bool local = false);

        int GetInt(string SectionName, string PropertyName, int DefaultValue, bool local = false);

        long GetLong(string SectionName, string PropertyName, long DefaultValue, bool local);

        string GetString(string SectionName, string PropertyName, string DefaultValue, bool local = false);

        bool GetBool(string SectionName, string PropertyName, bool DefaultValue = false, bool local = false);

        byte[] GetBytes(string SectionName, string PropertyName, byte[] DefaultValue, bool local);
        double GetDouble(string SectionName, string PropertyName, double DefaultValue, bool local = false);
    }
}
