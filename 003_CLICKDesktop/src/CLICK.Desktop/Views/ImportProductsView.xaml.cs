/*
 * WPF user control code-behind whose constructor just builds the XAML-defined layout.
 */
using System.Windows.Controls;

namespace CLICK.Desktop.Views;

public partial class ImportProductsView : UserControl
{
    public ImportProductsView()
    {
        InitializeComponent();
    }
}
