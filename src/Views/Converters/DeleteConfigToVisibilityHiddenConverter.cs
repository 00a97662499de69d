/*
 * Maps a tag-edit configuration to Visible unless ConfigUtil reports its number as a default one.
 * Any other value, including null, collapses the element, and converting back throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DicomEditor.Models.Data;
using DicomEditor.Utility;

namespace DicomEditor.Views.Converters;

[ValueConversion(typeof(string), typeof(Visibility))]
public class DeleteConfigToVisibilityHiddenConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value switch
        {
            EditTagConfigJson config => !ConfigUtil.IsDefaultConfig(config.ConfigNo) ? Visibility.Visible : Visibility.Collapsed,
            _ => Visibility.Collapsed
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
