/*
 * Code-behind for a WPF user control; construction only loads the XAML layout.
 */
using System.Windows.Controls;

namespace CLICK.Desktop.Views;

public partial class RoleEditorView : UserControl
{
    public RoleEditorView()
    {
        InitializeComponent();
    }
}
