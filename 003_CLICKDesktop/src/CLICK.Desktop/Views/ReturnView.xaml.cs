/*
 * WPF control code-behind whose constructor just builds the layout from markup.
 */
using System.Windows.Controls;

namespace CLICK.Desktop.Views;

public partial class ReturnView : UserControl
{
    public ReturnView()
    {
        InitializeComponent();
    }
}
