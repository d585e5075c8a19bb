namespace PridaLor.DeltaPDF
{
    /// <summary>
    /// Every value is addressed by a section and a property name, and the local flag is passed on
    /// each call rather than set once, so one instance serves both stores.
    /// </summary>
    public interface ISettings
    {
        bool IsNetworkIni { get; }

        bool IsNetworkWriteable { get; }

        void PutInt(string SectionName, string PropertyName, int Value, bool local);

        void PutLong(string SectionName, string PropertyName, long Value, bool local);

        void PutString(string SectionName, string PropertyName, string Value, bool local);

        void PutBool(string SectionName, string PropertyName, bool Value, bool local);

        void PutBytes(string SectionName, string PropertyName, byte[] Value, bool local);
        void PutDouble(string SectionName, string PropertyName, double Value, bool local);

        int GetInt(string SectionName, string PropertyName, int DefaultValue, bool local);

        long GetLong(string SectionName, string PropertyName, long DefaultValue, bool local);

        string GetString(string SectionName, string PropertyName, string DefaultValue, bool local);

        bool GetBool(string SectionName, string PropertyName, bool DefaultValue, bool local);

        byte[] GetBytes(string SectionName, string PropertyName, byte[] DefaultValue, bool local);
        double GetDouble(string SectionName, string PropertyName, double DefaultValue, bool local);
    }
}
