/*
 * Event carrying a first and a second file name, tagged FILE_NAMES_CHANGE for deserialization.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public class FileNamesChangeEvent : CommandLineToolEvent
    {
        public string FirstFileName { get; set; }

        public string SecondFileName { get; set; }

        public FileNamesChangeEvent()
        {
            EventType = CommandLineEventType.FILE_NAMES_CHANGE;
        }
    }
}
