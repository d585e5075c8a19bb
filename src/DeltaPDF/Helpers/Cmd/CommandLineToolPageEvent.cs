/*
 * Per-page event base; a PageIndex of -1 means unset, and subclass constructors overwrite
 * PAGE_CHANGE with their own type.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public class CommandLineToolPageEvent : CommandLineToolEvent
    {
        public int PageIndex { get; set; }

        public string PageName { get; set; }

        public CommandLineToolPageEvent()
        {
            EventType = CommandLineEventType.PAGE_CHANGE;
            PageIndex = -1;
        }
    }
}
