/*
 * Data shape for a saved comparison bundle: a version string, processor name, the First and Second
 * strings, invert and highlight flags, and the comparison results.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace PridaLor.DeltaPDF.GUI {
    public class SaveBundleInfo {
        public string Version { get; set; }   
        [JsonIgnore] public const string CurrentVersion = "1.1";
        public string ProcessorName { get; set; }
        public string First { get; set; }
        public string Second { get; set; }
        public bool Invert { get; set; }
        public bool DoHighlight { get; set; }
        public ObservableCollection<ComparisonResults> Comparisons { get; set; }
    }
}
