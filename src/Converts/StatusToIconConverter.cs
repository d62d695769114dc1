/*
 * Maps an upload status enum value to an icon resource found by key in the application's
 * resources, and can be created inline in XAML as a markup extension. Input checks match the brush
 * converter: null, blank or non-enum input returns null. TryFindResource returns null instead of
 * throwing when a key is absent, so a missing icon shows nothing rather than raising an error.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;

namespace Evmevik.Application.UploadBadgeOffline.Converts;

public class StatusToIconConverter : MarkupExtension, IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var vString = value?.ToString();
        if (string.IsNullOrWhiteSpace(vString))
        {
            return null;
        }

        if (value is not StatusValueEnum vEnum)
        {
            return null;
        }

        switch (vEnum)
        {
            case StatusValueEnum.Completed:
                // The lookup goes through App.Current on every conversion, so the keyed resources
                // must be loaded before these bindings evaluate.
                return App.Current.TryFindResource("CheckCircleOutline");
            case StatusValueEnum.Uploading:
                return App.Current.TryFindResource("UploadingIcon");
            case StatusValueEnum.Wait:
                return App.Current.TryFindResource("PlayCircleOutline");
            case StatusValueEnum.Pause:
                return App.Current.TryFindResource("PauseCircleOutline");
            case StatusValueEnum.Fail:
                return App.Current.TryFindResource("WarnIcon");
            case StatusValueEnum.Stop:
                return App.Current.TryFindResource("StopCircleOutline");
            case StatusValueEnum.Ignore:
                return App.Current.TryFindResource("BlockIcon");
        }

        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only one-way bindings work; a two-way binding would reach this exception on write-back.
        throw new NotSupportedException();
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return new StatusToIconConverter();
    }
}
