using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using PridaLor.DeltaPDF.GUI;
using SharpCompress.Archives.Zip;

namespace PridaLor.DeltaPDF
{
    /// <summary>
    /// What the whole program shares: the composition container, the open results window and the
    /// names and versions it prints. A plain static class, so that Standalone, and so DeltaPDFCmd,
    /// load where WPF does not exist; the WPF application object is DeltaPDFApp (App.xaml).
    /// </summary>
    public static class App
    {
        public static CompositionContainer Container { get; set; }

        public static IResultsWindow resultswindow { get; set; }

        public static string AppName { get; } = "DeltaPDF";

        public static string Version { get; } = typeof(App).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// The PDF Producer, named after the PDF library's assembly version.
        /// </summary>
        public static string PDFVersion
        {
            get
            {
                var v = typeof(O2S.Components.PDF4NET.PDFPage).Assembly.GetName().Version;
                return string.Format("PDF4Net v{0}.{1}.{2}.{3}", v.Major, v.Minor, v.Build, v.Revision);
            }
        }

        /// <summary>
        /// Opens the bundle at path in results mode: in the results window already on screen, so
        /// that the viewer showing its pages stays usable, or else in a new one shown as a dialog.
        /// </summary>
        public static void ReOpenNewBundleInResultWindow(string path)
        {
            var shown = resultswindow as Window;
            var reuse = shown != null && shown.IsVisible;
            var loaded = false;

            if (path != null && File.Exists(path))
            {
                // The bundle path is recorded before the manifest is read. This happens even if
                // the manifest later proves missing or incompatible.
                FileUtils.ZipFile = path;

                ZipArchive zippedinputfile = ZipArchive.Open(path);
                // The manifest must sit at the archive root under exactly this name. The match is
                // case-sensitive.
                var info = zippedinputfile.Entries.FirstOrDefault(ent => ent.Key == "manifest.json");

                if (info != null)
                {
                    var serializer = new Newtonsoft.Json.JsonSerializer();

                    using (var stream = new StreamReader(info.OpenEntryStream()))
                    using (var jsonTextReader = new JsonTextReader(stream))
                    {
                        var bundleinfo = serializer.Deserialize<SaveBundleInfo>(jsonTextReader);

                        if (Helpers.VersionHelper.IsDpdfVersionCompatible(bundleinfo.Version) == false)
                        {
                            var message = "Version of the \".dpdf\" file is not supported." +
                                          "\r\nFile version: " + bundleinfo.Version +
                                          "\r\nSupported versions:" +
                                          "\r\n" + string.Join("\r\n", Helpers.VersionHelper.SupportedDpdfVersions);

                            MessageBox.Show(message, "Compatibility Check", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            if (!reuse)
                            {
                                resultswindow = Container.GetExport<IResultsWindow>().Value;
                            }

                            var processor = Container.GetExports<IProcessor>().FirstOrDefault(h => h.Value.ShortName == bundleinfo.ProcessorName);

                            if (processor != null)
                            {
                                resultswindow.ToDo = processor.Value;
                                resultswindow.ToDo.First = bundleinfo.First;
                                resultswindow.ToDo.Second = bundleinfo.Second;
                                resultswindow.ToDo.Invert = bundleinfo.Invert;
                                resultswindow.ToDo.DoHighlight = bundleinfo.DoHighlight;
                            }

                            foreach (var results in bundleinfo.Comparisons)
                            {
                                if (results.Pages != null)
                                {
                                    foreach (var page in results.Pages)
                                    {
                                        // Each page is given a link back to its comparison after
                                        // deserialising. Comparisons without pages are skipped.
                                        page.Results = results;
                                    }
                                }
                            }

                            resultswindow.Comparisons = bundleinfo.Comparisons;
                            resultswindow.ResultsMode = true;
                            loaded = true;
                        }
                    }
                }

                zippedinputfile.Dispose();
            }

            // A missing file, a missing manifest or an unsupported version all still open an empty
            // results window in results mode.
            if (loaded == false)
            {
                if (!reuse)
                {
                    resultswindow = Container.GetExport<IResultsWindow>().Value;
                }
                resultswindow.Comparisons = null;
                resultswindow.ResultsMode = true;
            }

            if (reuse)
            {
                shown.Activate();
            }
            else
            {
                resultswindow.ShowDialog();
            }
        }
    }
}
