/*
 * WPF control code-behind that pre-checks the radio button matching the view model's selected
 * payment method.
 */
using System.Windows;
using System.Windows.Controls;
using CLICK.Desktop.ViewModels;

namespace CLICK.Desktop.Views;

public partial class PaymentView : UserControl
{
    public PaymentView()
    {
        InitializeComponent();
    }

    private void MethodLoaded(object sender, RoutedEventArgs e)
    {
        // Buttons whose item differs, or that load before a PaymentViewModel is set, stay
        // unchanged.
        if (sender is RadioButton { DataContext: var dc } rb && DataContext is PaymentViewModel vm && dc == vm.SelectedMethod)
            rb.IsChecked = true;
    }
}
