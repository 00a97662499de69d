/*
 * Maps a tag-edit configuration to Visible unless its number is 0, 2, 3 or 4, so "1" or "5" shows.
 * Other values, including null, collapse the element, and converting back throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DicomEditor.Models.Data;

namespace DicomEditor.Views.Converters;

[ValueConversion(typeof(string), typeof(Visibility))]
public class EditConfigToVisibilityHiddenConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value switch
        {
            EditTagConfigJson config => config.ConfigNo is not ("0" or "2" or "3" or "4") ? Visibility.Visible : Visibility.Collapsed,
            _ => Visibility.Collapsed
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
