/*
 * Per-page event carrying an array of comparison file names, tagged
 * PAGE_COMPARISON_FILE_NAMES_CHANGE after the base constructor runs.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public class PageComparisonFileNamesChangeEvent : CommandLineToolPageEvent
    {
        public string[] ComparisonFileNames { get; set; }

        public PageComparisonFileNamesChangeEvent()
        {
            EventType = CommandLineEventType.PAGE_COMPARISON_FILE_NAMES_CHANGE;
        }
    }
}
