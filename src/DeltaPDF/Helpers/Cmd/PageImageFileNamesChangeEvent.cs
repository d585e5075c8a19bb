/*
 * Per-page event carrying original and modified image file names; its constructor replaces the
 * base's PAGE_CHANGE with PAGE_IMAGE_FILE_NAMES_CHANGE.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public class PageImageFileNamesChangeEvent : CommandLineToolPageEvent
    {
        public string OriginalImageFileName { get; set; }

        public string ModifiedImageFileName { get; set; }

        public PageImageFileNamesChangeEvent()
        {
            EventType = CommandLineEventType.PAGE_IMAGE_FILE_NAMES_CHANGE;
        }
    }
}
