/*
 * Code-behind for a WPF control whose constructor just loads its markup.
 */
using System.Windows.Controls;

namespace CLICK.Desktop.Views;

public partial class PurchaseEditorView : UserControl
{
    public PurchaseEditorView()
    {
        InitializeComponent();
    }
}
