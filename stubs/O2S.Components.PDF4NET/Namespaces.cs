// Stand-in for O2S.Components.PDF4NET's namespaces (not served) that callers import but do not use.
namespace O2S.Components.PDF4NET.Graphics.Shadings
{
    internal static class Placeholder { }
}

namespace O2S.Components.PDF4NET.Graphics.Fonts
{
    internal static class Placeholder { }
}

namespace O2S.Components.PDF4NET.Graphics.Shapes
{
    internal static class Placeholder { }
}

namespace O2S.Components.PDF4NET.Exceptions
{
    internal static class Placeholder { }
}

namespace O2S.Components.PDF4NET.IO
{
    internal static class Placeholder { }
}

namespace O2S.Components.PDF4NET.PDFFile
{
    internal static class Placeholder { }
}
