/*
 * Event carrying the ignore-bookmarks flag, tagged IGNORE_BOOKMARKS_CHANGE so deserialization maps
 * back here.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public class IgnoreBookmarksChangeEvent : CommandLineToolEvent
    {
        public bool IgnoreBookmarks { get; set; }

        public IgnoreBookmarksChangeEvent()
        {
            EventType = CommandLineEventType.IGNORE_BOOKMARKS_CHANGE;
        }
    }
}
