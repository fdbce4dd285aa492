/*
 * Code-behind for a WPF user control; the constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace CLICK.Desktop.Views;

public partial class HeldSalesView : UserControl
{
    public HeldSalesView()
    {
        InitializeComponent();
    }
}
