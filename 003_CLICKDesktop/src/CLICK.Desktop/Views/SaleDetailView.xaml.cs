/*
 * WPF user control code-behind; its constructor only builds the markup-defined elements.
 */
using System.Windows.Controls;

namespace CLICK.Desktop.Views;

public partial class SaleDetailView : UserControl
{
    public SaleDetailView()
    {
        InitializeComponent();
    }
}
