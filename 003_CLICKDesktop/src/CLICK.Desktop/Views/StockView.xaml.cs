/*
 * Code-behind for a WPF user control; the constructor only builds its markup.
 */
using System.Windows.Controls;

namespace CLICK.Desktop.Views;

public partial class StockView : UserControl
{
    public StockView()
    {
        InitializeComponent();
    }
}
