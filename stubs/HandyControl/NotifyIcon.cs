// Stand-in for the HandyControl WPF control library: a tray icon (Windows Forms NotifyIcon inside).
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace HandyControl.Controls;

/// <summary>Shows a tray icon while Visibility is Visible; left click raises Click, right click opens ContextMenu.</summary>
public class NotifyIcon : FrameworkElement, IDisposable
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(NotifyIcon), new PropertyMetadata(""));

    public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
        nameof(Click), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NotifyIcon));

    private System.Windows.Forms.NotifyIcon? _icon;

    public NotifyIcon()
    {
        Width = 0;
        Height = 0;
        Dispatcher.ShutdownStarted += (_, _) => Dispose();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Dispose(); } catch { /* the process is ending anyway */ }
        };
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public event RoutedEventHandler Click
    {
        add => AddHandler(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    public void Dispose()
    {
        if (_icon == null) return;
        _icon.Visible = false;
        _icon.Dispose();
        _icon = null;
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        UpdateIcon();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (IsInitialized && (e.Property == TextProperty || e.Property == VisibilityProperty)) UpdateIcon();
    }

    private void UpdateIcon()
    {
        if (Visibility != Visibility.Visible)
        {
            if (_icon != null) _icon.Visible = false;
            return;
        }

        if (_icon == null)
        {
            // The tray always shows the generic system application icon here, whatever the window
            // or app uses, while HandyControl's NotifyIcon takes its image from its Icon property.
            _icon = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application };
            _icon.MouseClick += OnMouseClick;
        }

        // The tray tip holds at most 127 characters.
        var text = Text ?? "";
        _icon.Text = text.Length > 127 ? text[..127] : text;
        _icon.Visible = true;
    }

    private void OnMouseClick(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (e.Button == System.Windows.Forms.MouseButtons.Left)
        {
            RaiseEvent(new RoutedEventArgs(ClickEvent, this));
        }
        else if (e.Button == System.Windows.Forms.MouseButtons.Right && ContextMenu is { } menu)
        {
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
            // Bring the menu's window to the front so that a click elsewhere closes it.
            if (PresentationSource.FromVisual(menu) is HwndSource source) SetForegroundWindow(source.Handle);
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
