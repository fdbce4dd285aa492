/*
 * Code-behind for a WPF control whose constructor just loads its XAML.
 */
using System.Windows.Controls;

namespace CLICK.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
