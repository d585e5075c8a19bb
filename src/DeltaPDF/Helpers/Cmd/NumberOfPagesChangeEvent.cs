/*
 * Event carrying a page count, tagged NUMBER_OF_PAGES_CHANGE so deserialization maps back to this
 * class.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public class NumberOfPagesChangeEvent : CommandLineToolEvent
    {
        public int NumberOfPages { get; set; }

        public NumberOfPagesChangeEvent()
        {
            EventType = CommandLineEventType.NUMBER_OF_PAGES_CHANGE;
        }
    }
}
