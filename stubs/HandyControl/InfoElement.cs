// Stand-in for the HandyControl WPF control library: the field title shown beside or above inputs.
using System.Windows;
using HandyControl.Data;

namespace HandyControl.Controls;

public static class InfoElement
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.RegisterAttached(
        "Title", typeof(string), typeof(InfoElement), new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty TitlePlacementProperty = DependencyProperty.RegisterAttached(
        "TitlePlacement", typeof(TitlePlacementType), typeof(InfoElement),
        new FrameworkPropertyMetadata(TitlePlacementType.Top));

    public static readonly DependencyProperty TitleWidthProperty = DependencyProperty.RegisterAttached(
        "TitleWidth", typeof(GridLength), typeof(InfoElement), new FrameworkPropertyMetadata(GridLength.Auto));

    public static string? GetTitle(DependencyObject element) => (string?)element.GetValue(TitleProperty);

    public static void SetTitle(DependencyObject element, string? value) => element.SetValue(TitleProperty, value);

    public static TitlePlacementType GetTitlePlacement(DependencyObject element) =>
        (TitlePlacementType)element.GetValue(TitlePlacementProperty);

    public static void SetTitlePlacement(DependencyObject element, TitlePlacementType value) =>
        element.SetValue(TitlePlacementProperty, value);

    public static GridLength GetTitleWidth(DependencyObject element) => (GridLength)element.GetValue(TitleWidthProperty);

    public static void SetTitleWidth(DependencyObject element, GridLength value) =>
        element.SetValue(TitleWidthProperty, value);
}
