/*
 * Runs the external comparison tool as a hidden child process and applies the events it prints,
 * one per line on standard output, to the comparison results the UI shows. GetComparisonResults
 * builds the tool's arguments, starts it and blocks until it exits. Meanwhile each output line is
 * parsed into an event and routed to a handler that updates one page or one comparison. A
 * file-names event selects which comparison later page events apply to, so it must come before
 * them. An error event or a call to KillProcess ends the tool early; afterwards the method deletes
 * the output folder and returns the recorded error, or null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using PridaLor.DeltaPDF.Helpers.Cmd;
using Newtonsoft.Json;

namespace PridaLor.DeltaPDF
{
    public class CommandLineHelper
    {
        #region Private Fields

        /// <summary>
        /// Position in the UI collection of the comparison that page events update; set by each
        /// file-names event and 0 until the first one arrives.
        /// </summary>
        private int currentComparisonResultIndex;

        /// <summary>
        /// Set by KillProcess so that the non-zero exit code of a process ended on purpose is not
        /// reported as an unknown error.
        /// </summary>
        private bool processCanceled;

        /// <summary>
        /// Error returned by GetComparisonResults; filled by an error event from the tool, by a
        /// failed temp-folder delete or by a non-zero exit code.
        /// </summary>
        private ErrorModel error;

        /// <summary>
        /// Kept in a field, not a local, so KillProcess can reach the running tool while
        /// GetComparisonResults is blocked waiting on it.
        /// </summary>
        private Process process;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// The handlers update this collection in place, finding entries by their two file names,
        /// so it should already hold an entry for each pair the tool reports.
        /// </summary>
        public CommandLineHelper(ObservableCollection<ComparisonResults> comparisonResults)
        {
            ComparisonResultsFromUI = comparisonResults;
        }

        #endregion Public Constructors

        #region Properties

        private ObservableCollection<ComparisonResults> ComparisonResultsFromUI { get; set; }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Compares two files using the CMD interface
        /// </summary>
        /// <param name="options"></param>
        /// <param name="reProcessIndices">Dictionary of page indices by comparisonResult index that need to be reprocessed. Should be null if it is a fresh comparison and not a reprocess</param>
        /// <returns></returns>
        public ErrorModel GetComparisonResults(CommandLineOptions options, Dictionary<int, List<Tuple<int, string, string>>> reProcessIndices = null)
        {

            // Cleared for each run so a cancel from an earlier run does not hide this run's exit
            // code.
            processCanceled = false;
            string reProcessJsonString = "";
            if (reProcessIndices != null)
            {
                // Keys are comparison indices and values list the pages to redo; Json.NET writes
                // each tuple as an object with Item1, Item2 and Item3.
                var reProcessJson = JsonConvert.SerializeObject(reProcessIndices, Formatting.None);
                // Each quote in the JSON is doubled so the whole text stays one quoted argument;
                // for example {"2":[]} is passed as --reprocess "{""2"":[]}".
                reProcessJsonString = "--reprocess \"" + reProcessJson.Replace("\"", "\"\"") + "\"";
            }
            // The tool's output folder, under the user's temp directory; it is deleted after the
            // run.
            string tempDir = Path.Combine(Path.GetTempPath(), "PridaLor", "DeltaPDF");
            // A backslash before a closing quote would escape it, so a path ending in one (a drive
            // root such as E:\) gets it doubled.
            string arguments = "-o \"" + options.FirstPath + (options.FirstPath.EndsWith("\\") ? "\\" : "") + "\" -m \"" + options.SecondPath
                + (options.SecondPath.EndsWith("\\") ? "\\" : "") + "\" --output \"" + tempDir + "\" " + (options.Invert ? "--invert" : "")
                + " " + (options.ShowHighlights ? "--highlightchanges" : "")
                + " -v --nosaveresults " + reProcessJsonString;

            this.process = new Process();
            this.process.StartInfo.FileName = GetCommandLineToolPath();
            this.process.StartInfo.Arguments = arguments;
            // Redirecting the tool's streams requires UseShellExecute to be false.
            this.process.StartInfo.UseShellExecute = false;
            this.process.StartInfo.RedirectStandardOutput = true;
            this.process.StartInfo.RedirectStandardError = true;
            this.process.StartInfo.CreateNoWindow = true;
            // The handler runs on a background thread for each line the tool prints, while this
            // method waits below.
            this.process.OutputDataReceived += new DataReceivedEventHandler(Process_OutputDataReceived);

            process.Start();
            process.BeginOutputReadLine();
            // The error stream is read too, and dropped, so that a tool writing more to it than
            // the pipe holds does not block.
            process.BeginErrorReadLine();
            // Without a timeout, WaitForExit also waits until the redirected output has been read
            // to its end, so every event has been handled before the handler is detached and the
            // results are checked.
            process.WaitForExit();
            process.OutputDataReceived -= new DataReceivedEventHandler(Process_OutputDataReceived);

            // No more events arrive once the tool has exited, so the reference to the UI
            // collection is dropped.
            this.ComparisonResultsFromUI = null;

            try
            {
                //Delete output directory
                if (Directory.Exists(tempDir))
                {
                    DirectoryInfo tempFilesDir = new DirectoryInfo(tempDir);
                    tempFilesDir.Delete(true);
                }
            }
            catch (Exception err)
            {
                // A failed cleanup is reported as the run's error, replacing any error the tool
                // sent.
                this.error = new ErrorModel { Description = "Could not delete the temp output folder", Details = err.Message };
            }

            // A non-zero exit code becomes an error only when the run was not cancelled and
            // nothing else was recorded; an exit code of 3 gives the details Process finished with
            // code "3".
            if (!processCanceled && process.ExitCode != 0 && error == null)
            {
                error = new ErrorModel { Description = "Unknown error", Details = string.Format("Process finished with code \"{0}\"", process.ExitCode) };
            }
            // The exit code has been read, so the process's handle and streams are released.
            process.Dispose();
            // Cleared so a later KillProcess call finds no process and only sets the flag.
            process = null;

            return error;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// The data is null when the stream ends and empty for blank lines, and both are skipped. A
        /// line that does not parse as an event is shown in a modal box and otherwise ignored,
        /// while the tool keeps running.
        /// </summary>
        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                CommandLineToolEvent receivedEvent = CommandLineToolEvent.DeserializeEventString(e.Data);
                if (receivedEvent == null)
                {
                    //Unknown event
                    MessageBox.Show("Unknown event. Process may not finish correctly. Here is the received data:" + "\r\n" + e.Data, "CommandLine Event Handler", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                ProcessReceivedEvent(receivedEvent);
            }
        }

        /// <summary>
        /// Casts the event to the type matching its EventType and hands it to that handler; event
        /// types without a case are ignored.
        /// </summary>
        private void ProcessReceivedEvent(CommandLineToolEvent receivedEvent)
        {
            switch (receivedEvent.EventType)
            {
                case CommandLineEventType.PAGE_NAME_CHANGE:
                    ProcessPageNameChangeEvent(receivedEvent as PageNameChangeEvent);
                    break;

                case CommandLineEventType.PAGE_STATUS_CHANGE:
                    ProcessPageStatusChangeEvent(receivedEvent as PageStatusChangeEvent);
                    break;

                case CommandLineEventType.PAGE_PROGRESS_CHANGE:
                    ProcessPageProgressChangeEvent(receivedEvent as PageProgressChangeEvent);
                    break;

                case CommandLineEventType.PAGE_IMAGE_FILE_NAMES_CHANGE:
                    ProcessPageImageFileNamesChangeEvent(receivedEvent as PageImageFileNamesChangeEvent);
                    break;

                case CommandLineEventType.PAGE_COMPARISON_FILE_NAMES_CHANGE:
                    ProcessPageComparisonFileNamesChangeEvent(receivedEvent as PageComparisonFileNamesChangeEvent);
                    break;

                case CommandLineEventType.PAGE_ORIGINAL_INDICES_CHANGE:
                    ProcessPageOriginalIndicesChangeEvent(receivedEvent as PageOriginalIndicesChangeEvent);
                    break;

                case CommandLineEventType.PAGE_WIDTH_AND_HEIGHT_CHANGE:
                    ProcessPageWidthAndHeightChangeEvent(receivedEvent as PageWidthAndHeightChangeEvent);
                    break;

                case CommandLineEventType.NUMBER_OF_PAGES_CHANGE:
                    ProcessNumberOfPagesChangeEvent(receivedEvent as NumberOfPagesChangeEvent);
                    break;

                case CommandLineEventType.FILE_NAMES_CHANGE:
                    ProcessFileNamesChangeEvent(receivedEvent as FileNamesChangeEvent);
                    break;

                case CommandLineEventType.IGNORE_BOOKMARKS_CHANGE:
                    ProcessIgnoreBookmarksChangeEvent(receivedEvent as IgnoreBookmarksChangeEvent);
                    break;

                case CommandLineEventType.ERROR:
                    ProcessErrorEvent(receivedEvent as ErrorEvent);
                    break;

                case CommandLineEventType.DEBUG:
                    ProcessDebugEvent(receivedEvent as DebugEvent);
                    break;
            }
        }

        /// <summary>
        /// Each page handler writes into Pages[PageIndex] of the comparison chosen by the last
        /// file-names event, so the page index must lie within that comparison's page list.
        /// </summary>
        private void ProcessPageNameChangeEvent(PageNameChangeEvent pageNameChangeEvent)
        {
            this.ComparisonResultsFromUI[this.currentComparisonResultIndex].Pages[pageNameChangeEvent.PageIndex].Name = pageNameChangeEvent.PageName;
        }

        private void ProcessPageStatusChangeEvent(PageStatusChangeEvent pageStatusChangeEvent)
        {
            this.ComparisonResultsFromUI[this.currentComparisonResultIndex].Pages[pageStatusChangeEvent.PageIndex].Status = pageStatusChangeEvent.NewStatus;
        }

        private void ProcessPageProgressChangeEvent(PageProgressChangeEvent pageProgressChangeEvent)
        {
            var page = this.ComparisonResultsFromUI[this.currentComparisonResultIndex].Pages[pageProgressChangeEvent.PageIndex];
            page.ProcessingPercentage = pageProgressChangeEvent.ProgressPercentage;

            // A page flagged for reprocessing loses the flag once its progress reaches exactly
            // 100.
            if (page.ShouldReprocess && page.ProcessingPercentage == 100)
            {
                page.ShouldReprocess = false;
            }
        }

        private void ProcessPageImageFileNamesChangeEvent(PageImageFileNamesChangeEvent pageImageFileNamesChangeEvent)
        {
            var page = this.ComparisonResultsFromUI[this.currentComparisonResultIndex].Pages[pageImageFileNamesChangeEvent.PageIndex];
            page.OriginalImageFilename = pageImageFileNamesChangeEvent.OriginalImageFileName;
            page.ModifiedImageFilename = pageImageFileNamesChangeEvent.ModifiedImageFileName;
        }

        private void ProcessPageComparisonFileNamesChangeEvent(PageComparisonFileNamesChangeEvent pageComparisonFileNamesChangeEvent)
        {
            this.ComparisonResultsFromUI[this.currentComparisonResultIndex].Pages[pageComparisonFileNamesChangeEvent.PageIndex].ComparisonImageFilenames = pageComparisonFileNamesChangeEvent.ComparisonFileNames;
        }

        private void ProcessPageOriginalIndicesChangeEvent(PageOriginalIndicesChangeEvent pageOriginalIndicesChangeEvent)
        {
            var page = this.ComparisonResultsFromUI[this.currentComparisonResultIndex].Pages[pageOriginalIndicesChangeEvent.PageIndex];
            page.OriginalPageIndex1 = pageOriginalIndicesChangeEvent.OriginalIndex1;
            page.OriginalPageIndex2 = pageOriginalIndicesChangeEvent.OriginalIndex2;
        }

        private void ProcessPageWidthAndHeightChangeEvent(PageWidthAndHeightChangeEvent pageWidthAndHeightChangeEvent)
        {
            var page = this.ComparisonResultsFromUI[this.currentComparisonResultIndex].Pages[pageWidthAndHeightChangeEvent.PageIndex];
            page.Width = pageWidthAndHeightChangeEvent.Width;
            page.Height = pageWidthAndHeightChangeEvent.Height;
        }

        private void ProcessNumberOfPagesChangeEvent(NumberOfPagesChangeEvent numberOfPagesChangeEvent)
        {
            this.ComparisonResultsFromUI[this.currentComparisonResultIndex].NumberOfPages = numberOfPagesChangeEvent.NumberOfPages;
        }

        private void ProcessFileNamesChangeEvent(FileNamesChangeEvent fileNamesChangeEvent)
        {
            // Switches the target comparison for all later events; the search returns -1 when no
            // entry has both names.
            this.currentComparisonResultIndex = FindMatchingComparisonResultInstance(this.ComparisonResultsFromUI, fileNamesChangeEvent.FirstFileName, fileNamesChangeEvent.SecondFileName);
        }

        private void ProcessIgnoreBookmarksChangeEvent(IgnoreBookmarksChangeEvent ignoreBookmarksChangeEvent)
        {
            this.ComparisonResultsFromUI[this.currentComparisonResultIndex].ComparedByIndex = ignoreBookmarksChangeEvent.IgnoreBookmarks;
        }

        /// <summary>
        /// Stores the tool's error and ends the process; KillProcess also sets processCanceled, so
        /// the later exit-code check leaves this error in place.
        /// </summary>
        private void ProcessErrorEvent(ErrorEvent errorEvent)
        {
            this.error = new ErrorModel { Description = errorEvent.Description, Details = errorEvent.Details };
            KillProcess();
        }

        private void ProcessDebugEvent(DebugEvent debugEvent)
        {
            var message = debugEvent.DebugMessage;
        }

        /// <summary>
        /// Linear search for the first entry whose FirstName and SecondName both equal the given
        /// names by ordinal, case-sensitive comparison; -1 if none does.
        /// </summary>
        private int FindMatchingComparisonResultInstance(ObservableCollection<ComparisonResults> results, string firstFileName, string secondFileName)
        {
            int index = -1;

            for (int i = 0; i < results.Count; i++)
            {
                if (results[i].FirstName == firstFileName && results[i].SecondName == secondFileName)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Public so a run can be cancelled from outside; the flag is set before the kill so the
        /// forced exit is not reported as an error. The process is left alone when none is running
        /// or it has already exited.
        /// </summary>
        public void KillProcess()
        {
            this.processCanceled = true;
            if (process != null && !process.HasExited)
            {
                process?.Kill();
            }
        }

        /// <summary>
        /// The tool is expected in the same folder as the running assembly.
        /// </summary>
        private string GetCommandLineToolPath()
        {
            var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Path.Combine(directory, "DeltaPDFCmd.exe");
        }

        #endregion Private Methods
    }
}
