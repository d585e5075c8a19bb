namespace PridaLor.DeltaPDF.GUI
{
    /// <summary>
    /// Conversions between ARGB integers, GDI+ colours and WPF colours.
    /// </summary>
    public static class ColorExtensions
    {
        public static System.Windows.Media.Color FromArgb(this int argb)
        {
            return System.Drawing.Color.FromArgb(argb).FromColor();
        }

        public static int ToArgb(this System.Windows.Media.Color color)
        {
            return color.FromColor().ToArgb();
        }

        public static System.Windows.Media.Color FromColor(this System.Drawing.Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static System.Drawing.Color FromColor(this System.Windows.Media.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
