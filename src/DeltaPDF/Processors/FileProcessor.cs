/*
 * Compares two individual documents that the user picks, page by page, and is exported to the
 * composition container as a shared processor. TabPage builds the selection control from stored
 * settings, and each edit there is written back to settings and mirrored into First, Second and
 * the option properties. CanStart checks those paths, and PreProcess wraps them into a single
 * ComparisonResults. Process then pairs pages by first-level bookmark names when both handlers
 * support bookmarks, and otherwise by position; it renders black-and-white page images, runs
 * BitmapComparer, stamps a watermark on unmatched or identical pages, and reports every change
 * through CommandLineToolEvent. ReProcess later recompares flagged pages from the images already
 * stored on them.
 */
namespace PridaLor.DeltaPDF.Processors
{
    using System;
    using PridaLor.DeltaPDF.Handlers.PDF;
    using PridaLor.DeltaPDF.GUI;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Controls;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;
    using Ookii.Dialogs.Wpf;
    using PridaLor.DeltaPDF.Helpers.Cmd;

    /// <summary>
    /// Registered under the contract name "File" as an IProcessor; with the Shared policy the
    /// container hands every importer the same instance, so First, Second and the option flags are
    /// shared by all of them.
    /// </summary>
    [Export("File", typeof(IProcessor))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class FileProcessor : IProcessor, INotifyPropertyChanged
    {
        /// <summary>
        /// Settings section that every read and write in this class uses, except the "General" keys
        /// read while comparing; the key constants below are looked up inside it.
        /// </summary>
        private const string SECTION_NAME = "FileProcessor";
        private const string FIRST_LOCATION = "FileOne";
        private const string SECOND_LOCATION = "FileTwo";
        /// <summary>
        /// Used both as the settings key and as the property-change name, and it matches the
        /// IgnoreSizeDifferences property name, so bindings on that property are notified.
        /// </summary>
        private const string IGNORESIZEDIFFERENCES = "IgnoreSizeDifferences";
        /// <summary>
        /// Used only as a settings key; its text differs from the Invert property name, so the
        /// Invert setter raises its change with a literal name instead.
        /// </summary>
        private const string INVERT = "InvertOutput";
        private const string DOHIGHLIGHT = "ShowHighlights";
        /// <summary>
        /// Side length in pixels given to both preview buttons, and the size passed to SetPreview
        /// when it draws a thumbnail.
        /// </summary>
        private const int PREVIEW_BUTTON_SIZE = 80;

        /// <summary>
        /// ARGB colours for the watermark text, alpha first: the Missing red and the Same blue use
        /// alpha 45 of 255 so the page shows through, while the Extra green uses alpha 128 and is
        /// more opaque.
        /// </summary>
        private static Color MissingColor = Color.FromArgb(45, 255, 0, 0);
        private static Color ExtraColor = Color.FromArgb(128, 0, 255, 0);
        private static Color SameColor = Color.FromArgb(45, 0, 0, 255);
        /// <summary>
        /// Texts stamped in the middle of pages found in only one document, or found in both
        /// without differences.
        /// </summary>
        private static string MissingText = "Missing Document";
        private static string ExtraText = "Extra Document";
        private static string SameText = "No Differences";

        /// <summary>
        /// Backing field filled by the container import on the private Settings property.
        /// </summary>
        private ISettings settings;
        /// <summary>
        /// The setter raises a change for TabPage as well, because TabPage reads Settings on every
        /// get and a bound view has to rebuild the control once settings arrive.
        /// </summary>
        [Import]
        private ISettings Settings
        {
            get { return this.settings; }
            set
            {
                // object.Equals copes with null on either side, so assigning the same instance, or
                // null twice, raises no events.
                if (object.Equals(this.settings, value))
                    return;
                this.settings = value;
                this.OnPropertyChanged("TabPage");
                this.OnPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Source of the file handlers; Browse reads their filters, and Process looks up a handler
        /// for each file name.
        /// </summary>
        private IHandlers handlers;
        /// <summary>
        /// Imported through a private property, so it is only set once composition has run; Browse
        /// and Process fail before that.
        /// </summary>
        [Import(typeof(IHandlers))]
        private IHandlers Handlers
        {
            get { return this.handlers; }
            set
            {
                if (object.Equals(this.handlers, value))
                    return;
                this.handlers = value;
                this.OnPropertyChanged("TabPage");
                this.OnPropertyChanged("Handlers");
            }
        }

        /// <summary>
        /// Path of the original document. Its setter also raises CanStart, because the validation
        /// result depends on it.
        /// </summary>
        private string first;
        public string First
        {
            get { return this.first; }
            set
            {
                // Ordinal comparison, so a change only in letter case still counts as a change and
                // raises both notifications.
                if (string.Equals(this.first, value, StringComparison.Ordinal))
                    return;
                this.first = value;
                this.OnPropertyChanged("CanStart");
                this.OnPropertyChanged("First");
            }
        }

        /// <summary>
        /// Path of the changed document, handled in the same way as First.
        /// </summary>
        private string second;
        public string Second
        {
            get { return this.second; }
            set
            {
                if (string.Equals(this.second, value, StringComparison.Ordinal))
                    return;
                this.second = value;
                this.OnPropertyChanged("CanStart");
                this.OnPropertyChanged("Second");
            }
        }

        /// <summary>
        /// The imports are set after this constructor has run, so nothing that needs Settings or
        /// Handlers can run here.
        /// </summary>
        public FileProcessor() { }

        /// <summary>
        /// Loaded from settings, with true as the default, by TabPage and by
        /// SetIgnoreSizeDifferencesUsingINI.
        /// </summary>
        private bool ignoreSizeDifferences;

        /// <summary>
        /// Setting for ignoring size differences.
        /// </summary>
        public bool IgnoreSizeDifferences
        {
            get
            {
                return this.ignoreSizeDifferences;
            }

            set
            {
                if (this.ignoreSizeDifferences != value)
                {
                    this.ignoreSizeDifferences = value;
                    this.OnPropertyChanged(IGNORESIZEDIFFERENCES);
                }
            }
        }

        /// <summary>
        /// Passed as the Invert argument to BitmapComparer.Compare in every comparison pass.
        /// </summary>
        private bool invert;

        /// <summary>
        /// Setting for inverting the Red/Blue colors.
        /// </summary>
        public bool Invert
        {
            get
            {
                return this.invert;
            }

            set
            {
                if (this.invert != value)
                {
                    this.invert = value;
                    this.OnPropertyChanged("Invert");
                }
            }
        }

        /// <summary>
        /// Passed to BitmapComparer.Compare as its highlight flag; TabPage loads it from settings
        /// with true as the default.
        /// </summary>
        private bool doHighlight;

        public bool DoHighlight
        {
            get
            {
                return this.doHighlight;
            }

            set
            {
                if (this.doHighlight != value)
                {
                    this.doHighlight = value;
                    this.OnPropertyChanged("DoHighlight");
                }
            }
        }

        public string ShortName
        {
            get
            {
                return "files";
            }
        }

        public double Order
        {
            get
            {
                return 10;
            }
        }

        /// <summary>
        ///     Gets the title.
        /// </summary>
        public string Title
        {
            get
            {
                return "Individual Files";
            }
        }

        private bool isSelected;

        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }

            set
            {
                if (this.isSelected != value)
                {
                    this.isSelected = value;
                    this.OnPropertyChanged("IsSelected");
                }
            }
        }

        private int index;

        public int Index
        {
            get
            {
                return this.index;
            }

            set
            {
                if (this.index != value)
                {
                    this.index = value;
                    this.OnPropertyChanged("Index");
                }
            }
        }

        /// <summary>
        /// Written as a side effect of reading CanStart, so it describes the most recent
        /// validation.
        /// </summary>
        private string errorMessage;

        public string ErrorMessage
        {
            get
            {
                return this.errorMessage;
            }

            set
            {
                if (string.Equals(this.errorMessage, value, StringComparison.Ordinal))
                    return;
                this.errorMessage = value;
                this.OnPropertyChanged("ErrorMessage");
            }
        }

        /// <summary>
        ///     Gets the tab page.
        /// </summary>
        public Control TabPage
        {
            // Each read builds a new control and reloads every value from settings, overwriting
            // First, Second and the three option properties, so two reads give two independent
            // controls, each with its own callbacks.
            get
            {
                var tab = new TwoSelect()
                {
                    LabelOne = "Original:",
                    LabelTwo = "Changed:",
                    BrowseButtonResource = "/Resources/document.png",
                    Description = "To compare two files directly, fill in the paths below or use the browse buttons to find the files.",
                    BrowseFunction = this.Browse,
                };
                // Samples are looked up in a Sample folder beside the entry assembly; the same
                // folder is the browse default when no path is set.
                var folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                // Chained assignment: the stored path, or the bundled sample when none is stored,
                // goes to both the control and this processor. Setting First here raises CanStart.
                tab.ValueOne = this.First = this.Settings.GetString(SECTION_NAME, FIRST_LOCATION, Path.Combine(folder, @"Sample\original.pdf"));
                tab.ValueTwo = this.Second = this.Settings.GetString(SECTION_NAME, SECOND_LOCATION, Path.Combine(folder, @"Sample\changed.pdf"));
                // IgnoreSizeDifferences and ShowHighlights default to true when nothing is stored;
                // the Invert read passes no default of its own.
                tab.IgnoreSizeDifferences = this.IgnoreSizeDifferences = this.Settings.GetBool(SECTION_NAME, IGNORESIZEDIFFERENCES, true);
                tab.InvertOutput = this.Invert = this.Settings.GetBool(SECTION_NAME, INVERT);
                tab.ShowHighlights = this.DoHighlight = this.Settings.GetBool(SECTION_NAME, DOHIGHLIGHT, true);

                // Runs on each edit of the first path: it saves the path, resets the button to a
                // square preview size, and clears it before a background worker draws the new
                // thumbnail, so the UI thread is not blocked while the document is read.
                tab.ValueOneChanged = (val) =>
                {
                    // save to settings
                    this.Settings.PutString(SECTION_NAME, FIRST_LOCATION, val);
                    
                    tab.Browse1.Width = tab.Browse1.Height = PREVIEW_BUTTON_SIZE;

                    EyeCandy.ClearButton(tab.Browse1);
                    BackgroundWorker worker = new BackgroundWorker();
                    // SetPreview runs on a thread-pool thread; only the redraw in the completion
                    // handler touches the button afterwards.
                    worker.DoWork += (s, args) =>
                    {
                        EyeCandy.SetPreview(tab.Browse1, val, PREVIEW_BUTTON_SIZE);
                    };
                    // The completion handler redraws the button and disposes the worker, so each
                    // edit's worker is released once its preview is drawn.
                    worker.RunWorkerCompleted += (s, args) =>
                    {
                        tab.Browse1.InvalidateVisual();
                        worker.Dispose();
                    };
                    worker.RunWorkerAsync();

                    // Updated last, after the settings write and the start of the preview; the
                    // setter raises CanStart so the start button re-evaluates.
                    this.First = val;
                };
                // Same sequence for the changed document, using the second button and settings
                // key.
                tab.ValueTwoChanged = (val) =>
                {
                    // save to settings
                    this.Settings.PutString(SECTION_NAME, SECOND_LOCATION, val);

                    tab.Browse2.Width = tab.Browse2.Height = PREVIEW_BUTTON_SIZE;

                    EyeCandy.ClearButton(tab.Browse2);
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += (s, args) =>
                    {
                        EyeCandy.SetPreview(tab.Browse2, val, PREVIEW_BUTTON_SIZE);
                    };
                    worker.RunWorkerCompleted += (s, args) =>
                    {
                        tab.Browse2.InvalidateVisual();
                        worker.Dispose();
                    };
                    worker.RunWorkerAsync();

                    this.Second = val;
                };
                // Each option callback writes the setting first and then mirrors the value into
                // the matching property, so settings and processor stay in step.
                tab.IgnoreSizeDifferencesChanged = (val) =>
                {
                    this.Settings.PutBool(SECTION_NAME, IGNORESIZEDIFFERENCES, val);
                    this.IgnoreSizeDifferences = val;
                };
                tab.InvertOutputChanged = (val) =>
                {
                    this.Settings.PutBool(SECTION_NAME, INVERT, val);
                    this.Invert = val;
                };
                tab.ShowHighlightsChanged = (val) =>
                {
                    this.Settings.PutBool(SECTION_NAME, DOHIGHLIGHT, val);
                    this.DoHighlight = val;
                };
                // Calling both path callbacks once with the loaded values draws the initial
                // previews and writes the paths back to settings. Setting First and Second again
                // raises nothing, because the values are unchanged.
                tab.ValueOneChanged(tab.ValueOne);
                tab.ValueTwoChanged(tab.ValueTwo);
                return tab;
            }
        }


        ///
        /// Generate a watermark for the page that shouldn't exist
        /// 
        #region Add Watermark

        #region Find Fit Font Size
        private static Font FindFont(Graphics g, String longString, SizeF Room, Font PreferedFont)
        {
            SizeF RealSize = g.MeasureString(longString, PreferedFont);

            float HeightScaleRatio = Room.Height / RealSize.Height;
            float WidthScaleRatio = Room.Width / RealSize.Width;

            float ScaleRatio;

            if (HeightScaleRatio < WidthScaleRatio)
                ScaleRatio = HeightScaleRatio;
            else
                ScaleRatio = WidthScaleRatio;

            float ScaleFontSize = PreferedFont.Size * ScaleRatio;

            return new Font(PreferedFont.FontFamily, ScaleFontSize);
        }
        #endregion

        /// <summary>
        /// Renders a page through the handler, copies the first image of the returned pair onto a
        /// fresh bitmap, and writes the text across its centre in the given colour. The pair is
        /// disposed when the method returns, so the copy is what the caller receives and must
        /// dispose.
        /// </summary>
        private static Bitmap GetPageWithWatermark(IFileHandler handler, IDisposable token, int page, float width, float height, string text, Color color)
        {
            using (var bmps = handler.GetPageImageBW(token, page, width, height))
            {
                var pageBitmap = bmps.Bitmap1;

                Bitmap newBitmap = new Bitmap(pageBitmap.Width, pageBitmap.Height);//create a bitmap the size you want, with it's pixelformat set to Format32bppArgb
                // Copies the source's DPI onto the new bitmap so both report the same physical
                // size.
                newBitmap.SetResolution(pageBitmap.HorizontalResolution, pageBitmap.VerticalResolution);
                using (Graphics graphics = Graphics.FromImage(newBitmap))
                using (Font DefaultFont = new Font("Segoe UI", 36, FontStyle.Bold))
                {
                    // Draws the page pixels one for one from the top-left corner, clipped to a
                    // rectangle of the same size, so nothing is scaled.
                    graphics.DrawImageUnscaledAndClipped(pageBitmap, new Rectangle(0, 0, pageBitmap.Width, pageBitmap.Height));
                    // Centring on both axes puts the text in the middle of the page rectangle that
                    // FindFont sized it for.
                    StringFormat format = new StringFormat();
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    var brush = new SolidBrush(color);
                    var rec = new RectangleF(0, 0, pageBitmap.Width, pageBitmap.Height);
                    // DefaultFont is only the template that gets measured; the fitted font is
                    // disposed right after the one draw.
                    using (Font fittedFont = FindFont(graphics, text, rec.Size, DefaultFont))
                    {
                        graphics.DrawString(text, fittedFont, brush, rec, format);
                    }
                    brush.Dispose();
                    format.Dispose();
                }
                return newBitmap;
            }
        }
        #endregion

        /// <summary>
        /// Opens a file picker whose filter string joins each handler's Filter with "|" and ends
        /// with an all-files entry, and returns the chosen path, or the incoming value unchanged
        /// when the dialog is cancelled. Example: two handlers with filters "A|*.a" and "B|*.b"
        /// give "A|*.a|B|*.b|All Files (*.*)|*.*".
        /// </summary>
        private string Browse(string val)
        {
            var dialog = new VistaOpenFileDialog();
            dialog.Multiselect = false;
            dialog.DefaultExt = ".pdf";
            string filters = "";
            foreach (var handler in this.Handlers.FileHandlers)
            {
                filters += handler.Filter + "|";
            }
            filters += "All Files (*.*)|*.*";
            dialog.Filter = filters;
            // Start folder: with an empty value, the Sample folder beside the entry assembly; with
            // an existing directory, that directory; with a path whose parent folder exists, that
            // folder with the file preselected; otherwise the dialog's own default.
            if (string.IsNullOrEmpty(val))
            {
                var folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                dialog.InitialDirectory = Path.Combine(folder, "Sample");
            }
            else if (Directory.Exists(val))
            {
                dialog.InitialDirectory = val;
            }
            else if (Directory.Exists(Path.GetDirectoryName(val)))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(val);
                dialog.FileName = val;
            }

            if (dialog.ShowDialog().Value)
            {
                return dialog.FileName;
            }

            return val;
        }

        /// <summary>
        /// Runs the checks in a fixed order, and the first one that fails sets ErrorMessage and
        /// returns false, so only one message is shown at a time. Reading this property has that
        /// side effect, so any binding that polls it also refreshes the message.
        /// </summary>
        public bool CanStart
        {
            get
            {
                if (string.IsNullOrEmpty(this.First))
                {
                    this.ErrorMessage = "Original file can not be empty";
                    return false;
                }

                if (string.IsNullOrEmpty(this.Second))
                {
                    this.ErrorMessage = "Changed file can not be empty";
                    return false;
                }

                if (!File.Exists(this.First))
                {
                    this.ErrorMessage = "Original file does not exist";
                    return false;
                }

                if (!File.Exists(this.Second))
                {
                    this.ErrorMessage = "Changed file does not exist";
                    return false;
                }

                // Extensions are compared in lower case, so "a.PDF" against "b.pdf" passes while
                // "a.pdf" against "b.docx" fails.
                if (Path.GetExtension(this.First.ToLower()) != Path.GetExtension(this.Second.ToLower()))
                {
                    this.ErrorMessage = "Files do not have the same extension";
                    return false;
                }

                // Windows paths ignore letter case, so two paths differing only in case name the
                // same file.
                if (string.Compare(this.First, this.Second, true) == 0)
                {
                    // Both paths are checked as existing files above, so this only rejects the
                    // same path given twice.
                    this.ErrorMessage = "Files are identical";
                    return false;
                }

                // Success clears the message to an empty string rather than null.
                this.ErrorMessage = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Builds one result entry named "Results" from the current paths. ProcessResults walks the
        /// whole collection, so callers can also pass collections with several entries.
        /// </summary>
        public ObservableCollection<ComparisonResults> PreProcess()
        {
            ObservableCollection<ComparisonResults> results = new ObservableCollection<ComparisonResults>();
            ComparisonResults result = new ComparisonResults()
            {
                DisplayName = "Results",
                First = this.First,
                Second = this.Second,
            };
            results.Add(result);
            return results;
        }

        /// <summary>
        /// Integer Max and Min helpers; Max chooses the page count for the positional pass.
        /// </summary>
        internal static int Max(int one, int two)
        {
            if (one > two)
            {
                return one;
            }
            else
            {
                return two;
            }
        }

        internal static int Min(int one, int two)
        {
            if (one < two)
            {
                return one;
            }
            else
            {
                return two;
            }
        }

        /// <summary>
        /// Hands the instance's Invert and DoHighlight values to the static routine, which other
        /// callers can use with their own handlers and flags.
        /// </summary>
        public void Process(ObservableCollection<ComparisonResults> results, Func<bool> shouldquit)
        {
            ProcessResults(this.Handlers, this.Invert, this.DoHighlight, results, shouldquit);
        }

        /// <summary>
        /// For each result it checks for cancellation, picks a handler per file name, and tries the
        /// bookmark pass only when both handlers are BookmarkedPDFHandler; the || short-circuits,
        /// so ProcessResultsByPage runs only in that case. A false return means the bookmarks could
        /// not be used and triggers the positional pass.
        /// </summary>
        public static void ProcessResults(IHandlers Handlers, bool Invert, bool DoHighlight, ObservableCollection<ComparisonResults> results, Func<bool> shouldquit)
        {
            foreach (var result in results)
            {
                if (shouldquit())
                {
                    return;
                }
                string filename1 = result.First;
                string filename2 = result.Second;

                IFileHandler handler1 = Handlers.GetHandlerFor(filename1);
                IFileHandler handler2 = Handlers.GetHandlerFor(filename2);

                // Reset before each attempt so the flag tells which pass produced the pages of
                // this result.
                result.ComparedByIndex = false;
                if (!(handler1 is BookmarkedPDFHandler) ||
                    !(handler2 is BookmarkedPDFHandler) ||
                    !ProcessResultsByPage(result, filename1, filename2, handler1, handler2, Invert, DoHighlight, shouldquit))
                {
                    // For the positional pass the handlers are looked up again with the "BPDF"
                    // argument, replacing the ones chosen by file name alone.
                    handler1 = Handlers.GetHandlerFor(filename1, "BPDF");
                    handler2 = Handlers.GetHandlerFor(filename2, "BPDF");

                    result.ComparedByIndex = true;
                    ProcessResultsByIndex(result, filename1, filename2, handler1, handler2, Invert, DoHighlight, shouldquit);
                }
            }
        }

        /// <summary>
        /// Pairs page i of the first file with page i of the second. Pages beyond the shorter file
        /// become Extra or Missing watermark pages, and shared pages are rendered and compared.
        /// Progress per page goes 10, then +20 after each render, then rises from 50 through the
        /// comparer callbacks, and ends at 100. result.Pages is indexed up to NumberOfPages - 1.
        /// </summary>
        private static void ProcessResultsByIndex(ComparisonResults result, string filename1, string filename2, IFileHandler handler1, IFileHandler handler2, bool Invert, bool DoHighlight, Func<bool> shouldquit)
        {
            if (shouldquit())
                return;

            // Both file tokens stay open for the whole loop and are disposed once the last page is
            // done.
            using (var token1 = handler1.GetFileToken(filename1))
            using (var token2 = handler2.GetFileToken(filename2))
            {
                var numpages1 = handler1.GetNumberOfPages(token1);
                var numpages2 = handler2.GetNumberOfPages(token2);
                // Example: 3 pages against 5 gives 5 slots; slots 3 and 4 exist only in the second
                // file and become Extra. With the counts swapped they become Missing.
                result.NumberOfPages = Max(numpages1, numpages2);

                CommandLineToolEvent.ReportEvent(new FileNamesChangeEvent()
                {
                    FirstFileName = Path.GetFileName(filename1),
                    SecondFileName = Path.GetFileName(filename2),
                });
                CommandLineToolEvent.ReportEvent(new NumberOfPagesChangeEvent()
                {
                    NumberOfPages = result.NumberOfPages,
                });
                // Reports that bookmarks are ignored, because this pass pairs pages only by
                // position.
                CommandLineToolEvent.ReportEvent(new IgnoreBookmarksChangeEvent()
                {
                    IgnoreBookmarks = true,
                });

                if (shouldquit())
                    return;

                for(int page = 0; page < result.NumberOfPages; ++page)
                {
                    if (shouldquit())
                        return;

                    result.Pages[page].ResultType = "Index";
                    result.Pages[page].Status = ComparisonStatus.Processing;
                    CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                    {
                        PageIndex = page,
                        PageName = result.Pages[page].Name,
                        NewStatus = result.Pages[page].Status,
                    });
                    result.Pages[page].ProcessingPercentage = 10;

                    // Only the second file has this page, so it is shown with the Extra watermark.
                    if (page >= numpages1)
                    {
                        result.Pages[page].Status = ComparisonStatus.Extra;
                        CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                        {
                            PageIndex = page,
                            PageName = result.Pages[page].Name,
                            NewStatus = result.Pages[page].Status,
                        });
                        // The watermark image is disposed at the end of this block; ModifiedImage
                        // gets a clone so its image outlives the block.
                        using (var newBitmap = GetPageWithWatermark(handler2, token2, page, (float)result.Pages[page].Width, (float)result.Pages[page].Height, ExtraText, ExtraColor))
                        {
                            // The page size is taken from the only file that has the page and
                            // replaces the slot's stored dimensions.
                            var size = handler2.GetPageSize(token2, page);
                            result.Pages[page].Width = size.Width;
                            result.Pages[page].Height = size.Height;
                            CommandLineToolEvent.ReportEvent(new PageWidthAndHeightChangeEvent()
                            {
                                PageIndex = page,
                                PageName = result.Pages[page].Name,
                                Width = result.Pages[page].Width,
                                Height = result.Pages[page].Height,
                            });
                            result.Pages[page].ModifiedImage = (Bitmap)newBitmap.Clone();

                            // A cancel here changes the status from Extra to Cancelled, and the
                            // progress is still set to 100 so the page no longer looks in
                            // progress.
                            if (shouldquit())
                            {
                                result.Pages[page].ProcessingPercentage = 100;
                                result.Pages[page].Status = ComparisonStatus.Cancelled;
                                CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                {
                                    PageIndex = page,
                                    PageName = result.Pages[page].Name,
                                    NewStatus = result.Pages[page].Status,
                                });
                            }
                            else
                            {
                                result.Pages[page].ProcessingPercentage = 100;
                                result.Pages[page].ComparisonImages = new Bitmap[] { newBitmap };
                            }
                        }
                    }
                    else if (page >= numpages2)
                    {
                        result.Pages[page].Status = ComparisonStatus.Missing;
                        CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                        {
                            PageIndex = page,
                            PageName = result.Pages[page].Name,
                            NewStatus = result.Pages[page].Status,
                        });
                        using (var newBitmap = GetPageWithWatermark(handler1, token1, page, (float)result.Pages[page].Width, (float)result.Pages[page].Height, MissingText, MissingColor))
                        {
                            var size = handler1.GetPageSize(token1, page);
                            result.Pages[page].Width = size.Width;
                            result.Pages[page].Height = size.Height;
                            CommandLineToolEvent.ReportEvent(new PageWidthAndHeightChangeEvent()
                            {
                                PageIndex = page,
                                PageName = result.Pages[page].Name,
                                Width = result.Pages[page].Width,
                                Height = result.Pages[page].Height,
                            });
                            result.Pages[page].OriginalImage = (Bitmap)newBitmap.Clone();

                            if (shouldquit())
                            {
                                result.Pages[page].ProcessingPercentage = 100;
                                result.Pages[page].Status = ComparisonStatus.Cancelled;
                                CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                {
                                    PageIndex = page,
                                    PageName = result.Pages[page].Name,
                                    NewStatus = result.Pages[page].Status,
                                });
                            }
                            else
                            {
                                result.Pages[page].ProcessingPercentage = 100;
                                result.Pages[page].ComparisonImages = new Bitmap[] { newBitmap };
                            }
                        }
                    }
                    else
                    {

                        // In the positional pass both source indices equal the slot index.
                        result.Pages[page].OriginalPageIndex1 = page;
                        result.Pages[page].OriginalPageIndex2 = page;
                        CommandLineToolEvent.ReportEvent(new PageOriginalIndicesChangeEvent()
                        {
                            PageIndex = page,
                            PageName = result.Pages[page].Name,
                            OriginalIndex1 = page,
                            OriginalIndex2 = page,
                        });

                        var page1size = handler1.GetPageSize(token1, page);
                        var page2size = handler2.GetPageSize(token2, page);
                        // Both pages are rendered at the smaller width and the smaller height of
                        // the two. Example: 612x792 against 595x842 gives 595x792.
                        result.Pages[page].Width = Math.Min(page1size.Width, page2size.Width);
                        result.Pages[page].Height = Math.Min(page1size.Height, page2size.Height);
                        CommandLineToolEvent.ReportEvent(new PageWidthAndHeightChangeEvent()
                        {
                            PageIndex = page,
                            PageName = result.Pages[page].Name,
                            Width = result.Pages[page].Width,
                            Height = result.Pages[page].Height,
                        });

                        Bitmap[] newBitmaps = null;
                        bool noDiff = true;
                        // Empty pairs that receive the rendered bitmaps, so this block releases
                        // both renders when it ends.
                        using (var page1pair = new BitmapPair(null, null))
                        using (var page2pair = new BitmapPair(null, null))
                        {
                            // Both pages render at once on the thread pool. Each task moves the
                            // bitmaps into the outer pair and clears the inner pair's references
                            // before that pair is disposed at the end of its using.
                            var task1 = Task.Run(() =>
                            {
                                using (var pair = handler1.GetPageImageBW(token1, page, (float)result.Pages[page].Width, (float)result.Pages[page].Height)) {
                                    page1pair.Bitmap1 = pair.Bitmap1;
                                    page1pair.Bitmap2 = pair.Bitmap2;
                                    pair.Bitmap1 = pair.Bitmap2 = null;
                                }
                            });
                            var task2 = Task.Run(() =>
                            {
                                using(var pair = handler2.GetPageImageBW(token2, page, (float)result.Pages[page].Width, (float)result.Pages[page].Height)) {
                                    page2pair.Bitmap1 = pair.Bitmap1;
                                    page2pair.Bitmap2 = pair.Bitmap2;
                                    pair.Bitmap1 = pair.Bitmap2 = null;
                                }
                            });

                            // Waiting on the first task and then the second raises progress from
                            // 10 to 30 and then to 50, in that order.
                            task1.Wait();
                            var bwImage1 = page1pair.Bitmap1;
                            result.Pages[page].ProcessingPercentage += 20;
                            task2.Wait();

                            var bwImage2 = page2pair.Bitmap1;
                            result.Pages[page].ProcessingPercentage += 20;

                            // The remaining 50 points are spread over the taller image's height.
                            // Example: heights 3300 and 3000 give about 0.01515 per callback, so
                            // 3300 callbacks raise progress from 50 to 100.
                            double delta = 50.0 / Math.Max(bwImage1.Height, bwImage2.Height);
                            double progress = 50;

                            // noDiff starts true and comes back through ref, so after the call it
                            // says whether Compare found differences. The lambda changes the
                            // captured progress, so it builds up across callbacks.
                            newBitmaps = BitmapComparer.Compare(bwImage1, bwImage2, Invert, DoHighlight, () => { result.Pages[page].ProcessingPercentage = (int)(progress += delta); }, ref noDiff, shouldquit);
                            // A cancellation noticed after the comparison marks the page
                            // Cancelled, whatever Compare found.
                            if (shouldquit())
                            {
                                result.Pages[page].ProcessingPercentage = 100;
                                result.Pages[page].Status = ComparisonStatus.Cancelled;
                                CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                {
                                    PageIndex = page,
                                    PageName = result.Pages[page].Name,
                                    NewStatus = result.Pages[page].Status,
                                });
                            }
                            else
                            {
                                result.Pages[page].ProcessingPercentage = 100;
                                if (page >= numpages1 || page >= numpages2)
                                {
                                    result.Pages[page].ComparisonImages = newBitmaps;
                                    result.Pages[page].Status = ComparisonStatus.Missing;
                                    CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                    {
                                        PageIndex = page,
                                        PageName = result.Pages[page].Name,
                                        NewStatus = result.Pages[page].Status,
                                    });
                                }
                                else if (!noDiff)
                                {
                                    result.Pages[page].ComparisonImages = newBitmaps;
                                    result.Pages[page].Status = ComparisonStatus.DifferencesDetected;
                                    CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                    {
                                        PageIndex = page,
                                        PageName = result.Pages[page].Name,
                                        NewStatus = result.Pages[page].Status,
                                    });
                                }
                            }
                            // When differences were found, the second image of each rendered pair
                            // becomes the page's original and modified image.
                            if (!noDiff)
                            {
                                result.Pages[page].OriginalImage = page1pair.Bitmap2;
                                result.Pages[page].ModifiedImage = page2pair.Bitmap2;
                            }
                        }

                        // Whenever noDiff is still true, including after a cancelled comparison
                        // that left it so, the first file's page is stamped "No Differences". The
                        // page's width and height are reset to the first file's full size instead
                        // of the common minimum.
                        if (noDiff)
                        {
                            using (var newBitmap = GetPageWithWatermark(handler1, token1, page, (float)result.Pages[page].Width, (float)result.Pages[page].Height, SameText, SameColor))
                            {
                                result.Pages[page].Status = ComparisonStatus.NoDifferences;
                                CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                {
                                    PageIndex = page,
                                    PageName = result.Pages[page].Name,
                                    NewStatus = result.Pages[page].Status,
                                });
                                result.Pages[page].Width = page1size.Width;
                                result.Pages[page].Height = page1size.Height;
                                CommandLineToolEvent.ReportEvent(new PageWidthAndHeightChangeEvent()
                                {
                                    PageIndex = page,
                                    PageName = result.Pages[page].Name,
                                    Width = result.Pages[page].Width,
                                    Height = result.Pages[page].Height,
                                });

                                if (shouldquit())
                                {
                                    result.Pages[page].ProcessingPercentage = 100;
                                    result.Pages[page].Status = ComparisonStatus.Cancelled;
                                    CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                    {
                                        PageIndex = page,
                                        PageName = result.Pages[page].Name,
                                        NewStatus = result.Pages[page].Status,
                                    });
                                }
                                else
                                {
                                    // The modified image gets its own copy, so the page's original
                                    // and modified images are separate objects even though they
                                    // look the same.
                                    var bitmap2 = new Bitmap(newBitmap);
                                    result.Pages[page].ProcessingPercentage = 100;
                                    result.Pages[page].ComparisonImages = new Bitmap[] { newBitmap };
                                    result.Pages[page].OriginalImage = newBitmap;
                                    result.Pages[page].ModifiedImage = bitmap2;
                                }
                            }
                        }
                    }

                    // Sent for every slot whatever its outcome, with the file names that the page
                    // result reports after the images above were assigned.
                    CommandLineToolEvent.ReportEvent(new PageImageFileNamesChangeEvent()
                    {
                        PageIndex = page,
                        PageName = result.Pages[page].Name,
                        OriginalImageFileName = result.Pages[page].OriginalImageFilename,
                        ModifiedImageFileName = result.Pages[page].ModifiedImageFilename,
                    });
                    CommandLineToolEvent.ReportEvent(new PageComparisonFileNamesChangeEvent()
                    {
                        PageIndex = page,
                        PageName = result.Pages[page].Name,
                        ComparisonFileNames = result.Pages[page].ComparisonImageFilenames,
                    });
                }
            }
        }

        /// <summary>
        /// Pairs pages by first-level bookmark name instead of position. It returns false when the
        /// bookmarks cannot be used, so the caller runs the positional pass, and true once it has
        /// finished or has been cancelled; a cancel returns true so the caller does not start the
        /// positional pass.
        /// </summary>
        private static bool ProcessResultsByPage(ComparisonResults result, string filename1, string filename2, IFileHandler handler1, IFileHandler handler2, bool Invert, bool DoHighlight, Func<bool> shouldquit)
        {
            if (shouldquit())
                return true;

            // The method is static and has no Settings field, so it resolves ISettings from the
            // application container.
            var settings = App.Container.GetExport<ISettings>().Value;
            // A "General" IgnoreBookmarks setting turns the bookmark pass off and sends every
            // comparison to the positional pass.
            if (settings.GetBool("General", "IgnoreBookmarks", false))
                return false;

            using (var token1 = handler1.GetFileToken(filename1))
            using (var token2 = handler2.GetFileToken(filename2))
            {
                // Cast without a check; ProcessResults only calls here when handler1 is a
                // BookmarkedPDFHandler.
                var bookmarkedPDF1 = handler1 as BookmarkedPDFHandler;

                var pagenames1 = bookmarkedPDF1.GetPageNames(token1);
                var pagenames2 = bookmarkedPDF1.GetPageNames(token2);
                var numpages1 = bookmarkedPDF1.GetNumberOfPages(token1);
                var numpages2 = bookmarkedPDF1.GetNumberOfPages(token2);

                // A null or empty bookmark list forces the fallback, and so does one whose
                // bookmarks are all nested, which the filter below leaves empty.
                if (pagenames1 == null || pagenames2 == null)
                    return false;

                // Only first-level bookmarks take part; nested ones are dropped before any other
                // check.
                pagenames1 = pagenames1.Where(pn => IsFirstLevelBookmark(pn.Name)).ToArray();
                pagenames2 = pagenames2.Where(pn => IsFirstLevelBookmark(pn.Name)).ToArray();
                if (pagenames1.Length == 0 || pagenames2.Length == 0)
                    return false;

                // Optional strict mode: if two first-level bookmarks in one file point at the same
                // page, that file is treated as invalid. Each bookmark counts all bookmarks with
                // its page, so n bookmarks cost about n squared comparisons.
                if (settings.GetBool("General", "UseFallbackForInvalidBookmarks", false))
                {
                    if (pagenames1.Any(bi => pagenames1.Count(bi2 => bi.Page == bi2.Page) != 1))
                    {
                        return false;
                    }
                    if (pagenames2.Any(bi => pagenames2.Count(bi2 => bi.Page == bi2.Page) != 1))
                    {
                        return false;
                    }
                }
                // Two first-level bookmarks in one document sharing a name cannot be told apart,
                // so they force positional comparison. The page check above does not cover names.
                var pages1dict = new Dictionary<string, int>();
                // Maps each bookmark name to its page index in the first file; a repeated name
                // returns false at once.
                for (int i = 0; i < pagenames1.Length; i++)
                {
                    if (pages1dict.ContainsKey(pagenames1[i].Name))
                        return false;
                    pages1dict.Add(pagenames1[i].Name, pagenames1[i].Page);
                }
                var pages2dict = new Dictionary<string, int>();
                // The same name-to-page map for the second file, with the same rule for repeated
                // names.
                for (int i = 0; i < pagenames2.Length; i++)
                {
                    if (pages2dict.ContainsKey(pagenames2[i].Name))
                        return false;
                    pages2dict.Add(pagenames2[i].Name, pagenames2[i].Page);
                }
                // Slot order: the first file's names in page order, then names found only in the
                // second file, in its page order; Union keeps the first occurrence and drops
                // repeats. Example: first A(0), B(1); second A(0), C(1), B(2) gives A, B, C.
                var pagenames = pagenames1.OrderBy(bi => bi.Page).Select(bi => bi.Name).Union(pagenames2.OrderBy(bi => bi.Page).Select(bi => bi.Name)).ToArray();

                result.NumberOfPages = pagenames.Count();
                CommandLineToolEvent.ReportEvent(new FileNamesChangeEvent()
                {
                    FirstFileName = Path.GetFileName(filename1),
                    SecondFileName = Path.GetFileName(filename2),
                });
                CommandLineToolEvent.ReportEvent(new NumberOfPagesChangeEvent()
                {
                    NumberOfPages = result.NumberOfPages,
                });
                CommandLineToolEvent.ReportEvent(new IgnoreBookmarksChangeEvent()
                {
                    IgnoreBookmarks = false,
                });
                // The rename event carries the slot's old name, so it is reported before the
                // slot's name is overwritten.
                for (int i = 0; i < result.NumberOfPages; ++i)
                {
                    CommandLineToolEvent.ReportEvent(new PageNameChangeEvent()
                    {
                        PageIndex = i,
                        PageName = pagenames[i],
                        OldName = result.Pages[i].Name,
                    });
                    result.Pages[i].Name = pagenames[i];
                    // Marks slots filled by the bookmark pass, as "Index" marks those filled by
                    // the positional pass.
                    result.Pages[i].ResultType = "Page";
                }

                if (shouldquit())
                    return true;

                for(int page = 0; page < result.NumberOfPages; ++page)
                {
                    if (shouldquit())
                        return true;

                    result.Pages[page].Status = ComparisonStatus.Processing;
                    CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                    {
                        PageIndex = page,
                        PageName = result.Pages[page].Name,
                        NewStatus = result.Pages[page].Status,
                    });
                    result.Pages[page].ProcessingPercentage = 10;
                    // Int32.MaxValue marks a name that the file does not have; the branches below
                    // test for it.
                    int page1idx, page2idx;
                    if (!pages1dict.TryGetValue(result.Pages[page].Name, out page1idx))
                        page1idx = Int32.MaxValue;
                    if (!pages2dict.TryGetValue(result.Pages[page].Name, out page2idx))
                        page2idx = Int32.MaxValue;
                    // The name exists only in the second file, so the page is Extra, shown from
                    // the second file's page index.
                    if (page1idx == Int32.MaxValue)
                    {
                        var size = handler2.GetPageSize(token2, page2idx);
                        // A zero width or height from GetPageSize is treated as a page that cannot
                        // be drawn: the slot ends as Error with no images.
                        if (size.Width == 0 || size.Height == 0)
                        {
                            result.Pages[page].ProcessingPercentage = 100;
                            result.Pages[page].Status = ComparisonStatus.Error;
                            CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                            {
                                PageIndex = page,
                                PageName = result.Pages[page].Name,
                                NewStatus = result.Pages[page].Status,
                            });
                        }
                        else
                        {
                            result.Pages[page].Status = ComparisonStatus.Extra;
                            CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                            {
                                PageIndex = page,
                                PageName = result.Pages[page].Name,
                                NewStatus = result.Pages[page].Status,
                            });
                            using (var newBitmap = GetPageWithWatermark(handler2, token2, page2idx, (float)result.Pages[page].Width, (float)result.Pages[page].Height, ExtraText, ExtraColor))
                            {
                                result.Pages[page].Width = size.Width;
                                result.Pages[page].Height = size.Height;
                                CommandLineToolEvent.ReportEvent(new PageWidthAndHeightChangeEvent()
                                {
                                    PageIndex = page,
                                    PageName = result.Pages[page].Name,
                                    Width = result.Pages[page].Width,
                                    Height = result.Pages[page].Height,
                                });
                                if (shouldquit())
                                {
                                    result.Pages[page].ProcessingPercentage = 100;
                                    result.Pages[page].Status = ComparisonStatus.Cancelled;
                                    CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                    {
                                        PageIndex = page,
                                        PageName = result.Pages[page].Name,
                                        NewStatus = result.Pages[page].Status,
                                    });
                                }
                                else
                                {
                                    result.Pages[page].ProcessingPercentage = 100;
                                    result.Pages[page].ComparisonImages = new Bitmap[] { newBitmap };
                                    // Here the watermark bitmap itself goes to ModifiedImage, with
                                    // no clone as in the positional pass.
                                    result.Pages[page].ModifiedImage = newBitmap;
                                }
                            }
                        }
                    }
                    else if (page2idx == Int32.MaxValue)
                    {
                        // The name exists only in the first file, so this mirrors the Extra branch
                        // with the Missing text and colour and fills OriginalImage.
                        var size = handler1.GetPageSize(token1, page1idx);
                        if (size.Width == 0 || size.Height == 0)
                        {
                            result.Pages[page].ProcessingPercentage = 100;
                            result.Pages[page].Status = ComparisonStatus.Error;
                            CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                            {
                                PageIndex = page,
                                PageName = result.Pages[page].Name,
                                NewStatus = result.Pages[page].Status,
                            });
                        }
                        else
                        {
                            result.Pages[page].Status = ComparisonStatus.Missing;
                            CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                            {
                                PageIndex = page,
                                PageName = result.Pages[page].Name,
                                NewStatus = result.Pages[page].Status,
                            });
                            using (var newBitmap = GetPageWithWatermark(handler1, token1, page1idx, (float)result.Pages[page].Width, (float)result.Pages[page].Height, MissingText, MissingColor))
                            {
                                result.Pages[page].Width = size.Width;
                                result.Pages[page].Height = size.Height;
                                CommandLineToolEvent.ReportEvent(new PageWidthAndHeightChangeEvent()
                                {
                                    PageIndex = page,
                                    PageName = result.Pages[page].Name,
                                    Width = result.Pages[page].Width,
                                    Height = result.Pages[page].Height,
                                });
                                if (shouldquit())
                                {
                                    result.Pages[page].ProcessingPercentage = 100;
                                    result.Pages[page].Status = ComparisonStatus.Cancelled;
                                    CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                    {
                                        PageIndex = page,
                                        PageName = result.Pages[page].Name,
                                        NewStatus = result.Pages[page].Status,
                                    });
                                }
                                else
                                {
                                    result.Pages[page].ProcessingPercentage = 100;
                                    result.Pages[page].ComparisonImages = new Bitmap[] { newBitmap };
                                    result.Pages[page].OriginalImage = newBitmap;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Each page's size comes from its own file's bookmark index, and rendering
                        // uses the smaller dimensions, as in the positional pass.
                        var page1size = handler1.GetPageSize(token1, page1idx);
                        var page2size = handler2.GetPageSize(token2, page2idx);
                        result.Pages[page].Width = Math.Min(page1size.Width, page2size.Width);
                        result.Pages[page].Height = Math.Min(page1size.Height, page2size.Height);
                        CommandLineToolEvent.ReportEvent(new PageWidthAndHeightChangeEvent()
                        {
                            PageIndex = page,
                            PageName = result.Pages[page].Name,
                            Width = result.Pages[page].Width,
                            Height = result.Pages[page].Height,
                        });

                        Bitmap[] newBitmaps = null;
                        bool noDiff = true;
                        using (var page1pair = new BitmapPair(null, null))
                        using (var page2pair = new BitmapPair(null, null))
                        {
                            // Here the two renders run one after the other, because each task is
                            // waited on as soon as it starts; progress still steps 10, 30, 50.
                            Task.Run(() =>
                            {
                                var pair = handler1.GetPageImageBW(token1, page1idx, (float)result.Pages[page].Width, (float)result.Pages[page].Height);
                                page1pair.Bitmap1 = pair.Bitmap1;
                                page1pair.Bitmap2 = pair.Bitmap2;
                            }).Wait();
                            var bwImage1 = page1pair.Bitmap1;
                            result.Pages[page].ProcessingPercentage += 20;

                            Task.Run(() =>
                            {
                                var pair = handler2.GetPageImageBW(token2, page2idx, (float)result.Pages[page].Width, (float)result.Pages[page].Height);
                                page2pair.Bitmap1 = pair.Bitmap1;
                                page2pair.Bitmap2 = pair.Bitmap2;
                            }).Wait();
                            var bwImage2 = page2pair.Bitmap1;
                            result.Pages[page].ProcessingPercentage += 20;



                            // Same progress scheme as the positional pass: 50 points spread over
                            // the taller image height.
                            double delta = 50.0 / Math.Max(bwImage1.Height, bwImage2.Height);
                            double progress = 50;

                            newBitmaps = BitmapComparer.Compare(bwImage1, bwImage2, Invert, DoHighlight, () => { result.Pages[page].ProcessingPercentage = (int)(progress += delta); }, ref noDiff, shouldquit);
                            // Cancellation wins over any result. When no differences were found
                            // nothing is set here, and the watermark block below handles the page.
                            if (shouldquit())
                            {
                                result.Pages[page].ProcessingPercentage = 100;
                                result.Pages[page].Status = ComparisonStatus.Cancelled;
                                CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                {
                                    PageIndex = page,
                                    PageName = result.Pages[page].Name,
                                    NewStatus = result.Pages[page].Status,
                                });
                            }
                            else if (!noDiff)
                            {
                                result.Pages[page].ProcessingPercentage = 100;
                                result.Pages[page].ComparisonImages = newBitmaps;
                                result.Pages[page].Status = ComparisonStatus.DifferencesDetected;
                                CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                {
                                    PageIndex = page,
                                    PageName = result.Pages[page].Name,
                                    NewStatus = result.Pages[page].Status,
                                });
                            }
                            if (!noDiff)
                            {
                                result.Pages[page].OriginalImage = page1pair.Bitmap2;
                                result.Pages[page].ModifiedImage = page2pair.Bitmap2;
                            }
                        }

                        if (noDiff)
                        {
                            // Stamps "No Differences" on the first file's page at the bookmark's
                            // index and restores the first file's full page size, as in the
                            // positional pass.
                            using (var newBitmap = GetPageWithWatermark(handler1, token1, page1idx, (float)result.Pages[page].Width, (float)result.Pages[page].Height, SameText, SameColor))
                            {
                                result.Pages[page].Status = ComparisonStatus.NoDifferences;
                                CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                {
                                    PageIndex = page,
                                    PageName = result.Pages[page].Name,
                                    NewStatus = result.Pages[page].Status,
                                });
                                result.Pages[page].Width = page1size.Width;
                                result.Pages[page].Height = page1size.Height;
                                CommandLineToolEvent.ReportEvent(new PageWidthAndHeightChangeEvent()
                                {
                                    PageIndex = page,
                                    PageName = result.Pages[page].Name,
                                    Width = result.Pages[page].Width,
                                    Height = result.Pages[page].Height,
                                });
                                if (shouldquit())
                                {
                                    result.Pages[page].ProcessingPercentage = 100;
                                    result.Pages[page].Status = ComparisonStatus.Cancelled;
                                    CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                    {
                                        PageIndex = page,
                                        PageName = result.Pages[page].Name,
                                        NewStatus = result.Pages[page].Status,
                                    });
                                }
                                else
                                {
                                    var bitmap2 = new Bitmap(newBitmap);
                                    result.Pages[page].ProcessingPercentage = 100;
                                    result.Pages[page].ComparisonImages = new Bitmap[] { newBitmap };
                                    result.Pages[page].OriginalImage = newBitmap;
                                    result.Pages[page].ModifiedImage = bitmap2;
                                }
                            }
                        }
                    }

                    CommandLineToolEvent.ReportEvent(new PageImageFileNamesChangeEvent()
                    {
                        PageIndex = page,
                        PageName = result.Pages[page].Name,
                        OriginalImageFileName = result.Pages[page].OriginalImageFilename,
                        ModifiedImageFileName = result.Pages[page].ModifiedImageFilename,
                    });
                    CommandLineToolEvent.ReportEvent(new PageComparisonFileNamesChangeEvent()
                    {
                        PageIndex = page,
                        PageName = result.Pages[page].Name,
                        ComparisonFileNames = result.Pages[page].ComparisonImageFilenames,
                    });
                }
            }

            // Reached only after every slot has been handled, which tells the caller the bookmark
            // pairing was used.
            return true;
        }

        /// <summary>
        /// Hands the instance's flags and its imported Settings to the static reprocessing routine.
        /// </summary>
        public void ReProcess(ObservableCollection<ComparisonResults> results, Func<bool> shouldquit)
        {
            ReProcessResults(results, shouldquit, this.Invert, this.DoHighlight, this.Settings);
        }

        /// <summary>
        /// Same stamping as GetPageWithWatermark, but it starts from a bitmap already in memory
        /// instead of rendering a page. The caller owns and must dispose the returned bitmap.
        /// </summary>
        private static Bitmap PutTextOnPage(Bitmap page, string text, Color color)
        {
            Bitmap newBitmap = new Bitmap(page.Width, page.Height);
            newBitmap.SetResolution(page.HorizontalResolution, page.VerticalResolution);
            using (Graphics graphics = Graphics.FromImage(newBitmap))
            using (Font DefaultFont = new Font("Segoe UI", 36, FontStyle.Bold))
            {
                graphics.DrawImageUnscaledAndClipped(page, new Rectangle(0, 0, page.Width, page.Height));
                StringFormat format = new StringFormat();
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                var brush = new SolidBrush(color);
                var rec = new RectangleF(0, 0, page.Width, page.Height);
                using (Font fittedFont = FindFont(graphics, text, rec.Size, DefaultFont))
                {
                    graphics.DrawString(text, fittedFont, brush, rec, format);
                }
            }
            return newBitmap;
        }

        /// <summary>
        /// Works in two passes over the pages flagged ShouldReprocess. The first pass marks every
        /// flagged page NotProcessed at 0 percent, so all pending pages show before any work
        /// starts. The second pass recompares each one from its stored original and modified
        /// images, converted to black and white with the threshold and DPI from settings.
        /// </summary>
        public static void ReProcessResults(ObservableCollection<ComparisonResults> results, Func<bool> shouldquit, bool Invert, bool DoHighlight, ISettings Settings)
        {
            // Ensures the first pass reports each result's file names at most once, and only for
            // results that have flagged pages.
            int lastReportedResultIndex = -1;
            for(int resIndex = 0; resIndex < results.Count; ++resIndex)
            {
                var result = results[resIndex];
                // A result whose Pages is null is skipped in both passes.
                for (int pgIndex = 0; result.Pages != null && pgIndex < result.Pages.Count; ++pgIndex)
                {
                    var pageResult = result.Pages[pgIndex];
                    if (pageResult.ShouldReprocess)
                    {
                        if (lastReportedResultIndex != resIndex)
                        {
                            lastReportedResultIndex = resIndex;
                            CommandLineToolEvent.ReportEvent(new FileNamesChangeEvent()
                            {
                                FirstFileName = Path.GetFileName(result.FirstName),
                                SecondFileName = Path.GetFileName(result.SecondName),
                            });
                        }
                        pageResult.Status = ComparisonStatus.NotProcessed;
                        CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                        {
                            PageIndex = pgIndex,
                            PageName = pageResult.Name,
                            NewStatus = pageResult.Status,
                        });
                        pageResult.ProcessingPercentage = 0;
                    }
                }
            }
            for (int resIndex = 0; resIndex < results.Count; ++resIndex)
            {
                var result = results[resIndex];
                // The second pass reports file names for every result, including those with no
                // flagged page.
                CommandLineToolEvent.ReportEvent(new FileNamesChangeEvent()
                {
                    FirstFileName = Path.GetFileName(result.FirstName),
                    SecondFileName = Path.GetFileName(result.SecondName),
                });
                for (int pgIndex = 0; result.Pages != null && pgIndex < result.Pages.Count; ++pgIndex)
                {
                    var pageResult = result.Pages[pgIndex];
                    if (pageResult.ShouldReprocess)
                    {
                        // Progress starts at 50 because there is no rendering step; the comparer
                        // callbacks take it from there to 100.
                        pageResult.ProcessingPercentage = 50;
                        pageResult.Status = ComparisonStatus.Processing;
                        CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                        {
                            PageIndex = pgIndex,
                            PageName = pageResult.Name,
                            NewStatus = pageResult.Status,
                        });
                        // The flag is cleared before the work starts, so a page that is cancelled
                        // or has a missing image is not picked up again on the next call.
                        pageResult.ShouldReprocess = false;
                        bool noDiff = false;
                        // The stored images are read once and disposed when this block ends.
                        using (var bitmap1 = pageResult.OriginalImage)
                        using (var bitmap2 = pageResult.ModifiedImage)
                        {
                            // A cancelled page is marked 100 percent and Cancelled, and the loop
                            // moves on, skipping the percentage update after the block.
                            if (shouldquit())
                            {
                                pageResult.ProcessingPercentage = 100;
                                pageResult.Status = ComparisonStatus.Cancelled;
                                CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                {
                                    PageIndex = pgIndex,
                                    PageName = pageResult.Name,
                                    NewStatus = pageResult.Status,
                                });
                                continue;
                            }
                            // When an image is missing, no comparison runs. Only an original gives
                            // Missing, only a modified image gives Extra, and neither leaves the
                            // page NotProcessed at 100 percent.
                            if (bitmap1 == null || bitmap2 == null)
                            {
                                if (bitmap1 != null)
                                {
                                    Bitmap newBitmap = PutTextOnPage(bitmap1, MissingText, MissingColor);
                                    pageResult.Status = ComparisonStatus.Missing;
                                    CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                    {
                                        PageIndex = pgIndex,
                                        PageName = pageResult.Name,
                                        NewStatus = pageResult.Status,
                                    });
                                    pageResult.ProcessingPercentage = 100;
                                    pageResult.ComparisonImages = new Bitmap[] { newBitmap };
                                }
                                else if (bitmap2 != null)
                                {
                                    Bitmap newBitmap = PutTextOnPage(bitmap2, ExtraText, ExtraColor);
                                    pageResult.Status = ComparisonStatus.Extra;
                                    CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                    {
                                        PageIndex = pgIndex,
                                        PageName = pageResult.Name,
                                        NewStatus = pageResult.Status,
                                    });
                                    pageResult.ProcessingPercentage = 100;
                                    pageResult.ComparisonImages = new Bitmap[] { newBitmap };
                                }
                                else
                                {
                                    pageResult.Status = ComparisonStatus.NotProcessed;
                                    CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                    {
                                        PageIndex = pgIndex,
                                        PageName = pageResult.Name,
                                        NewStatus = pageResult.Status,
                                    });
                                    pageResult.ProcessingPercentage = 100;
                                }

                                CommandLineToolEvent.ReportEvent(new PageComparisonFileNamesChangeEvent()
                                {
                                    PageIndex = pgIndex,
                                    PageName = result.Pages[pgIndex].Name,
                                    ComparisonFileNames = pageResult.ComparisonImageFilenames,
                                });
                                continue;
                            }
                            double delta = 50.0 / Math.Max(bitmap1.Height, bitmap2.Height);
                            double progress = 50;

                            // The luminance threshold comes from the "General" section and the DPI
                            // from this class's section, with 725 and 300 as the defaults when
                            // nothing is stored.
                            int lumThresh = Settings.GetInt("General", "LuminanceThreshold", 725);
                            float DPI = (float)Settings.GetDouble(SECTION_NAME, "DPI", 300);
                            using (var bwbitmap1 = BitmapComparer.GetBWImageFromColorImage(bitmap1, lumThresh, DPI))
                            using (var bwbitmap2 = BitmapComparer.GetBWImageFromColorImage(bitmap2, lumThresh, DPI))
                            {
                                // Unlike the other passes, noDiff starts false here, so the
                                // no-differences branch runs only if Compare sets it to true.
                                var newBitmaps = BitmapComparer.Compare(bwbitmap1, bwbitmap2, Invert, DoHighlight, () => { pageResult.ProcessingPercentage = (int)(progress += delta); }, ref noDiff, shouldquit);
                                if (noDiff)
                                {
                                    // With no differences, the comparison image is the colour
                                    // original stamped "No Differences"; the black-and-white
                                    // result from Compare is not assigned.
                                    Bitmap newBitmap = PutTextOnPage(bitmap1, SameText, SameColor);
                                    pageResult.Status = ComparisonStatus.NoDifferences;
                                    CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                    {
                                        PageIndex = pgIndex,
                                        PageName = pageResult.Name,
                                        NewStatus = pageResult.Status,
                                    });
                                    pageResult.ComparisonImages = new Bitmap[] { newBitmap };
                                }
                                else
                                {
                                    pageResult.ProcessingPercentage = 100;
                                    pageResult.ComparisonImages = newBitmaps;
                                    pageResult.Status = ComparisonStatus.DifferencesDetected;
                                    CommandLineToolEvent.ReportEvent(new PageStatusChangeEvent()
                                    {
                                        PageIndex = pgIndex,
                                        PageName = pageResult.Name,
                                        NewStatus = pageResult.Status,
                                    });
                                }
                            }

                            CommandLineToolEvent.ReportEvent(new PageComparisonFileNamesChangeEvent()
                            {
                                PageIndex = pgIndex,
                                PageName = result.Pages[pgIndex].Name,
                                ComparisonFileNames = pageResult.ComparisonImageFilenames,
                            });
                        }

                        // Every flagged page that was not cancelled ends at 100 percent here,
                        // including the no-differences branch, which sets no percentage itself.
                        pageResult.ProcessingPercentage = 100;
                    }
                }
            }
        }

        /// <summary>
        /// A bookmark counts as first level when its name has no "/". Example: "Intro" qualifies,
        /// "Intro/Scope" does not.
        /// </summary>
        private static bool IsFirstLevelBookmark(string bookmarkName)
        {
            return !bookmarkName.Contains("/");
        }

        /// <summary>
        /// Reloads only the size-difference option from settings, with true as the default, without
        /// rebuilding the tab.
        /// </summary>
        public void SetIgnoreSizeDifferencesUsingINI()
        {
            this.IgnoreSizeDifferences = this.Settings.GetBool(SECTION_NAME, IGNORESIZEDIFFERENCES, true);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Copies the delegate to a local before the null check, so a handler removed between the
        /// check and the call cannot cause a null invocation.
        /// </summary>
        public virtual void OnPropertyChanged(string propertyName)
        {
            var ev = this.PropertyChanged;
            if (ev != null)
            {
                ev(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
