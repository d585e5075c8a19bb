namespace PridaLor.DeltaPDF.GUI
{
    /// <summary>
    /// None comes last, so Pan stays the zero default.
    /// </summary>
    public enum ZoomMode
    {
        Pan,
        Zoom,
        Draw,
        Erase,
        Text,
        Shift,
        None,
    }
}
