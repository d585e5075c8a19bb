/*
 * Ties a group of options to one enum value: an option reads as checked when the bound value
 * equals its parameter, and checking it writes that parameter back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PridaLor.DeltaPDF.GUI.Utils
{
    // EnumMatchToBooleanConverter.cs
    public class EnumMatchToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
        {
            // A null bound value throws here instead of returning false.
            return value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
        {
            // Unchecking an option writes nothing back, so only the option being checked sets the
            // value.
            if (((bool)value) == false)
            {
                return Binding.DoNothing;
            }
            return parameter;
        }
    }    
}
