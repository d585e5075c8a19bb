// Stand-in for O2S.Components.PDFView4NET's actions (not served): a bookmark's go-to target page.
namespace O2S.Components.PDFView4NET.Actions
{
    public abstract class PDFAction
    {
    }

    public class PDFGoToAction : PDFAction
    {
        internal PDFGoToAction(PDFPageDestination destination)
        {
            Destination = destination;
        }

        public PDFPageDestination Destination { get; }
    }

    public class PDFPageDestination
    {
        internal PDFPageDestination(PDFPage page)
        {
            Page = page;
        }

        public PDFPage Page { get; }
    }
}
