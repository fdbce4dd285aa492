/*
 * Code-behind for a WPF control; construction only loads the markup-defined element tree.
 */
using System.Windows.Controls;

namespace CLICK.Desktop.Views;

public partial class PartyEditorView : UserControl
{
    public PartyEditorView()
    {
        InitializeComponent();
    }
}
