// Stand-in for the HandyControl WPF control library: a TextBox showing InfoElement.Title as its label.
using System.Windows;

namespace HandyControl.Controls;

public class TextBox : System.Windows.Controls.TextBox
{
    static TextBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(typeof(TextBox)));
    }
}
