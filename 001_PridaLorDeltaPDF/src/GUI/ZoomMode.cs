namespace PridaLor.DeltaPDF.GUI
{
    /// <summary>
    /// Unlike MouseHandlingMode there is no None entry, so Pan is the zero default.
    /// </summary>
    public enum ZoomMode
    {
        Pan,
        Zoom,
        Draw,
        Erase,
        Text,
        Shift,
    }
}
