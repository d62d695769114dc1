// Stand-in for the HandyControl WPF control library: message boxes backed by System.Windows.MessageBox.
using System.Windows;

namespace HandyControl.Controls;

public static class MessageBox
{
    public static MessageBoxResult Show(string messageBoxText) => Run(() => System.Windows.MessageBox.Show(messageBoxText));

    /// <summary>An OK/Cancel question.</summary>
    public static MessageBoxResult Ask(string messageBoxText, string caption = "") => Run(() =>
        System.Windows.MessageBox.Show(messageBoxText, caption, MessageBoxButton.OKCancel, MessageBoxImage.Question));

    // Boxes are shown on the UI thread; callers on worker threads wait for the answer.
    private static MessageBoxResult Run(Func<MessageBoxResult> show)
    {
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher == null || dispatcher.CheckAccess() ? show() : dispatcher.Invoke(show);
    }
}
