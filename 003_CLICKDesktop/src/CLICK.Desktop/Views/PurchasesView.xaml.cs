/*
 * WPF user control code-behind; construction only builds the XAML-defined element tree.
 */
using System.Windows.Controls;

namespace CLICK.Desktop.Views;

public partial class PurchasesView : UserControl
{
    public PurchasesView()
    {
        InitializeComponent();
    }
}
