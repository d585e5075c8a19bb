/*
 * Per-page event carrying OriginalIndex1 and OriginalIndex2, tagged PAGE_ORIGINAL_INDICES_CHANGE
 * for deserialization.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public class PageOriginalIndicesChangeEvent : CommandLineToolPageEvent
    {
        public int OriginalIndex1 { get; set; }

        public int OriginalIndex2 { get; set; }

        public PageOriginalIndicesChangeEvent()
        {
            EventType = CommandLineEventType.PAGE_ORIGINAL_INDICES_CHANGE;
        }
    }
}
