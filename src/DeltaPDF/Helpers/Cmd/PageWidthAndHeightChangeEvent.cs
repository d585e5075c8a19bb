/*
 * Per-page event carrying a width and height as doubles, tagged PAGE_WIDTH_AND_HEIGHT_CHANGE; no
 * unit is set here.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public class PageWidthAndHeightChangeEvent : CommandLineToolPageEvent
    {
        public double Width { get; set; }

        public double Height { get; set; }

        public PageWidthAndHeightChangeEvent()
        {
            EventType = CommandLineEventType.PAGE_WIDTH_AND_HEIGHT_CHANGE;
        }
    }
}
