/*
 * Runs a command-line comparison of two PDF files or two directories and writes the result as one
 * layered or flattened PDF, as PNG images, as one file per page in a directory, or as a zipped
 * .dpdf bundle. DoWork builds a MEF container, exports a shared settings override object, checks a
 * license through reflection, then parses the arguments and hands the resulting Options to
 * RunOptionsAndReturnExitCode. That method takes a file or directory processor from the container,
 * hooks progress logging onto the results' change notifications, runs a full or partial
 * comparison, and passes the results to SaveResults. SaveResults picks the output form from the
 * Output extension. Failures are logged and become exit code 1, and success returns 0.
 */
using PridaLor.DeltaPDF.Helpers;
using PridaLor.DeltaPDF.Helpers.Cmd;
using PridaLor.DeltaPDF.Processors;
using Newtonsoft.Json;
using System;
using System.Windows;
using SharpCompress.Archives.Zip;
using SharpCompress.Common.Zip;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Xml.Linq;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Destinations;
using O2S.Components.PDF4NET.Graphics;
using O2S.Components.PDF4NET.Graphics.OptionalContent;
using O2S.Components.PDF4NET.Graphics.Shadings;
using System.Linq;
using CommandLine;
using CommandLine.Text;
using PridaLor.DeltaPDF.Settings;
using Results = PridaLor.DeltaPDF.GUI.Results;

namespace PridaLor.DeltaPDF
{
    /// <summary>
    /// Keeps shared state in static properties. DoWork and RunOptionsAndReturnExitCode set them and
    /// the save methods read them, so a second run in the same process overwrites them.
    /// </summary>
    public class Standalone
    {
        /// <summary>
        /// Created in DoWork around a new GlobalSettings and exported to the container as
        /// ISettings, so anything importing ISettings gets this same object. The --fast and
        /// --Includepixelsinoverlap switches are written into it later, and SaveResults reads the
        /// UseFastWebView flag from it.
        /// </summary>
        public static PridaLor.DeltaPDF.Settings.OverrideSettings overrides { get; set; }
        /// <summary>
        /// Set from the licensing call in DoWork before the arguments are parsed. When it is false,
        /// a successfully parsed run stops with exit code 1 before any comparison starts.
        /// </summary>
        public static bool LicenseGood { get; set; } = false;
        /// <summary>
        /// Mirrors --verbose. It decides whether CommandLineToolEvent reporting or plain console
        /// logging is switched on, and whether page progress events are sent.
        /// </summary>
        public static bool IsInVerboseMode { get; set; } = false;
        /// <summary>
        /// Parsed from the --reprocess JSON. Each key is an index into the comparison list, and
        /// each tuple is (page index, original image path, modified image path). A null or empty
        /// map means a normal full run.
        /// </summary>
        public static Dictionary<int, List<Tuple<int, string, string>>> ReProcessIndices { get; set; }

        /// <summary>
        /// Command-line switches bound by the CommandLine parser from the Option attributes.
        /// Original, Modified and Output are required, so parsing fails without them and DoWork
        /// returns 1.
        /// </summary>
        public class Options
        {
            /// <summary>
            /// Original and Modified must both be files or both be directories, otherwise the run
            /// ends in the type error branch.
            /// </summary>
            [Option('o', "original", Required = true, HelpText = "Original")]
            public string Original { get; set; }

            [Option('m', "modified", Required = true, HelpText = "Modified")]
            public string Modified { get; set; }

            /// <summary>
            /// The extension picks the save target: .dpdf for a bundle, .pdf for one combined
            /// document, .png for image files. Anything else is treated as a directory that gets
            /// one file per page.
            /// </summary>
            [Option("output", Required = true, HelpText = "Output")]
            public string Output { get; set; }

            /// <summary>
            /// Read only when Output is a directory, and compared case-insensitively with pdf and
            /// png.
            /// </summary>
            [Option('f', "format", Required = false, Default = "pdf", HelpText = "Save Format as pdf or png")]
            public string Format { get; set; }

            [Option('t', "filename template", Required = false, Default = "comparison-results-##-$$", HelpText = "")]
            public string FileTemplate { get; set; }

            /// <summary>
            /// Written into the overrides as General/FastProcessingMode before the processor runs.
            /// </summary>
            [Option("fast", Required = false, Default = false, HelpText = "Fast Processing Mode")]
            public bool FastProcessingMode { get; set; }

            /// <summary>
            /// Target resolution passed to Results.ChangeDPI for PDF and PNG output, and also
            /// written onto saved PNG files.
            /// </summary>
            [Option("dpi", Required = false, Default = 150)]
            public int DPI { get; set; }

            /// <summary>
            /// Passed to the processor and, when saving PDFs, makes the Background layer printable.
            /// </summary>
            [Option("invert", Required = false, Default = false)]
            public bool Invert { get; set; }

            [Option("highlightchanges", Required = false, Default = false)]
            public bool ShowHighlights { get; set; }

            /// <summary>
            /// Forces the flattened single-image form in PDF output, whether combined or per page.
            /// PNG output is always flattened.
            /// </summary>
            [Option("nolayers", Required = false, Default = false)]
            public bool NoLayers { get; set; }

            /// <summary>
            /// Drops the Background layer, but only when a page has more than two comparison
            /// images.
            /// </summary>
            [Option("nobackground", Required = false, Default = false)]
            public bool NoBackground { get; set; }

            [Option("Includepixelsinoverlap", Required = false, Default = false)]
            public bool IncludePixelsInOverlap { get; set; }

            [Option('v', "verbose", Default = false, HelpText = "Shows more detail. Useful when used in tandem with UI.")]
            public bool VerboseMode { get; set; }

            [Option("nosaveresults", Default = false, HelpText = "It does not save the results.")]
            public bool NoSaveResults { get; set; }

            /// <summary>
            /// JSON text for ReProcessIndices. For example,
            /// {"0":[{"Item1":2,"Item2":"a.png","Item3":"b.png"}]} reprocesses page 2 of the first
            /// comparison using the two named images.
            /// </summary>
            [Option("reprocess", Required = false, Default = "", HelpText = "Shows pages need reprocessing")]
            public string ReProcessString { get; set; }

            /// <summary>
            /// Sample invocations that the CommandLine library prints in its usage help.
            /// </summary>
            [Usage]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    yield return new Example("Compare 2 PDFs and store result in a single PDF", new Options { Original = "Sample\\Original.pdf", Modified = "Sample\\Changed.pdf", Output = "Results\\Results.pdf" });
                    yield return new Example("Compare two directories and store result in a directory", new Options { Original = "Sample\\Original", Modified = "Sample\\Changed", Output = "Results" });
                }
            }
        }

        /// <summary>
        /// Returns the process exit code: 0 when comparison and save succeed, and 1 on a license,
        /// parse, validation, processing or save failure. Container setup and the license check run
        /// before argument parsing, so they happen on every call.
        /// </summary>
        public int DoWork(params string[] args)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            string basedirectory = System.IO.Path.GetDirectoryName(thisAssembly.Location);

            // Setup MEF Container and satisfy imports
            Container = new CompositionContainer(new AssemblyCatalog(thisAssembly));
            // The override wrapper is built and exported before ComposeParts. This puts the
            // ISettings export in the container before this instance's imports are satisfied.
            overrides = new OverrideSettings(new GlobalSettings());
            Container.ComposeExportedValue<ISettings>(overrides);
            Container.ComposeParts(this);
            // The same container is also handed to App.
            App.Container = Container;

            // Get versions
            Version v = thisAssembly.GetName().Version;
            string assemblyversion = string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            string productname = "DeltaPDF";
            Version pdfversion = typeof(PDFPage).Assembly.GetName().Version;
            string.Format("PDF4Net v{0}.{1}.{2}.{3}", pdfversion.Major, pdfversion.Minor, pdfversion.Build, pdfversion.Revision);

            // Is this set to an updater network?
            string setuploadlocation = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "deltapdf-network.xml");
            // If a network-location file sits next to the entry executable, the text of its root
            // element replaces the assembly directory as the BaseDirectory given to licensing.
            // That root element must be named location.
            if (File.Exists(setuploadlocation))
            {
                basedirectory = XDocument.Load(setuploadlocation).Element("location").Value;
            }

            // Resolve the license
            Type licensor = Type.GetType("PridaLor.Licensing");
            // Public static members of the licensing type are called by reflection. It is
            // initialised, five entries are replaced, and then IsLicensed is called with null and
            // false; its result is cast to bool.
            BindingFlags callFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod;

            licensor.InvokeMember("InitializeWithPridaLorTemplate", callFlags, null, null, null);
            licensor.InvokeMember("ReplaceEntry", callFlags, null, null, new object[] { "ProductCode", "PDFCMPR" });
            licensor.InvokeMember("ReplaceEntry", callFlags, null, null, new object[] { "ProductName", productname });
            licensor.InvokeMember("ReplaceEntry", callFlags, null, null, new object[] { "BaseDirectory", basedirectory });
            licensor.InvokeMember("ReplaceEntry", callFlags, null, null, new object[] { "Version", assemblyversion });
            licensor.InvokeMember("ReplaceEntry", callFlags, null, null, new object[] { "Url", "https://www.vendor.example/deltapdf.html" });
            LicenseGood = (bool)licensor.InvokeMember("IsLicensed", callFlags, null, null, new object[] { null, false });

            // The parser callbacks write to this variable. They run synchronously before the
            // return below, so the returned value is the one they set.
            int returnValue = 0;
            var parsedResult = Parser.Default.ParseArguments<Options>(args);
            parsedResult.WithParsed((opts) =>
                {
                    IsInVerboseMode = opts.VerboseMode;
                    // Verbose mode turns on CommandLineToolEvent reporting, which later carries
                    // per-page progress. Otherwise console logging is switched on.
                    if (IsInVerboseMode)
                    {
                        CommandLineToolEvent.ActivateEventReporting(true);
                    }
                    else
                    {
                        LogHelper.ActivateConsoleLog(true);
                    }

                    // The license is checked only after logging is set up, so this error goes to
                    // whichever output was chosen.
                    if (!LicenseGood)
                    {
                        LogHelper.ReportError("Unable to resolve the license.", "");
                        returnValue = 1;
                        return;
                    }

                    returnValue = RunOptionsAndReturnExitCode(opts);
                })
                .WithNotParsed((errs) =>
                {
                    // Any parse failure, including a missing required switch, ends with exit code
                    // 1.
                    HandleParseError(errs);
                    returnValue = 1;
                });

            return returnValue;
        }

        /// <summary>
        /// Entry point for callers. Any exception escaping DoWork, including failures in container
        /// setup or the licensing reflection, is logged and becomes exit code 1.
        /// </summary>
        public static int StaticMain(params string[] args)
        {
            try
            {
                // A new instance is used for each call, but Container and the other static
                // properties are replaced by each run.
                Standalone prgm = new Standalone();
                return prgm.DoWork(args);
            }
            catch(Exception ex)
            {
                LogHelper.ReportError("Unhandled exception", ex.ToString());
                return 1;
            }
        }

        /// <summary>
        /// Validates the inputs, chooses directory or file comparison, applies switch overrides,
        /// runs the matching processor and saves. Both branches follow the same order: configure,
        /// PreProcess, check the output, hook progress, process or reprocess, then save unless
        /// --nosaveresults is set.
        /// </summary>
        private int RunOptionsAndReturnExitCode(Options opts)
        {
            bool directory = false;
            bool file = false;

            // Validate the inputs
            string message = CmdInputValidationHelper.ValidateCmdInputs(opts);
            // Any non-blank validation message stops the run before the reprocess JSON is read or
            // any processor is created.
            if (!string.IsNullOrWhiteSpace(message))
            {
                LogHelper.ReportError("Invalid input", message);
                return 1;
            }
            
            ObservableCollection<ComparisonResults> results = null;
            try
            {
                // Malformed JSON is reported and ends the run with 1. The result is stored
                // statically and used below by SetupForReprocessing and IsReprocess.
                ReProcessIndices = JsonConvert.DeserializeObject<Dictionary<int, List<Tuple<int, string, string>>>>(opts.ReProcessString);
            }
            catch (Exception exc)
            {
                LogHelper.ReportError("Invalid \"reprocess\" string value", exc.ToString());
                return 1;
            }


            // Is the input a file or a directory
            try
            {
                // A directory run needs both paths to be existing directories. An exception from
                // these checks is swallowed and simply leaves the flag false.
                if (Directory.Exists(opts.Original) && Directory.Exists(opts.Modified))
                {
                    directory = true;
                }
            }
            catch (Exception)
            { }

            // The file test runs only when directory mode did not apply. One file with one
            // directory matches neither and falls through to the error branch at the end.
            if (!directory)
            {
                try
                {
                    if (File.Exists(opts.Original) && File.Exists(opts.Modified))
                    {
                        file = true;
                    }
                }
                catch (Exception)
                { }
            }

            // These overrides are written after composition onto the object already exported as
            // ISettings, so anything holding that export sees the new values.
            if (opts.IncludePixelsInOverlap)
            {
                overrides.Override("General", "IncludePixelsInOverlap", true);
            }

            if (opts.FastProcessingMode)
            {
                overrides.Override("General", "FastProcessingMode", true);
            }

            if (directory)
            {
                // The processor is found by its contract name and cast to its concrete type, which
                // provides the INI-driven ignore settings set below.
                DirectoryProcessor processor = (DirectoryProcessor)Container.GetExport<IProcessor>("Directory").Value;
                processor.First = opts.Original;
                processor.Second = opts.Modified;
                processor.Invert = opts.Invert;
                processor.SetIgnoreSizeDifferencesUsingINI();
                processor.SetIgnoreTimestampDifferencesUsingINI();
                processor.DoHighlight = opts.ShowHighlights;
                // PreProcess builds the comparison list that every later step works on: event
                // hooks, reprocess setup, processing and saving.
                results = processor.PreProcess();

                // The output is checked after PreProcess but before the long Process call, so a
                // locked .pdf or .png target fails before any pages are compared.
                if (!CheckOutput(opts))
                {
                    return 1;
                }

                // Holds the comparison last announced, so the Processing message is logged once
                // per comparison and not once per page.
                ComparisonResults currentresults = null;
                results.Apply(comparison =>
                {
                    // Page handlers can be attached only after the comparison's Pages collection
                    // is assigned, so the comparison's own Pages notification is used to reach
                    // them.
                    comparison.PropertyChanged += (comparisonSender, comparisonArgs) =>
                    {
                        if (comparisonArgs.PropertyName == "Pages" && comparison.Pages != null)
                        {
                            comparison.Pages.Apply(pg =>
                            {
                                pg.PropertyChanged += (pageSender, pageArgs) =>
                                {
                                    // The first page of a comparison that enters Processing makes
                                    // that comparison current. Later pages of the same comparison
                                    // fail the inequality test and log nothing. For example, pages
                                    // 0 and 1 of comparison A log one line, and page 0 of B logs
                                    // the next.
                                    if (pageArgs.PropertyName == "Status" && pg.Status == ComparisonStatus.Processing && currentresults != comparison)
                                    {
                                        currentresults = comparison;
                                        if (!opts.VerboseMode)
                                        {
                                            LogHelper.Log("Processing " + comparison.FirstName + " and " + comparison.SecondName);
                                        }
                                    }

                                    // In verbose mode, every ProcessingPercentage change sends an
                                    // event with the page's index within its comparison, its name
                                    // and its percentage.
                                    if (opts.VerboseMode && pageArgs.PropertyName == "ProcessingPercentage")
                                    {
                                        CommandLineToolEvent.ReportEvent(new PageProgressChangeEvent { PageIndex = comparison.Pages.IndexOf(pg), PageName = pg.Name, ProgressPercentage = pg.ProcessingPercentage });
                                    }
                                };
                            });
                        }
                    };
                });

                try
                {
                    // SetupForReprocessing runs inside the try, so an index in the --reprocess
                    // JSON that does not exist is reported as a processing failure with exit code
                    // 1.
                    SetupForReprocessing(results, ReProcessIndices);
                    if (IsReprocess(ReProcessIndices))
                    {
                        // ReProcess replaces the full run only when the JSON named at least one
                        // comparison. The callback passed to either call always returns false.
                        processor.ReProcess(results, () => { return false; });
                    }
                    else
                    {
                        processor.Process(results, () => { return false; });
                    }
                }
                catch (Exception e)
                {
                    LogHelper.ReportError("Unable to process the directories", e.ToString());
                    return 1;
                }

                // With --nosaveresults the comparison still runs but nothing is written, and the
                // run returns 0.
                if (!opts.NoSaveResults)
                {
                    if (SaveResults(results, opts, processor) != 0)
                    {
                        return 1;
                    }
                }
            }
            else if (file)
            {
                // Same order as the directory branch, except that only the size-difference INI
                // setting is applied.
                FileProcessor processor = (FileProcessor)Container.GetExport<IProcessor>("File").Value;
                processor.First = opts.Original;
                processor.Second = opts.Modified;
                processor.Invert = opts.Invert;
                processor.DoHighlight = opts.ShowHighlights;
                processor.SetIgnoreSizeDifferencesUsingINI();
                results = processor.PreProcess();

                if (!CheckOutput(opts))
                {
                    return 1;
                }

                // Same hooks as in the directory branch: one Processing line per comparison and,
                // in verbose mode, per-page progress events.
                ComparisonResults currentresults = null;
                results.Apply(comparison =>
                {
                    comparison.PropertyChanged += (comparisonSender, comparisonArgs) =>
                    {
                        if (comparisonArgs.PropertyName == "Pages" && comparison.Pages != null)
                        {
                            comparison.Pages.Apply(pg =>
                            {
                                pg.PropertyChanged += (pageSender, pageArgs) =>
                                {
                                    if (pageArgs.PropertyName == "Status" && pg.Status == ComparisonStatus.Processing && currentresults != comparison)
                                    {
                                        currentresults = comparison;
                                        if (!opts.VerboseMode)
                                        {
                                            LogHelper.Log("Processing " + comparison.FirstName + " and " + comparison.SecondName);
                                        }
                                    }

                                    if (opts.VerboseMode && pageArgs.PropertyName == "ProcessingPercentage")
                                    {
                                        CommandLineToolEvent.ReportEvent(new PageProgressChangeEvent { PageIndex = comparison.Pages.IndexOf(pg), PageName = pg.Name, ProgressPercentage = pg.ProcessingPercentage });
                                    }
                                };
                            });
                        }
                    };
                });

                try
                {
                    SetupForReprocessing(results, ReProcessIndices);
                    if (IsReprocess(ReProcessIndices))
                    {
                        processor.ReProcess(results, () => { return false; });
                    }
                    else
                    {
                        processor.Process(results, () => { return false; });
                    }
                }
                catch (Exception e)
                {
                    LogHelper.ReportError("Unable to process the files", e.ToString());
                    return 1;
                }

                if (!opts.NoSaveResults)
                {
                    if (SaveResults(results, opts, processor) != 0)
                    {
                        return 1;
                    }
                }
            }
            else
            {
                // Reached when the paths are neither two existing directories nor two existing
                // files, which includes a path that does not exist.
                LogHelper.ReportError("Unable to determine the types of the inputs supplied", "Both inputs need to be either a file or a directory.");
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Only .pdf and .png outputs are probed, so directory and .dpdf outputs always pass.
        /// File.OpenWrite creates a missing file and throws for a locked file or a missing folder,
        /// and that throw becomes false here.
        /// </summary>
        private bool CheckOutput(Options opts)
        {
            if (string.Compare(Path.GetExtension(opts.Output), ".pdf", true) == 0 || string.Compare(Path.GetExtension(opts.Output), ".png", true) == 0)
            {
                try
                {
                    // Try to lock the file - just to make sure we can save results
                    using (FileStream stream = System.IO.File.OpenWrite(opts.Output))
                    { }
                }
                catch (Exception exc)
                {
                    LogHelper.ReportError("Unable to open the output file for write", exc.ToString());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes every page of every comparison, comparison by comparison and page by page, to the
        /// target chosen by the Output extension. Returns 0 on success and 1 after logging a
        /// failure.
        /// </summary>
        private int SaveResults(System.Collections.Generic.IEnumerable<ComparisonResults> results, Options opts, IProcessor processor)
        {
            // Comparisons whose Pages is null contribute nothing. This flat array feeds every
            // branch except .dpdf, which builds its own filtered list.
            var pageResults = results.Where(c => c.Pages != null).SelectMany(c => c.Pages).ToArray();
            // Extensions are compared case-insensitively, so .PDF and .Png are handled like lower
            // case.
            if (string.Compare(Path.GetExtension(opts.Output), ".dpdf", true) == 0)
            {
                return SaveResultsAsDPDF(results, opts.Output, processor);
            }
            else if (string.Compare(Path.GetExtension(opts.Output), ".pdf", true) == 0)
            {
                try
                {
                    // Save all the results to a PDF Document
                    LogHelper.Log("Saving results to " + Path.GetFileName(opts.Output));
                    // One document holds all pages. Each result gets its own PDF page, sized to
                    // the result's width and height, and a bookmark that points to it.
                    PDFFixedDocument pdfDoc = new PDFFixedDocument();
                    pdfDoc.PDFVersion = PDFVersion.PDF_1_5;
                    pdfDoc.DocumentInformation = new PDFDocumentInformation();
                    pdfDoc.DocumentInformation.Author = Environment.UserName;
                    pdfDoc.DocumentInformation.Creator = "DeltaPDF v" + App.Version;
                    pdfDoc.DocumentInformation.Producer = App.PDFVersion;

                    foreach (PageResults pageResult in pageResults)
                    {
                        PDFPage pdfPage;
                        pdfPage = pdfDoc.Pages.Add();
                        pdfPage.Width = pageResult.Width;
                        pdfPage.Height = pageResult.Height;

                        System.Drawing.Bitmap[] comparisonImages = pageResult.ComparisonImages.ToArray();
                        // Layers are named by position: 0 Background, 1 Added, 2 Deleted, 3
                        // Unchanged, 4 Markup and, with six images, 5 Clouds. More than six
                        // images would run past this table. Fast mode's one or two images (the
                        // page, then the clouds) keep their first image without a background.
                        string[] names = new string[] { "Background", "Added", "Deleted", "Unchanged", "Markup", "Clouds" };
                        // Flattening draws the kept layers into one bitmap in table order, so
                        // later layers paint over earlier ones. A page with a single image has
                        // nothing to split into layers.
                        if (opts.NoLayers || comparisonImages.Length == 1)
                        {
                            // Flatten the layers out !
                            using (System.Drawing.Bitmap flatLayer = new System.Drawing.Bitmap(comparisonImages.First().Width, comparisonImages.First().Height))
                            {
                                // The new bitmap takes the first image's size and resolution, and
                                // each kept layer is stretched to that size.
                                flatLayer.SetResolution(comparisonImages[0].HorizontalResolution, comparisonImages[0].VerticalResolution);
                                using (Graphics g = Graphics.FromImage(flatLayer))
                                {
                                    for (int i = 0; i < comparisonImages.Length; i++)
                                    {
                                        // The Clouds layer is drawn only with --highlightchanges.
                                        if (!opts.ShowHighlights && names[i] == "Clouds")
                                        { continue; }
                                        if (comparisonImages.Length > 2 && opts.NoBackground && names[i] == "Background")
                                        { continue; }
                                        // A Markup layer for which Results.CheckForAnyBits returns
                                        // false is left out.
                                        if (names[i] == "Markup" && !Results.CheckForAnyBits(comparisonImages[i])) { continue; }
                                        g.DrawImage(comparisonImages[i], 0, 0, flatLayer.Width, flatLayer.Height);
                                    }
                                }
                                // May need to change DPI
                                using (Bitmap changeDPIImage = Results.ChangeDPI(flatLayer, opts.DPI))
                                {
                                    // The flattened bitmap is resampled to --dpi and then
                                    // stretched over the whole PDF page, so the DPI changes pixel
                                    // detail and not page size.
                                    pdfPage.Canvas.DrawImage(new PDFImage(changeDPIImage), 0, 0, pdfPage.Width, pdfPage.Height);
                                }
                            }
                        }
                        else
                        {
                            // Optional content properties are created once and reused by later
                            // pages, so all layers of the document share one display tree.
                            if (pdfDoc.OptionalContentProperties == null)
                                pdfDoc.OptionalContentProperties = new PDFOptionalContentProperties();

                            for (int i = 0; i < comparisonImages.Length; i++)
                            {
                                if (!opts.ShowHighlights && names[i] == "Clouds")
                                { continue; }
                                if (comparisonImages.Length > 2 && opts.NoBackground && names[i] == "Background")
                                { continue; }
                                if (names[i] == "Markup" && !Results.CheckForAnyBits(comparisonImages[i])) { continue; }
                                // In the layered form, each image is disposed by this using block
                                // as soon as it has been drawn into its group.
                                using (System.Drawing.Bitmap comparisonImage = comparisonImages[i])
                                {
                                    // May need to change DPI
                                    using (System.Drawing.Bitmap changeDPIImage = Results.ChangeDPI(comparisonImage, opts.DPI))
                                    {
                                        // Create an optional content group
                                        PDFOptionalContentGroup ocg = new PDFOptionalContentGroup();
                                        ocg.Name = pageResult.Name + " - " + names[i];
                                        // With --invert, the Background layer is marked to print.
                                        if (names[i] == "Background" && opts.Invert) { ocg.PrintState = PDFOptionalContentGroupPrintState.On; }

                                        // Add images to the OCG
                                        pdfPage.Canvas.BeginOptionalContentGroup(ocg);

                                        PDFImage image = new PDFImage(changeDPIImage);
                                        pdfPage.Canvas.DrawImage(image, 0, 0, pdfPage.Width, pdfPage.Height);
                                        pdfPage.Canvas.EndOptionalContentGroup();
                                        // Each kept layer becomes its own optional content group,
                                        // named after the page and the layer (for example Page 1 -
                                        // Added), and is added to the document's display tree.
                                        pdfDoc.OptionalContentProperties.DisplayTree.Nodes.Add(new PDFOptionalContentDisplayTreeNode(ocg));
                                    }
                                }
                            }
                        }

                        // Disposes all of the page's comparison images, including those skipped
                        // above.
                        comparisonImages.Apply(b=>b.Dispose());

                        string outlineTitle = string.Empty;
                        // Bookmark titles: page-type results with NoDifferences or
                        // DifferencesDetected use the page name alone. Every other result puts the
                        // source file name without extension in front, taken from the second input
                        // for Extra and from the first otherwise. For example, Extra page p2 from
                        // b.pdf gives b : p2.
                        switch (pageResult.Status)
                        {
                            case ComparisonStatus.NoDifferences:
                            case ComparisonStatus.DifferencesDetected:
                                if (pageResult.ResultType == "Page")
                                {
                                    outlineTitle = pageResult.Name;
                                }
                                else
                                {
                                    outlineTitle = Path.GetFileNameWithoutExtension(pageResult.Results.FirstName) + " : " + pageResult.Name;
                                }
                                break;

                            case ComparisonStatus.Extra:
                                outlineTitle = Path.GetFileNameWithoutExtension(pageResult.Results.SecondName) + " : " + pageResult.Name;
                                break;

                            default:
                                outlineTitle = Path.GetFileNameWithoutExtension(pageResult.Results.FirstName) + " : " + pageResult.Name;
                                break;
                        }

                        PDFOutlineItem outlineItem = new PDFOutlineItem();
                        outlineItem.Title = outlineTitle;
                        outlineItem.Color = new PDFRgbColor(Color.Black);
                        outlineItem.VisualStyle = PDFOutlineItemVisualStyle.Default;

                        // The bookmark jumps directly to the page just built.
                        PDFPageDirectDestination pageDestination = new PDFPageDirectDestination();
                        pageDestination.Page = pdfPage;

                        outlineItem.Destination = pageDestination;
                        pdfDoc.Outline.Add(outlineItem);
                    }
                    // Saved once after all pages are built. UseFastWebView is read from the
                    // SaveResults section of the overrides and defaults to false.
                    pdfDoc.Save(opts.Output, overrides.GetBool("SaveResults", "UseFastWebView", false, false));
                }
                catch (Exception e)
                {
                    LogHelper.LogError("Unable to save the results as a \"pdf\" file", e.ToString());
                    return 1;
                }
            }
            else if (string.Compare(Path.GetExtension(opts.Output), ".png", true) == 0)
            {
                try
                {
                    // A single page is written to Output itself, while several pages go to
                    // numbered files beside it. A leftover file at Output is deleted first,
                    // because in that case nothing writes to that name.
                    var singlePage = (pageResults.Length == 1);
                    // Save all the results to a png document
                    if (!singlePage && File.Exists(opts.Output))
                    {
                        File.Delete(opts.Output);
                    }

                    Func<int, string> outputFunc = (pageIdx) =>
                    {
                        string outputFilenameWithoutExt = Path.GetFileNameWithoutExtension(opts.Output);
                        string dirName = Path.GetDirectoryName(opts.Output);
                        if (singlePage)
                        {
                            //Don't use pageIdx so we can use the same closure
                            return opts.Output;
                        }
                        else
                        {
                            // pageIdx is 0-based and incremented before use, so with Output
                            // r\out.png, pages 0 and 1 become r\out_1.png and r\out_2.png.
                            return Path.Combine(dirName, string.Format("{0}_{1}.png", outputFilenameWithoutExt, ++pageIdx));
                        }
                    };

                    for (var i = 0; i < pageResults.Length; i++)
                    {
                        var curPage = pageResults[i];
                        System.Drawing.Bitmap[] comparisonImages = curPage.ComparisonImages;
                        // All kept layers are flattened here, because PNG has no layered form and
                        // --nolayers makes no difference.
                        using (System.Drawing.Bitmap flatLayer = new System.Drawing.Bitmap(comparisonImages[0].Width, comparisonImages[0].Height))
                        {
                            flatLayer.SetResolution(comparisonImages[0].HorizontalResolution, comparisonImages[0].VerticalResolution);
                            using (Graphics g = Graphics.FromImage(flatLayer))
                            {
                                string[] names = new string[] { "Background", "Added", "Deleted", "Unchanged", "Markup", "Clouds" };
                                for (int layerIndex = 0; layerIndex < comparisonImages.Length; layerIndex++)
                                {
                                    if (!opts.ShowHighlights && names[layerIndex] == "Clouds")
                                    { continue; }
                                    if (names[layerIndex] == "Markup" && !Results.CheckForAnyBits(comparisonImages[layerIndex])) { continue; }
                                    if (comparisonImages.Length  > 2 && opts.NoBackground && names[layerIndex] == "Background")
                                    { continue; }

                                    g.DrawImage(comparisonImages[layerIndex], 0, 0, flatLayer.Width, flatLayer.Height);
                                }
                            }
                            // May need to change DPI
                            using (Bitmap changeDPIImage = Results.ChangeDPI(flatLayer, opts.DPI))
                            {
                                var outputFilename = outputFunc(i);
                                // With highlights, the full-colour bitmap is saved. Without them,
                                // it is first cloned to the 4-bit indexed format, which holds at
                                // most 16 colours.
                                if (opts.ShowHighlights)
                                {
                                    changeDPIImage.SetResolution(opts.DPI, opts.DPI);
                                    changeDPIImage.Save(outputFilename, ImageFormat.Png);
                                }
                                else
                                {
                                    using (Bitmap changeDPIImage4bpp = changeDPIImage.Clone(new Rectangle(0, 0, changeDPIImage.Width, changeDPIImage.Height), PixelFormat.Format4bppIndexed))
                                    {
                                        changeDPIImage4bpp.SetResolution(opts.DPI, opts.DPI);
                                        changeDPIImage4bpp.Save(outputFilename, ImageFormat.Png);
                                    }
                                }
                            }
                        }
                        // The page's images are disposed once its file has been written.
                        comparisonImages.Apply(b => b.Dispose());
                    }
                }
                catch (Exception e)
                {
                    LogHelper.LogError("Unable to save the result as a \"png\" file", e.ToString());
                    return 1;
                }
            }
            else
            {
                try
                {
                    // Save as a set of pdfs or a png image directory
                    if (!Directory.Exists(opts.Output))
                    {
                        // Directory output: the folder is created when missing, and each page
                        // becomes one .pdf or .png file named from FileTemplate.
                        Directory.CreateDirectory(opts.Output);
                    }

                    int index = 1;

                    string formatSpec = "D";
                    int digits = 2;
                    // The index width is the page count's number of digits, capped at two. For
                    // example, 5 pages give D1 (1 to 5), 12 pages give D2 (01 to 12), and 150
                    // pages also give D2, so 100 and above print without padding.
                    var formatStr = formatSpec + Math.Min(digits, pageResults.Length.ToString().Length);
                    foreach (PageResults pageResult in pageResults)
                    {
                        //1) Get the index string - 1 based eg 01
                        string indexString = index.ToString(formatStr);
                        string outlineTitle = string.Empty;
                        // Same rules as the bookmark titles, but joined with "-" instead of " : "
                        // because ':' is not allowed in Windows file names; for the same reason
                        // characters a file name cannot hold in the page name become "-".
                        switch (pageResult.Status)
                        {
                            case ComparisonStatus.NoDifferences:
                            case ComparisonStatus.DifferencesDetected:
                                if (pageResult.ResultType == "Page")
                                {
                                    outlineTitle = pageResult.Name;
                                }
                                else
                                {
                                    outlineTitle = Path.GetFileNameWithoutExtension(pageResult.Results.FirstName) + "-" + pageResult.Name;
                                }
                                break;

                            case ComparisonStatus.Extra:
                                outlineTitle = Path.GetFileNameWithoutExtension(pageResult.Results.SecondName) + "-" + pageResult.Name;
                                break;

                            default:
                                outlineTitle = Path.GetFileNameWithoutExtension(pageResult.Results.FirstName) + "-" + pageResult.Name;
                                break;
                        }

                        // Each run of characters a file name cannot contain becomes one split
                        // point, so a title a/b becomes a-b.
                        outlineTitle = string.Join("-", outlineTitle.Split(Path.GetInvalidFileNameChars()));

                        //2) Create file name
                        string outputFilename = opts.FileTemplate.Replace("##", indexString).Replace("$$", outlineTitle);

                        // These replacements happen after the title was cleaned, so the names
                        // inserted here are used as they are.
                        outputFilename = outputFilename.Replace("@original", pageResult.Results.FirstName).Replace("@changed", pageResult.Results.SecondName);

                        LogHelper.Log("Saving results to " + outputFilename);
                        // The extension is added only when saving, so the logged name has none,
                        // and Path.Combine places the file inside Output.
                        outputFilename = Path.Combine(opts.Output, outputFilename);

                        // Format is compared case-insensitively. Each page becomes its own
                        // one-page PDF with the same metadata, layers and DPI handling as the
                        // combined document, but without a bookmark.
                        if (string.Compare(opts.Format, "pdf", true) == 0)
                        {
                            PDFFixedDocument pdfDoc = new PDFFixedDocument();
                            pdfDoc.PDFVersion = PDFVersion.PDF_1_5;
                            pdfDoc.DocumentInformation = new PDFDocumentInformation();
                            pdfDoc.DocumentInformation.Author = Environment.UserName;
                            pdfDoc.DocumentInformation.Creator = "DeltaPDF v" + App.Version;
                            pdfDoc.DocumentInformation.Producer = App.PDFVersion;

                            PDFPage pdfPage;
                            pdfPage = pdfDoc.Pages.Add();
                            pdfPage.Width = pageResult.Width;
                            pdfPage.Height = pageResult.Height;

                            System.Drawing.Bitmap[] comparisonImages = pageResult.ComparisonImages.ToArray();
                            string[] names = new string[] { "Background", "Added", "Deleted", "Unchanged", "Markup", "Clouds" };
                            if (opts.NoLayers || comparisonImages.Length == 1)
                            {
                                // Flatten the layers out !
                                using (System.Drawing.Bitmap flatLayer = new System.Drawing.Bitmap(comparisonImages.First().Width, comparisonImages.First().Height))
                                {
                                    flatLayer.SetResolution(comparisonImages[0].HorizontalResolution, comparisonImages[0].VerticalResolution);
                                    using (Graphics g = Graphics.FromImage(flatLayer))
                                    {
                                        for (int i = 0; i < comparisonImages.Length; i++)
                                        {
                                            if (!opts.ShowHighlights && names[i] == "Clouds")
                                            { continue; }
                                            if (names[i] == "Markup" && !Results.CheckForAnyBits(comparisonImages[i])) { continue; }

                                            if (comparisonImages.Length > 2 && opts.NoBackground && names[i] == "Background")
                                            { continue; }

                                            g.DrawImage(comparisonImages[i], 0, 0, flatLayer.Width, flatLayer.Height);
                                        }
                                    }
                                    // May need to change DPI
                                    using (Bitmap changeDPIImage = Results.ChangeDPI(flatLayer, opts.DPI))
                                    {
                                        pdfPage.Canvas.DrawImage(new PDFImage(changeDPIImage), 0, 0, pdfPage.Width, pdfPage.Height);
                                    }
                                }
                            }
                            else
                            {
                                // Each per-page document gets its own new optional content
                                // properties.
                                pdfDoc.OptionalContentProperties = new PDFOptionalContentProperties();
                                for (int i = 0; i < comparisonImages.Length; i++)
                                {
                                    if (!opts.ShowHighlights && names[i] == "Clouds")
                                    { continue; }
                                    if (names[i] == "Markup" && !Results.CheckForAnyBits(comparisonImages[i])) { continue; }
                                    if (comparisonImages.Length > 2 && opts.NoBackground && names[i] == "Background")
                                    { continue; }

                                    using (System.Drawing.Bitmap comparisonImage = comparisonImages[i])
                                    {
                                        // May need to change DPI
                                        using (System.Drawing.Bitmap changeDPIImage = Results.ChangeDPI(comparisonImage, opts.DPI))
                                        {
                                            // Create an optional content group
                                            PDFOptionalContentGroup ocg = new PDFOptionalContentGroup();
                                            ocg.Name = pageResult.Name + " - " + names[i];
                                            if (names[i] == "Background" && opts.Invert) { ocg.PrintState = PDFOptionalContentGroupPrintState.On; }

                                            // Add images to the OCG
                                            pdfPage.Canvas.BeginOptionalContentGroup(ocg);
                                            PDFImage image = new PDFImage(changeDPIImage);
                                            pdfPage.Canvas.DrawImage(image, 0, 0, pdfPage.Width, pdfPage.Height);
                                            pdfPage.Canvas.EndOptionalContentGroup();
                                            pdfDoc.OptionalContentProperties.DisplayTree.Nodes.Add(new PDFOptionalContentDisplayTreeNode(ocg));
                                        }
                                    }
                                }
                            }

                            //3) Save the page
                            try
                            {
                                // Only IOException is handled here, with a message that names the
                                // page. Other exceptions go to the outer handler for the whole
                                // directory.
                                pdfDoc.Save(outputFilename + ".pdf", overrides.GetBool("SaveResults", "UseFastWebView", false, false));
                            }
                            catch (IOException e)
                            {
                                LogHelper.LogError("Unable to save the result for page \"" + pageResult.Name + "\" as \"" + outputFilename + ".pdf\"", e.ToString());
                                return 1;
                            }

                            comparisonImages.Apply(b => b.Dispose());
                        }
                        else if (string.Compare(opts.Format, "png", true) == 0)
                        {
                            // PNG
                            System.Drawing.Bitmap[] comparisonImages = pageResult.ComparisonImages;
                            // PNG pages are always flattened with the same Clouds and Background
                            // rules as the other paths.
                            using (System.Drawing.Bitmap flatLayer = new System.Drawing.Bitmap(comparisonImages[0].Width, comparisonImages[0].Height))
                            {
                                flatLayer.SetResolution(comparisonImages[0].HorizontalResolution, comparisonImages[0].VerticalResolution);
                                using (Graphics g = Graphics.FromImage(flatLayer))
                                {
                                    string[] names = new string[] { "Background", "Added", "Deleted", "Unchanged", "Markup", "Clouds" };
                                    for (int i = 0; i < comparisonImages.Length; i++)
                                    {
                                        if (!opts.ShowHighlights && names[i] == "Clouds")
                                        { continue; }
                                        if (comparisonImages.Length > 2 && opts.NoBackground && names[i] == "Background")
                                        { continue; }
                                        g.DrawImage(comparisonImages[i], 0, 0, flatLayer.Width, flatLayer.Height);
                                    }
                                }
                                // May need to change DPI
                                using (Bitmap changeDPIImage = Results.ChangeDPI(flatLayer, opts.DPI))
                                {
                                    try
                                    {
                                        if (opts.ShowHighlights)
                                        {
                                            changeDPIImage.SetResolution(opts.DPI, opts.DPI);
                                            changeDPIImage.Save(outputFilename + ".png", ImageFormat.Png);
                                        }
                                        else
                                        {
                                            // Without highlights the image is reduced to 4-bit
                                            // indexed colour, as in the single-file PNG path.
                                            using (Bitmap changeDPIImage4bpp = changeDPIImage.Clone(new Rectangle(0, 0, changeDPIImage.Width, changeDPIImage.Height), PixelFormat.Format4bppIndexed))
                                            {
                                                changeDPIImage4bpp.SetResolution(opts.DPI, opts.DPI);
                                                changeDPIImage4bpp.Save(outputFilename + ".png", ImageFormat.Png);
                                            }
                                        }
                                    }
                                    catch (IOException e)
                                    {
                                        LogHelper.LogError("Unable to save the result for page \"" + pageResult.Name + "\" as \"" + outputFilename + ".png\"", e.ToString());
                                        return 1;
                                    }
                                }
                            }

                            comparisonImages.Apply(b=>b.Dispose());
                        }

                        // The index advances for every page result, so numbering follows page
                        // order across all comparisons.
                        index++;
                    }
                }
                catch (Exception e)
                {
                    LogHelper.LogError("Unable to save the results (\"" + opts.Format + "\" format) in directory \"" + opts.Output + "\"", e.ToString());
                    return 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Writes a zip archive to output that holds the image files of checked pages and a
        /// manifest.json. The manifest holds the processor's inputs and flags plus all comparisons,
        /// serialised by Json.NET. It is public and static, so it needs no Standalone instance.
        /// Returns 0 on success and 1 after reporting the error.
        /// </summary>
        public static int SaveResultsAsDPDF(System.Collections.Generic.IEnumerable<ComparisonResults> results, string output, IProcessor processor)
        {
            // Image streams are closed once the save is done, whether or not it succeeds.
            var streamsCreated = new List<Stream>();
            try
            {
                // File.Create truncates any existing file at output before the archive is written
                // into it.
                using (FileStream stream = File.Create(output))
                {
                    using (var archive = ZipArchive.Create())
                    {
                        // Add images
                        // Only checked pages contribute image files. The manifest below still
                        // serialises every comparison.
                        var pageResults = results.Where(c => c.Pages != null).SelectMany(c => c.Pages).Where(p => p.Checked).ToArray();
                        // Each image is added under its bare file name, so the archive has no
                        // folders. Original, modified and thumbnail images are skipped when their
                        // file name is null or empty, while a listed comparison image that cannot
                        // be opened stops the save.
                        foreach (PageResults pageResult in pageResults)
                        {
                            if (!string.IsNullOrEmpty(pageResult.OriginalImageFilename))
                            {
                                var orignalStream = File.OpenRead(pageResult.OriginalImageFilename);
                                archive.AddEntry(Path.GetFileName(pageResult.OriginalImageFilename), orignalStream);
                                streamsCreated.Add(orignalStream);
                            }

                            var originalThumbnailSource = pageResult.OriginalThumbnailImageSource;
                            if (!string.IsNullOrEmpty(pageResult.OriginalThumbnailImageFilename))
                            {
                                //Thumbnails always exist
                                var orignalStreamThumnail = File.OpenRead(pageResult.OriginalThumbnailImageFilename);
                                archive.AddEntry(Path.GetFileName(pageResult.OriginalThumbnailImageFilename), orignalStreamThumnail);
                                streamsCreated.Add(orignalStreamThumnail);
                            }

                            if (!string.IsNullOrEmpty(pageResult.ModifiedImageFilename))
                            {
                                var modifiedStream = File.OpenRead(pageResult.ModifiedImageFilename);
                                archive.AddEntry(Path.GetFileName(pageResult.ModifiedImageFilename), modifiedStream);
                                streamsCreated.Add(modifiedStream);
                            }

                            var modifiedThumbnailSource = pageResult.ModifiedThumbnailImageSource;
                            if (!string.IsNullOrEmpty(pageResult.ModifiedThumbnailImageFilename))
                            {
                                //Thumbnails always exist
                                var modifiedStreamThumbnail = File.OpenRead(pageResult.ModifiedThumbnailImageFilename);
                                archive.AddEntry(Path.GetFileName(pageResult.ModifiedThumbnailImageFilename), modifiedStreamThumbnail);
                                streamsCreated.Add(modifiedStreamThumbnail);
                            }

                            if (pageResult?.ComparisonImageFilenames != null)
                            {
                                foreach (var filename in pageResult.ComparisonImageFilenames)
                                {
                                    var comparisonStream = File.OpenRead(filename);
                                    archive.AddEntry(Path.GetFileName(filename), comparisonStream);
                                    streamsCreated.Add(comparisonStream);
                                }
                            }
                        }

                        // The manifest records the processor's short name, both inputs, the Invert
                        // and DoHighlight flags and every comparison, tagged with the bundle's
                        // current format version.
                        GUI.SaveBundleInfo highlightsInfo = new GUI.SaveBundleInfo()
                        {
                            Version = GUI.SaveBundleInfo.CurrentVersion,
                            ProcessorName = processor.ShortName,
                            First = processor.First,
                            Second = processor.Second,
                            Invert = processor.Invert,
                            DoHighlight = processor.DoHighlight,
                            Comparisons = new ObservableCollection<ComparisonResults>(results)
                        };

                        JsonSerializer serializer = new JsonSerializer();
                        serializer.Formatting = Newtonsoft.Json.Formatting.Indented;

                        // The manifest is serialised into memory. Flushing pushes the buffered
                        // JSON into the stream, and rewinding lets the archive read it from the
                        // start.
                        MemoryStream memStream = new MemoryStream();
                        JsonTextWriter jsonWriter = new JsonTextWriter(new StreamWriter(memStream));
                        serializer.Serialize(jsonWriter, highlightsInfo);
                        jsonWriter.Flush();

                        memStream.Position = 0;
                        archive.AddEntry("manifest.json", memStream);
                        // Entry streams are read while SaveTo writes the archive, which is why the
                        // image streams stay open until the finally block.
                        archive.SaveTo(stream);

                        stream.Flush();
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                LogHelper.ReportError("Unable to save the results as a DPDF file.", e.ToString());
                return 1;
            }
            finally
            {
                // Runs on success and failure alike, after the archive has been written or
                // abandoned.
                streamsCreated.Apply(s => s.Close());
            }
        }

        /// <summary>
        /// Joins the text of each error with CRLF into one logged message.
        /// </summary>
        private void HandleParseError(IEnumerable<Error> errs)
        {
            LogHelper.LogError("Unable to parse the input", string.Join("\r\n", errs));
        }

        /// <summary>
        /// Marks the pages listed in the reprocess map and points them at previously rendered
        /// images. Does nothing when the map is null or empty. For each listed comparison,
        /// NumberOfPages becomes one more than the highest listed page index, so pages 0 and 3 give
        /// 4.
        /// </summary>
        private void SetupForReprocessing(ObservableCollection<ComparisonResults> comparisonResults, Dictionary<int, List<Tuple<int, string, string>>> reProcessIndices)
        {
            // Are we reprocesing ?
            if (IsReprocess(reProcessIndices))
            {
                foreach (KeyValuePair<int, List<Tuple<int, string, string>>> entry in reProcessIndices)
                {
                    var c = comparisonResults[entry.Key];
                    // An empty page list makes Max throw, and the caller reports that as a
                    // processing failure.
                    c.NumberOfPages = entry.Value.Select(t => t.Item1).Max() + 1;
                    foreach (Tuple<int, string, string> tuple in entry.Value)
                    {
                        // Pages is indexed right after NumberOfPages is set, so every listed page
                        // index has to exist in it.
                        var pg = c.Pages[tuple.Item1];
                        pg.ShouldReprocess = true;
                        pg.OriginalImageFilename = tuple.Item2;
                        pg.ModifiedImageFilename = tuple.Item3;
                    }
                }
            }
        }

        /// <summary>
        /// True only for a non-null map with at least one comparison entry. Both processing
        /// branches and SetupForReprocessing use this same test.
        /// </summary>
        private bool IsReprocess(Dictionary<int, List<Tuple<int, string, string>>> reProcessIndices)
        {
            if (reProcessIndices != null && reProcessIndices.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Set in DoWork before arguments are parsed. RunOptionsAndReturnExitCode gets its
        /// processors from it, so it must be composed before that method runs.
        /// </summary>
        public static CompositionContainer Container { get; private set; }
    }
}
