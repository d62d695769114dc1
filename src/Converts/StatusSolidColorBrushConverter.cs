/*
 * Maps an upload status enum value to a fixed WPF brush for bindings, and can also be created
 * inline in XAML as a markup extension. Null, blank or non-enum input returns null, as does any
 * status without a case; ConvertBack is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;

namespace Evmevik.Application.UploadBadgeOffline.Converts;

public class StatusSolidColorBrushConverter : MarkupExtension, IValueConverter
{
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return new StatusSolidColorBrushConverter();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var vString = value?.ToString();
        if (string.IsNullOrWhiteSpace(vString))
        {
            return null;
        }

        // Only a boxed StatusValueEnum passes; a string holding an enum name clears the blank
        // check above but still returns null here.
        if (value is not StatusValueEnum vEnum)
        {
            return null;
        }

        switch (vEnum)
        {
            case StatusValueEnum.Completed:
                return Brushes.LimeGreen;
            // Uploading and Pause share LightSeaGreen, and Fail and Ignore share Red, so colour
            // alone cannot tell those pairs apart.
            case StatusValueEnum.Uploading:
                return Brushes.LightSeaGreen;
            case StatusValueEnum.Wait:
                return Brushes.Black;
            case StatusValueEnum.Pause:
                return Brushes.LightSeaGreen;
            case StatusValueEnum.Fail:
                return Brushes.Red;
            case StatusValueEnum.Stop:
                return Brushes.MediumVioletRed;
            case StatusValueEnum.Ignore:
                return Brushes.Red;
        }

        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
