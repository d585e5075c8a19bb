/*
 * Runs the command-line comparison end to end on small PDFs written into a per-test temporary
 * folder, then checks the exit code, the output PDF's pages, bookmarks and optional-content
 * layers, the page statuses reported as JSON events, and PNG output. Each test writes its inputs
 * with Write and calls Run. Run composes the container, parses the arguments and invokes the
 * private comparison method by reflection while the console is captured. The test then reads back
 * the output file, or the captured events through Statuses. The constructor points XDG_CONFIG_HOME
 * at the temporary folder; Dispose restores it and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using CommandLine;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PridaLor.DeltaPDF.Helpers;
using PridaLor.DeltaPDF.Helpers.Cmd;
using PridaLor.DeltaPDF.Settings;
using Xunit;

namespace PridaLor.DeltaPDF.Tests
{
    /// <summary>
    /// Comparisons run through Standalone behind the licence check: the container, overrides and
    /// App.Container set up as DoWork does, then RunOptionsAndReturnExitCode with the parsed
    /// options, on PDFs written here. Pages are 300 by 400 points: on smaller ones the renderer's
    /// crash on closing a document (a form-fill environment freed too early) hardly ever showed.
    /// </summary>
    public class ComparisonTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the value from before
        /// the redirect, and Dispose puts it back.
        /// </summary>
        readonly string appdata = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own randomly named
        /// folder, and settings and PDFs from other tests never mix.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public ComparisonTests()
        {
            // Settings files that the composed parts write go under this folder instead of the
            // real configuration folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appdata);
            // The recursive delete removes the inputs, the outputs and any settings file together.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Runs the comparison as DoWork does once the licence is good, with what it writes to the
        /// console (verbose mode's events, or else its log) in console.
        /// </summary>
        static int Run(StringWriter console, params string[] args)
        {
            // Every call builds a new instance and reassigns the static overrides, the Container
            // property and App.Container, so nothing composed for an earlier run is reused.
            var standalone = new Standalone();
            // The catalog is the whole assembly holding Standalone, so every export in it can
            // satisfy the imports ComposeParts fills.
            var container = new CompositionContainer(new AssemblyCatalog(typeof(Standalone).Assembly));
            // The same OverrideSettings instance is kept in the static field and exported as
            // ISettings, so the parts and Standalone read through one object.
            Standalone.overrides = new OverrideSettings(new GlobalSettings());
            container.ComposeExportedValue<ISettings>(Standalone.overrides);
            container.ComposeParts(standalone);
            // The property is static, so SetValue gets null as its target.
            typeof(Standalone).GetProperty("Container").SetValue(null, container);
            App.Container = container;

            Standalone.Options options = null;
            // WithParsed assigns only when parsing succeeds; on bad arguments options stays null
            // and the next lines throw, which fails the test.
            Parser.Default.ParseArguments<Standalone.Options>(args).WithParsed(o => options = o);
            // The real console writer is saved so that finally can restore it even when the
            // comparison throws.
            var output = Console.Out;
            Console.SetOut(console);
            // The two calls take opposite flags, so only one of them is active: JSON events with
            // -v, or the log without it.
            CommandLineToolEvent.ActivateEventReporting(options.VerboseMode);
            LogHelper.ActivateConsoleLog(!options.VerboseMode);
            try
            {
                // The method is a non-public instance method, hence these binding flags; its boxed
                // int is the exit code. An exception thrown inside arrives wrapped in
                // TargetInvocationException.
                return (int)typeof(Standalone).GetMethod("RunOptionsAndReturnExitCode", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(standalone, new object[] { options });
            }
            finally
            {
                // Restoring the console and switching both outputs off leaves the next Run, even
                // in another test, starting from the same state.
                Console.SetOut(output);
                CommandLineToolEvent.ActivateEventReporting(false);
                LogHelper.ActivateConsoleLog(false);
            }
        }

        /// <summary>
        /// A PDF of one page a square, each 50 points wide at the given left edge.
        /// </summary>
        string Write(string name, params double[] squares)
        {
            // The name may hold a subfolder, such as "a/same.pdf", so that directory is created
            // first.
            var path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var document = new PdfDocument())
            {
                // Each value adds one page: Write("b.pdf", 0, 100, 0) gives three 300 by 400 pages
                // whose squares start 0, 100 and 0 points from the left, 25 from the top.
                foreach (var left in squares)
                    PdfHandlerTests.AddPage(document, 300, 400, new XRect(left, 25, 50, 50));
                document.Save(path);
            }
            return path;
        }

        [Fact]
        public void ComparingTwoFilesWritesALayerPerImageAndABookmarkPerPage()
        {
            var output = Path.Combine(folder, "out.pdf");
            // Only page 2 differs: a's square is at left 0 and b's at 100.
            Assert.Equal(0, Run(new StringWriter(), "-o", Write("a.pdf", 0, 0, 0), "-m", Write("b.pdf", 0, 100, 0), "--output", output));

            using (var result = PdfReader.Open(output, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(3, result.PageCount);
                // Titles take the first file's name without its extension and number the pages
                // from 1.
                Assert.Equal(new[] { "a : Page 1", "a : Page 2", "a : Page 3" }, result.Outlines.Select(o => o.Title));
                // Each entry of /OCGs under the catalog's /OCProperties is an indirect reference,
                // so it is resolved to its dictionary before /Name is read.
                var layers = result.Internals.Catalog.Elements.GetDictionary("/OCProperties").Elements.GetArray("/OCGs").Elements
                    .Select(l => ((PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)l).Value).Elements.GetString("/Name"));
                // Pages 1 and 3 are the same, so each is one flat image with no layers.
                Assert.Equal(new[] { "Background", "Added", "Deleted", "Unchanged" }.Select(l => "Page 2 - " + l), layers);
            }
        }

        /// <summary>
        /// Each comparison's page statuses, in the order the events report them.
        /// </summary>
        static Dictionary<string, List<ComparisonStatus>> Statuses(StringWriter events)
        {
            // Keyed by each comparison's first file name; the list keeps every status in arrival
            // order, not only the final one.
            var statuses = new Dictionary<string, List<ComparisonStatus>>();
            // If a status event arrives before any file-names event, the lookup under "" throws
            // KeyNotFoundException.
            var file = "";
            // Only lines beginning with "{" are parsed, which skips any other console text.
            foreach (var e in events.ToString().Split('\n').Where(l => l.StartsWith("{")).Select(CommandLineToolEvent.DeserializeEventString))
            {
                // The assignment inside the indexer makes the following status events go to this
                // comparison; a repeated name starts a new empty list and drops the earlier
                // statuses.
                if (e is FileNamesChangeEvent names)
                    statuses[file = names.FirstFileName] = new List<ComparisonStatus>();
                else if (e is PageStatusChangeEvent status)
                    statuses[file].Add(status.NewStatus);
            }
            return statuses;
        }

        [Fact]
        public void ComparingTwoFoldersFindsExtraAndMissingDocuments()
        {
            // same.pdf is in both folders, missing.pdf only in the original and extra.pdf only in
            // the modified folder.
            Write("a/same.pdf", 0);
            Write("a/missing.pdf", 0);
            Write("b/same.pdf", 0);
            Write("b/extra.pdf", 0);
            var events = new StringWriter();
            // -v switches on the JSON events that Statuses reads.
            Assert.Equal(0, Run(events, "-o", Path.Combine(folder, "a"), "-m", Path.Combine(folder, "b"), "--output", Path.Combine(folder, "out.pdf"), "-v"));

            var statuses = Statuses(events);
            // Last is used because a comparison can report more than one status before its result.
            Assert.Equal(ComparisonStatus.Extra, statuses["extra.pdf"].Last());
            Assert.Equal(ComparisonStatus.Missing, statuses["missing.pdf"].Last());
            Assert.Equal(ComparisonStatus.NoDifferences, statuses["same.pdf"].Last());
            // Three single-page documents across both folders (matched, missing and extra) give
            // three output pages.
            using (var result = PdfReader.Open(Path.Combine(folder, "out.pdf"), PdfDocumentOpenMode.Import))
                Assert.Equal(3, result.PageCount);
        }

        [Fact]
        public void ReprocessingAFolderComparesOnlyTheListedPage()
        {
            Write("a/first.pdf", 0);
            Write("a/second.pdf", 0);
            Write("b/first.pdf", 0);
            Write("b/second.pdf", 0);
            // Two white 400 by 200 PNGs, each with a 100 pixel black square at x 0 or x 100, so
            // they differ.
            var images = new[] { 0, 100 }.Select(left =>
            {
                var path = Path.Combine(folder, left + ".png");
                using (var bitmap = new Bitmap(400, 200))
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Black, left, 50, 100, 100);
                    bitmap.Save(path);
                }
                return path;
            }).ToArray();
            // Serialized with Json.NET: key 0 maps to one tuple of 0 and the two image paths. The
            // PDFs are identical, so any difference found for first.pdf can only come from these
            // images.
            var reprocess = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<int, List<Tuple<int, string, string>>> { { 0, new List<Tuple<int, string, string>> { Tuple.Create(0, images[0], images[1]) } } });
            var events = new StringWriter();
            Assert.Equal(0, Run(events, "-o", Path.Combine(folder, "a"), "-m", Path.Combine(folder, "b"), "--output", Path.Combine(folder, "out.pdf"), "-v", "--reprocess", reprocess));

            var statuses = Statuses(events);
            Assert.Equal(ComparisonStatus.DifferencesDetected, statuses["first.pdf"].Last());
            // second.pdf still gets a file-names event, so the key exists, but its list is empty
            // because no page of it was compared again.
            Assert.Empty(statuses["second.pdf"]);
        }

        /// <summary>
        /// Two first-level bookmarks sharing a title, or only nested bookmarks under a link that
        /// goes to no page.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BookmarksThatCannotBeMatchedByTitleAreComparedByPosition(bool nested)
        {
            // Both files are built the same way: two pages with squares at left 0 and 100.
            var files = new[] { "a.pdf", "b.pdf" }.Select(name =>
            {
                var path = Path.Combine(folder, name);
                using (var document = new PdfDocument())
                {
                    var outlines = nested ? PdfHandlerTests.AddLink(document, document.Outlines, "Sheets").Outlines : document.Outlines;
                    foreach (var left in new[] { 0, 100 })
                        outlines.Add(nested ? "Sheet " + left : "Sheet", PdfHandlerTests.AddPage(document, 300, 400, new XRect(left, 25, 50, 50)));
                    document.Save(path);
                }
                return path;
            }).ToArray();
            var events = new StringWriter();
            Assert.Equal(0, Run(events, "-o", files[0], "-m", files[1], "--output", Path.Combine(folder, "out.pdf"), "-v"));

            // Single throws unless exactly one IgnoreBookmarksChangeEvent was reported.
            var ignored = events.ToString().Split('\n').Where(l => l.StartsWith("{")).Select(CommandLineToolEvent.DeserializeEventString).OfType<IgnoreBookmarksChangeEvent>();
            Assert.True(ignored.Single().IgnoreBookmarks);
            // Dropping Processing leaves one final status for each of the two pages.
            Assert.Equal(new[] { ComparisonStatus.NoDifferences, ComparisonStatus.NoDifferences }, Statuses(events)["a.pdf"].Where(st => st != ComparisonStatus.Processing).ToArray());
        }

        /// <summary>
        /// Fast mode paints the whole page, background included, into its first image, so that
        /// image stays.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SavingPngsToAFolderLeavesOutTheBackgroundWhenAsked(bool fast)
        {
            var output = Path.Combine(folder, "out");
            // The output is a folder; Single below requires exactly one PNG in it.
            var args = new[] { "-o", Write("a.pdf", 0), "-m", Write("b.pdf", 100), "--output", output, "-f", "png", "--nobackground", "--highlightchanges" };
            Assert.Equal(0, Run(new StringWriter(), fast ? args.Concat(new[] { "--fast" }).ToArray() : args));

            using (var page = new Bitmap(Directory.GetFiles(output, "*.png").Single()))
            {
                // Away from the squares only the background would paint.
                Assert.Equal(fast ? 255 : 0, page.GetPixel(page.Width / 2, page.Height * 3 / 4).A);
                // This is 100 points in and 50 down, b's square's left edge at the squares'
                // vertical middle, so it is expected to be opaque in both modes.
                Assert.Equal(255, page.GetPixel(page.Width * 100 / 300, page.Height * 50 / 400).A);
            }
        }

        [Fact]
        public void HighlightingChangesRunsAgainAndAgain()
        {
            var a = Write("a.pdf", 0, 0, 0);
            var b = Write("b.pdf", 0, 0, 0);
            // Five runs in one process write to the same output file; each rebuilds the container,
            // and every run must return 0.
            for (int i = 0; i < 5; i++)
                Assert.Equal(0, Run(new StringWriter(), "-o", a, "-m", b, "--output", Path.Combine(folder, "out.pdf"), "--highlightchanges"));
        }
    }
}
