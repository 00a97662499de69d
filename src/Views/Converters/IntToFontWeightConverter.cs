/*
 * Converts between integers and font weights on the OpenType scale, so 700 gives Bold and Bold
 * gives back 700. A non-integer value falls back to 16, and a value that is not a weight converts
 * back to 0.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DicomEditor.Views.Converters;

[ValueConversion(typeof(int), typeof(FontWeight))]
public class IntToFontWeightConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var weight = value is int val ? val : 16;
        return FontWeight.FromOpenTypeWeight(weight);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is FontWeight weight ? weight.ToOpenTypeWeight() : 0;
    }
}
