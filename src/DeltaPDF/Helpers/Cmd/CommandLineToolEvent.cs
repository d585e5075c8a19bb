/*
 * Base of the JSON events a command-line run prints, one per console line. Each subclass
 * constructor sets EventType, and ToJson serializes the runtime type with all its properties.
 * ReportEvent prints only after ActivateEventReporting has turned on the shared static switch.
 * Reading goes the other way: EventType picks the concrete type through ConvertEventEnumToType,
 * and the whole string is then read into that type.
 */
using System;
using Newtonsoft.Json;

namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public class CommandLineToolEvent
    {
        /// <summary>
        /// Process-wide and shared by every event; it stays off until ActivateEventReporting(true)
        /// is called.
        /// </summary>
        private static bool eventReportingIsEnabled = false;

        public static void ActivateEventReporting(bool enabled = true)
        {
            eventReportingIsEnabled = enabled;
        }

        public CommandLineEventType EventType { get; set; }

        /// <summary>
        /// Formatting.None keeps each event on a single line, so every reported event is one
        /// console line.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }

        /// <summary>
        /// Uses two passes: it reads the string as the base type to get EventType, then again as
        /// the mapped subclass. An EventType with no mapped type gives null, and so does the JSON
        /// literal null.
        /// </summary>
        public static CommandLineToolEvent DeserializeEventString(string eventJson)
        {
            var type = FindEventType(eventJson);
            if (type == null)
            {
                return null;
            }
            return JsonConvert.DeserializeObject(eventJson, type) as CommandLineToolEvent;
        }

        public static void ReportEvent(CommandLineToolEvent cmdEvent)
        {
            if (eventReportingIsEnabled)
            {
                // A null event prints an empty line.
                Console.WriteLine(cmdEvent?.ToJson());
            }
        }

        /// <summary>
        /// Must list every subclass with the EventType its constructor sets. A type missing here
        /// can still be reported, but it is never deserialized, since it maps to null.
        /// </summary>
        public static Type ConvertEventEnumToType(CommandLineEventType eventType)
        {
            switch (eventType)
            {
                case CommandLineEventType.PAGE_CHANGE:
                    return typeof(CommandLineToolPageEvent);

                case CommandLineEventType.PAGE_NAME_CHANGE:
                    return typeof(PageNameChangeEvent);

                case CommandLineEventType.PAGE_STATUS_CHANGE:
                    return typeof(PageStatusChangeEvent);

                case CommandLineEventType.PAGE_PROGRESS_CHANGE:
                    return typeof(PageProgressChangeEvent);

                case CommandLineEventType.PAGE_IMAGE_FILE_NAMES_CHANGE:
                    return typeof(PageImageFileNamesChangeEvent);

                case CommandLineEventType.PAGE_COMPARISON_FILE_NAMES_CHANGE:
                    return typeof(PageComparisonFileNamesChangeEvent);

                case CommandLineEventType.PAGE_ORIGINAL_INDICES_CHANGE:
                    return typeof(PageOriginalIndicesChangeEvent);

                case CommandLineEventType.PAGE_WIDTH_AND_HEIGHT_CHANGE:
                    return typeof(PageWidthAndHeightChangeEvent);

                case CommandLineEventType.NUMBER_OF_PAGES_CHANGE:
                    return typeof(NumberOfPagesChangeEvent);

                case CommandLineEventType.FILE_NAMES_CHANGE:
                    return typeof(FileNamesChangeEvent);

                case CommandLineEventType.IGNORE_BOOKMARKS_CHANGE:
                    return typeof(IgnoreBookmarksChangeEvent);

                case CommandLineEventType.ERROR:
                    return typeof(ErrorEvent);

                case CommandLineEventType.DEBUG:
                    return typeof(DebugEvent);

                default:
                    return null;
            }
        }

        private static Type FindEventType(string eventJson)
        {
            var partialEvent = JsonConvert.DeserializeObject(eventJson, typeof(CommandLineToolEvent)) as CommandLineToolEvent;

            if (partialEvent == null)
            {
                return null;
            }
            return ConvertEventEnumToType(partialEvent.EventType);
        }
    }
}
