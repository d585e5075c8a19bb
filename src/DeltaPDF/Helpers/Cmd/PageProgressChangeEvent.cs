/*
 * Per-page event carrying a progress percentage, tagged PAGE_PROGRESS_CHANGE; no range is enforced
 * on it.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public class PageProgressChangeEvent : CommandLineToolPageEvent
    {
        public int ProgressPercentage { get; set; }

        public PageProgressChangeEvent()
        {
            EventType = CommandLineEventType.PAGE_PROGRESS_CHANGE;
        }
    }
}
