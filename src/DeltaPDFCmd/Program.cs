namespace PridaLor.DeltaPDF
{
    /// <summary>
    /// DeltaPDFCmd.exe: the command line that DeltaPDF.exe runs (CommandLineHelper) and users run.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            return Standalone.StaticMain(args);
        }
    }
}
