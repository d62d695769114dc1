// Stand-in for the HandyControl WPF control library: content shown in a small window over the main window.
using System.Windows;

namespace HandyControl.Controls;

public sealed class Dialog
{
    private readonly Window _window;
    private bool _closed;

    private Dialog(Window window)
    {
        _window = window;
        _window.Closed += (_, _) => _closed = true;
    }

    /// <summary>Shows <paramref name="content"/> in a modeless window owned by the main window.</summary>
    public static Dialog Show(object content, string token = "")
    {
        var window = new Window
        {
            Content = content,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Title = Application.Current?.MainWindow?.Title ?? ""
        };
        if (Application.Current?.MainWindow is { IsVisible: true } owner && !ReferenceEquals(owner, window))
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        var dialog = new Dialog(window);
        window.Show();
        return dialog;
    }

    public void Close()
    {
        if (_closed) return;
        if (_window.Dispatcher.CheckAccess()) _window.Close();
        else _window.Dispatcher.Invoke(_window.Close);
    }
}
