/*
 * Error event with a description and details, built by LogHelper.ReportError and tagged ERROR.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public class ErrorEvent : CommandLineToolEvent
    {
        public string Description { get; set; }

        public string Details { get; set; }

        public ErrorEvent()
        {
            EventType = CommandLineEventType.ERROR;
        }
    }
}
