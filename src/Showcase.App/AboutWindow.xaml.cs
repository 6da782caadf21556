using System.Windows;

namespace Showcase.App;

/// <summary>The program's name and version (F1).</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + typeof(AboutWindow).Assembly.GetName().Version?.ToString(3);
    }
}
