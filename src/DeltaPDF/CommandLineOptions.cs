/*
 * Holds the two input paths and option flags for a comparison run; GetComparisonResults reads the
 * paths, Invert and ShowHighlights.
 */
namespace PridaLor.DeltaPDF
{
    public class CommandLineOptions
    {
        public bool IsFileComparison { get; set; }

        public string FirstPath { get; set; }

        public string SecondPath { get; set; }

        public bool Invert { get; set; }
        public bool ShowHighlights { get; set; }
        public bool NoLayers { get; set; }
    }
}
