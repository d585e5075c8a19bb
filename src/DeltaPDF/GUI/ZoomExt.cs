/*
 * Converters that derive line widths from a zoom factor by dividing a base width of 2 by the zoom,
 * with a lower bound of 0.25, so lines get thinner in layout units as zoom grows. ZoomStroke
 * returns that width as a double. ZoomThickness builds a four-sided Thickness where each side is
 * either that width or a fixed number taken from the converter parameter.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PridaLor.DeltaPDF.GUI
{
    public class ZoomStroke : BaseMarkupExtension<ZoomStroke>, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double zoomFactor = System.Convert.ToDouble(value);
            // For example, zoom 4 gives 0.5, while zoom 10 would give 0.2 and is raised to the
            // 0.25 floor.
            return Math.Max(0.25, 2.0 / zoomFactor);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class ZoomThickness : BaseMarkupExtension<ZoomThickness>, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Without a parameter, all four sides use the zoom-derived width.
            string strThickness = "$/$/$/$";
            if ((parameter != null) && (parameter != DependencyProperty.UnsetValue)) { strThickness = System.Convert.ToString(parameter); }

            double zoomFactor = System.Convert.ToDouble(value);
            double defaultThickness = Math.Max(0.25, 2.0 / zoomFactor);

            // The parameter lists left/top/right/bottom separated by slashes, with $ meaning the
            // zoomed width. At least four parts are needed and extra parts are ignored; for
            // example, "0/$/0/$" at zoom 2 gives Thickness(0,1,0,1).
            string[] strThicknesses = strThickness.Split('/');

            // Fixed sides are parsed by System.Convert with the current thread culture, not the
            // culture argument.
            double thicknessLeft = strThicknesses[0] == "$" ? defaultThickness : System.Convert.ToDouble(strThicknesses[0]);
            double thicknessTop = strThicknesses[1] == "$" ? defaultThickness : System.Convert.ToDouble(strThicknesses[1]);
            double thicknessRight = strThicknesses[2] == "$" ? defaultThickness : System.Convert.ToDouble(strThicknesses[2]);
            double thicknessBottom = strThicknesses[3] == "$" ? defaultThickness : System.Convert.ToDouble(strThicknesses[3]);

            return new Thickness(thicknessLeft, thicknessTop, thicknessRight, thicknessBottom);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
