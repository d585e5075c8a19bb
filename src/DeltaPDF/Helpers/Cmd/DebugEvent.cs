/*
 * Event carrying a free-text debug message, tagged DEBUG for deserialization.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public class DebugEvent : CommandLineToolEvent
    {
        public string DebugMessage { get; set; }

        public DebugEvent()
        {
            EventType = CommandLineEventType.DEBUG;
        }
    }
}
