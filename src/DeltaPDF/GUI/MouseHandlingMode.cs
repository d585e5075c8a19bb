/*
 * Ways the mouse can be handled; None, listed first, is the default.
 */
namespace PridaLor.DeltaPDF.GUI
{
    public enum MouseHandlingMode
    {
        None,
        Panning,
        Zooming,
        DragZooming,
        Draw,
        Erase,
        Text,
        ShiftArea,
        ShiftMove,
    }
}
