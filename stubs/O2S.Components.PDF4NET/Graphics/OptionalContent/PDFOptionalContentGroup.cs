// Stand-in for O2S.Components.PDF4NET's optional content classes (not served): layers written as OCGs in /OCProperties through PDFsharp.
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Pdf;

namespace O2S.Components.PDF4NET.Graphics.OptionalContent
{
    /// <summary>
    /// A layer. PrintState left unset prints the layer as it is shown.
    /// </summary>
    public class PDFOptionalContentGroup
    {
        private PdfDictionary dictionary;

        public string Name { get; set; }

        public PDFOptionalContentGroupDefaultState DefaultState { get; set; } = PDFOptionalContentGroupDefaultState.On;

        public PDFOptionalContentGroupPrintState? PrintState { get; set; }

        /// <summary>
        /// The group's /OCG object in document, made on first use; Save fills it in.
        /// </summary>
        internal PdfDictionary GetDictionary(PdfDocument document)
        {
            if (dictionary == null)
            {
                dictionary = new PdfDictionary(document);
                document.Internals.AddObject(dictionary);
            }
            return dictionary;
        }
    }

    public enum PDFOptionalContentGroupDefaultState
    {
        On,
        Off,
    }

    public enum PDFOptionalContentGroupPrintState
    {
        On,
        Off,
    }

    public class PDFOptionalContentProperties
    {
        public PDFOptionalContentDisplayTree DisplayTree { get; } = new PDFOptionalContentDisplayTree();
    }

    /// <summary>
    /// The order in which a reader lists the layers.
    /// </summary>
    public class PDFOptionalContentDisplayTree
    {
        public List<PDFOptionalContentDisplayTreeNode> Nodes { get; } = new List<PDFOptionalContentDisplayTreeNode>();
    }

    public class PDFOptionalContentDisplayTreeNode
    {
        public PDFOptionalContentDisplayTreeNode(PDFOptionalContentGroup group)
        {
            Group = group;
        }

        internal PDFOptionalContentGroup Group { get; }
    }

    internal static class OptionalContentWriter
    {
        /// <summary>
        /// Fills in each group's /OCG (Name, /Usage) and returns the document's /OCProperties:
        /// all groups, the default configuration's /Order, /ON and /OFF, and a print /AS entry
        /// for the groups with a PrintState.
        /// </summary>
        internal static PdfDictionary Write(PdfDocument document, List<PDFOptionalContentGroup> groups, PDFOptionalContentProperties properties)
        {
            foreach (var group in groups)
            {
                var ocg = group.GetDictionary(document);
                ocg.Elements.SetName("/Type", "/OCG");
                ocg.Elements.SetString("/Name", group.Name ?? string.Empty);
                var usage = new PdfDictionary(document);
                var view = new PdfDictionary(document);
                view.Elements.SetName("/ViewState", group.DefaultState == PDFOptionalContentGroupDefaultState.On ? "/ON" : "/OFF");
                usage.Elements["/View"] = view;
                if (group.PrintState.HasValue)
                {
                    var print = new PdfDictionary(document);
                    print.Elements.SetName("/PrintState", group.PrintState == PDFOptionalContentGroupPrintState.On ? "/ON" : "/OFF");
                    usage.Elements["/Print"] = print;
                }
                ocg.Elements["/Usage"] = usage;
            }

            var config = new PdfDictionary(document);
            var order = properties == null ? new List<PDFOptionalContentGroup>() : properties.DisplayTree.Nodes.Select(n => n.Group).ToList();
            config.Elements["/Order"] = References(document, order);
            config.Elements["/ON"] = References(document, groups.Where(g => g.DefaultState == PDFOptionalContentGroupDefaultState.On));
            config.Elements["/OFF"] = References(document, groups.Where(g => g.DefaultState == PDFOptionalContentGroupDefaultState.Off));
            var printed = groups.Where(g => g.PrintState.HasValue).ToList();
            if (printed.Count > 0)
            {
                var printEvent = new PdfDictionary(document);
                printEvent.Elements.SetName("/Event", "/Print");
                printEvent.Elements["/OCGs"] = References(document, printed);
                var category = new PdfArray(document);
                category.Elements.Add(new PdfName("/Print"));
                printEvent.Elements["/Category"] = category;
                var autoStates = new PdfArray(document);
                autoStates.Elements.Add(printEvent);
                config.Elements["/AS"] = autoStates;
            }

            var ocProperties = new PdfDictionary(document);
            ocProperties.Elements["/OCGs"] = References(document, groups);
            ocProperties.Elements["/D"] = config;
            return ocProperties;
        }

        private static PdfArray References(PdfDocument document, IEnumerable<PDFOptionalContentGroup> groups)
        {
            var array = new PdfArray(document);
            foreach (var group in groups)
                array.Elements.Add(group.GetDictionary(document).Reference);
            return array;
        }
    }
}
