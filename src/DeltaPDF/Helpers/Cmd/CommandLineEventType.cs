/*
 * Kinds of command-line events: changes to one page's properties, changes to the whole document
 * such as page count, file names or ignoring bookmarks, plus errors and debug output.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public enum CommandLineEventType
    { 
        PAGE_CHANGE,
        PAGE_NAME_CHANGE,
        PAGE_STATUS_CHANGE,
        PAGE_PROGRESS_CHANGE,
        PAGE_IMAGE_FILE_NAMES_CHANGE,
        PAGE_COMPARISON_FILE_NAMES_CHANGE,
        PAGE_ORIGINAL_INDICES_CHANGE,
        PAGE_WIDTH_AND_HEIGHT_CHANGE,
        NUMBER_OF_PAGES_CHANGE,
        FILE_NAMES_CHANGE,
        IGNORE_BOOKMARKS_CHANGE,
        ERROR,
        DEBUG
    }
}
