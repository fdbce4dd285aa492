/*
 * WPF user control code-behind; construction only loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace CLICK.Desktop.Views;

public partial class StockMovementView : UserControl
{
    public StockMovementView()
    {
        InitializeComponent();
    }
}
