// Stand-in for the HandyControl WPF control library: short non-modal notices that close by themselves.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using HandyControl.Data;

namespace HandyControl.Controls;

public static class Growl
{
    private const double NoticeWidth = 300;
    private static readonly List<(Window Window, string Token)> Open = new();

    public static void Error(string message, string token = "") =>
        Error(new GrowlInfo { Message = message, Token = token });

    public static void Error(GrowlInfo info)
    {
        info.Type = InfoType.Error;
        Show(info);
    }

    /// <summary>
    /// Here the token is only a tag kept with each notice for Clear; in HandyControl it names a
    /// panel registered to hold notices.
    /// </summary>
    private static void Show(GrowlInfo info) => OnUiThread(() => Open.Add((CreateNotice(info), info.Token ?? "")));

    /// <summary>Closes the open notices that carry <paramref name="token"/>.</summary>
    public static void Clear(string token = "") => OnUiThread(() =>
    {
        foreach (var (window, _) in Open.Where(n => n.Token == (token ?? "")).ToList()) window.Close();
    });

    private static void OnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted) return;
        if (dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    private static Window CreateNotice(GrowlInfo info)
    {
        // Notices stack down from the top right corner of the main window, or of the screen when it is hidden.
        var area = SystemParameters.WorkArea;
        if (Application.Current.MainWindow is { IsVisible: true, WindowState: WindowState.Normal } main)
        {
            area = new Rect(main.Left, main.Top + 40, main.ActualWidth, main.ActualHeight);
        }

        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Width = NoticeWidth,
            SizeToContent = SizeToContent.Height,
            Left = area.Right - NoticeWidth - 10,
            Top = area.Top + 10 + Open.Sum(n => n.Window.ActualHeight + 6),
            Content = new Border
            {
                Background = new SolidColorBrush(info.Type == InfoType.Error
                    ? Color.FromRgb(0xDB, 0x33, 0x40)
                    : Color.FromRgb(0x32, 0x6C, 0xF3)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 10, 12, 10),
                Child = new TextBlock { Text = info.Message, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap }
            }
        };

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(info.WaitTime > 0 ? info.WaitTime : 5) };
        timer.Tick += (_, _) => window.Close();
        window.MouseLeftButtonUp += (_, _) => window.Close();
        window.Closed += (_, _) =>
        {
            timer.Stop();
            Open.RemoveAll(n => ReferenceEquals(n.Window, window));
        };
        window.Show();
        timer.Start();
        return window;
    }
}
