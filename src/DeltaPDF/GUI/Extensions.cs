/*
 * Supplies WPF value converters that XAML can use directly as markup extensions, so a binding can
 * name the converter without declaring a resource. BaseMarkupExtension hands back one shared
 * converter instance per converter type, created the first time XAML asks for it. BoolToVis and
 * BoolToNotVis turn bools, integers or object presence into a Visibility, for single bindings and
 * for multi-bindings. In both, any non-null converter parameter makes the hidden state Hidden
 * instead of Collapsed.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;
using System.Globalization;
using System.Windows;

namespace PridaLor.DeltaPDF.GUI
{
    public class BaseMarkupExtension<T> : MarkupExtension where T : new()
    {
        /// <summary>
        /// Static fields are separate for each closed generic type, so every converter type gets
        /// its own cached instance, shared by all XAML uses.
        /// </summary>
        private static T _converter = default(T);

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The instance is created on the first request and the same object is returned
            // afterwards, so a converter must hold no per-binding state.
            if (_converter == null) { _converter = new T(); }
            return _converter;
        }
    }

    public class BoolToVis : BaseMarkupExtension<BoolToVis>, IValueConverter, IMultiValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only whether a parameter is given matters, not its value; for example,
            // ConverterParameter=x hides the element but keeps its layout space.
            Visibility visibility = parameter == null ? Visibility.Collapsed : Visibility.Hidden;
            if (value is bool)
            {
                if ((bool)value) { visibility = Visibility.Visible; }
            }
            else if (value is int)
            {
                // Counts show only when positive; 0 or -3 leave the element hidden.
                if ((int)value > 0) { visibility = Visibility.Visible; }
            }
            else if (value != null)
            {
                // Any other non-null object, such as a selected item, counts as present.
                visibility = Visibility.Visible;
            }
            return visibility;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Bindings through these converters must be one-way; pushing a value back throws.
            throw new NotImplementedException();
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Starts visible, so an empty values array shows the element. Each bool is ANDed in,
            // an unset or null value forces hidden, and other types are ignored; for example, true
            // and false give hidden.
            bool visible = true;
            foreach (object value in values)
            {
                if (value is bool) { visible &= (bool)value; }
                else if (value == DependencyProperty.UnsetValue || value == null) { visible = false; }
            }
            if (parameter != null) { return visible ? Visibility.Visible : Visibility.Hidden; }
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }


    }

    public class BoolToNotVis : BaseMarkupExtension<BoolToNotVis>, IValueConverter, IMultiValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Mirrors the single-value BoolToVis: false, zero or negative integers and null show
            // the element, while any other non-null object leaves it hidden.
            Visibility visibility = parameter == null ? Visibility.Collapsed : Visibility.Hidden;
            if (value is bool)
            {
                if (!(bool)value) { visibility = Visibility.Visible; }
            }
            else if (value is int)
            {
                if ((int)value <= 0) { visibility = Visibility.Visible; }
            }
            else if (value == null)
            {
                visibility = Visibility.Visible;
            }
            return visibility;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Shows the element only when at least one bound bool is false. Unlike BoolToVis, null
            // and unset values are skipped, so an empty array or all-true inputs hide it.
            bool visible = true;
            foreach (object value in values)
            {
                if (value is bool) { visible &= (bool)value; }
            }
            if (parameter != null) { return visible ? Visibility.Hidden : Visibility.Visible; }
            return visible ? Visibility.Collapsed : Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
