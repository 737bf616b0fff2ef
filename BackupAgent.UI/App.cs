using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BackupAgent.UI;

/// <summary>
/// Starts the management window. There is no XAML, so the resources the window looks up by key
/// (text brushes and the navigation button styles) are made here, and the window flows right to
/// left for its Persian text.
/// </summary>
public sealed class App : Application
{
    public App()
    {
        Resources["TextPrimary"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A"));
        Resources["TextSecondary"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
        Resources["SectionNavButton"] = NavButtonStyle(15, new Thickness(8, 4, 8, 4));
        Resources["PageNavButton"] = NavButtonStyle(13, new Thickness(4, 4, 0, 4));
    }

    [STAThread]
    public static void Main()
    {
        var app = new App();
        app.Run(new MainWindow { FlowDirection = FlowDirection.RightToLeft });
    }

    /// <summary>The radio buttons look like toggle buttons, so the checked page stays pressed.</summary>
    private Style NavButtonStyle(double fontSize, Thickness margin) =>
        new(typeof(RadioButton), (Style)FindResource(typeof(ToggleButton)))
        {
            Setters =
            {
                new Setter(Control.FontSizeProperty, fontSize),
                new Setter(FrameworkElement.MarginProperty, margin),
                new Setter(Control.PaddingProperty, new Thickness(12, 6, 12, 6))
            }
        };
}
