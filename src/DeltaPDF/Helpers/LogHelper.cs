/*
 * Text logging and error reporting behind two separate switches: console text here and JSON events
 * in CommandLineToolEvent. Both are off until activated.
 */
using PridaLor.DeltaPDF.Helpers.Cmd;

namespace PridaLor.DeltaPDF.Helpers
{
    public static class LogHelper
    {
        private static bool consoleLogIsEnabled;

        public static void ActivateConsoleLog(bool enabled = true)
        {
            consoleLogIsEnabled = enabled;
        }

        public static void Log(string message)
        {
            if (consoleLogIsEnabled)
            {
                ConsoleLogHelper.Log(message);
            }
        }

        /// <summary>
        /// With both switches on, an error reaches the console twice: once as an ErrorEvent JSON
        /// line and once as text.
        /// </summary>
        public static void ReportError(string errorDescription, string errorDetails = "")
        {
            var error = new ErrorEvent()
            {
                Description = errorDescription,
                Details = errorDetails
            };

            CommandLineToolEvent.ReportEvent(error);

            LogError(errorDescription, errorDetails);
        }

        /// <summary>
        /// Blank details are dropped: ("Bad page", " ") logs "Error: Bad page", while ("Bad page",
        /// "p3") logs "Error: Bad page -&gt; p3".
        /// </summary>
        public static void LogError(string errorDescription, string errorDetails = "")
        {
            if (string.IsNullOrWhiteSpace(errorDetails))
            {
                Log("Error: " + errorDescription);
            }
            else
            {
                Log("Error: " + errorDescription + " -> " + errorDetails);
            }
        }
    }
}
