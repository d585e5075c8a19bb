/*
 * Per-page event carrying OldName alongside the inherited PageName, tagged PAGE_NAME_CHANGE.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public class PageNameChangeEvent : CommandLineToolPageEvent
    {
        public string OldName { get; set; }

        public PageNameChangeEvent()
        {
            EventType = CommandLineEventType.PAGE_NAME_CHANGE;
        }
    }
}
