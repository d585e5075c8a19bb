/*
 * Per-page event carrying a ComparisonStatus value, tagged PAGE_STATUS_CHANGE so deserialization
 * maps back here.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public class PageStatusChangeEvent : CommandLineToolPageEvent
    {
        public ComparisonStatus NewStatus { get; set; }

        public PageStatusChangeEvent()
        {
            EventType = CommandLineEventType.PAGE_STATUS_CHANGE;
        }
    }
}
