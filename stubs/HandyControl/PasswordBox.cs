// Stand-in for the HandyControl WPF control library: a password field with a title and an eye button.
using System.Windows;
using System.Windows.Controls.Primitives;

namespace HandyControl.Controls;

public class PasswordBox : System.Windows.Controls.Control
{
    public static readonly DependencyProperty ShowEyeButtonProperty = DependencyProperty.Register(
        nameof(ShowEyeButton), typeof(bool), typeof(PasswordBox), new FrameworkPropertyMetadata(false));

    private System.Windows.Controls.PasswordBox? _box;
    private System.Windows.Controls.TextBox? _text;
    private ToggleButton? _eye;
    private string _password = "";

    static PasswordBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(typeof(PasswordBox)));
    }

    public bool ShowEyeButton
    {
        get => (bool)GetValue(ShowEyeButtonProperty);
        set => SetValue(ShowEyeButtonProperty, value);
    }

    /// <summary>
    /// Password is a plain property in this stub, so a binding cannot reach it, while
    /// HandyControl's PasswordBox also offers a bindable UnsafePassword when IsSafeEnabled is
    /// false.
    /// </summary>
    public string Password
    {
        get => _password;
        set
        {
            _password = value ?? "";
            if (_box != null && _box.Password != _password) _box.Password = _password;
            if (_text != null && _text.Text != _password) _text.Text = _password;
        }
    }

    public override void OnApplyTemplate()
    {
        if (_box != null) _box.PasswordChanged -= OnBoxChanged;
        if (_text != null) _text.TextChanged -= OnTextChanged;
        if (_eye != null)
        {
            _eye.Checked -= OnEyeChanged;
            _eye.Unchecked -= OnEyeChanged;
        }

        base.OnApplyTemplate();
        _box = GetTemplateChild("PART_PasswordBox") as System.Windows.Controls.PasswordBox;
        _text = GetTemplateChild("PART_TextBox") as System.Windows.Controls.TextBox;
        _eye = GetTemplateChild("PART_Eye") as ToggleButton;
        Password = _password;

        if (_box != null) _box.PasswordChanged += OnBoxChanged;
        if (_text != null) _text.TextChanged += OnTextChanged;
        if (_eye != null)
        {
            _eye.Checked += OnEyeChanged;
            _eye.Unchecked += OnEyeChanged;
        }
        OnEyeChanged(this, new RoutedEventArgs());
    }

    private void OnBoxChanged(object sender, RoutedEventArgs e) => Password = _box!.Password;

    private void OnTextChanged(object sender, RoutedEventArgs e) => Password = _text!.Text;

    private void OnEyeChanged(object sender, RoutedEventArgs e)
    {
        var shown = _eye?.IsChecked == true;
        if (_text != null) _text.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        if (_box != null) _box.Visibility = shown ? Visibility.Collapsed : Visibility.Visible;
    }
}
