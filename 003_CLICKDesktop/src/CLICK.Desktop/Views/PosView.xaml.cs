using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CLICK.Desktop.ViewModels;

namespace CLICK.Desktop.Views;

public partial class PosView : UserControl
{
    public PosView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // réabonné après un Unloaded qui garde le même view-model
            if (Vm is { } vm) { vm.FocusScanRequested -= FocusScan; vm.FocusScanRequested += FocusScan; }
            FocusScan();
        };

        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is PosViewModel oldVm) oldVm.FocusScanRequested -= FocusScan;
            if (e.NewValue is PosViewModel newVm) newVm.FocusScanRequested += FocusScan;
        };
        Unloaded += (_, _) =>
        {
            // Detached here so a view-model that outlives the view stops calling FocusScan on it;
            // Loaded reattaches it.
            if (DataContext is PosViewModel currentVm) currentVm.FocusScanRequested -= FocusScan;
        };

        ScanBox.PreviewKeyDown += ScanBox_PreviewKeyDown;
        // Deferred at Input priority so the element that just took focus is known before deciding
        // whether to take it back.
        ScanBox.LostKeyboardFocus += (_, _) =>
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (ShouldReclaimFocus()) FocusScan();
            });
        PreviewTextInput += RedirectTyping;
        PreviewKeyDown += Shortcuts;
    }

    private PosViewModel? Vm => DataContext as PosViewModel;

    private void ScanBox_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Tab && e.Key != Key.Enter) return;
        // Read before Clear, which empties the box.
        var text = ScanBox.Text;
        ScanBox.Clear();              // wedge went via the textbox → never flows into shortcuts
        e.Handled = true;
        if (text.Trim().Length == 0)
        {
            // Only Ctrl+Enter on an empty box checks out; a plain Enter or Tab there is still
            // swallowed and does nothing.
            if (Vm?.CheckoutCommand.CanExecute(null) == true && e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
                Vm.CheckoutCommand.Execute(null);
            return;
        }
        _ = Vm?.ScanAsync(text);
    }

    private void Shortcuts(object? sender, KeyEventArgs e)
    {
        if (Vm is not { } vm) return;
        var searching = Keyboard.FocusedElement == SearchBox;
        switch (e.Key)
        {
            // When checkout cannot run, F12 stays unhandled and goes on routing.
            case Key.F12 when vm.CheckoutCommand.CanExecute(null):
                vm.CheckoutCommand.Execute(null); e.Handled = true; break;
            case Key.F8:
                vm.HoldCommand.Execute(null); e.Handled = true; break;
            case Key.F9:
                vm.ShowHeldCommand.Execute(null); e.Handled = true; break;
            case Key.Escape when searching:
                vm.SearchText = ""; FocusScan(); e.Handled = true; break;
            case Key.Delete when !searching && vm.SelectedLine is { } line:
                vm.RemoveCommand.Execute(line); e.Handled = true; break;
            case Key.Add when !searching && vm.SelectedLine is { } line:
                vm.IncreaseCommand.Execute(line); e.Handled = true; break;
            case Key.Subtract when !searching && vm.SelectedLine is { } line:
                vm.DecreaseCommand.Execute(line); e.Handled = true; break;
        }
    }

    /// <summary>A typing printable char that isn't inside a real edit box is the wedge or a
    /// stray key: redirect it into the scan box so scanning works from anywhere on screen.</summary>
    private void RedirectTyping(object? sender, TextCompositionEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox or PasswordBox) return;
        ScanBox.Focus();
        ScanBox.AppendText(e.Text);
        // Keeps the caret at the end so later wedge characters append in order.
        ScanBox.CaretIndex = ScanBox.Text.Length;
        e.Handled = true;
    }

    /// <summary>True once focus has genuinely fallen outside the cashier's working typing area —
    /// after a dialog closes, the window reactivates, or focus lands on a non-edit control. Never
    /// while an editable field is focused, so focus-follows-mouse and clicks elsewhere never
    /// yank the user out of a real text box.</summary>
    private bool ShouldReclaimFocus()
    {
        if (!IsVisible) return false;
        var window = Window.GetWindow(this);
        if (window is null || !window.IsActive) return false;
        var focused = Keyboard.FocusedElement as DependencyObject;
        if (focused is TextBox or PasswordBox or ComboBox or ComboBoxItem) return false;
        // Elements built from a ComboBox template, such as its inner toggle, are left focused too.
        return focused is not FrameworkElement fe || fe.TemplatedParent is not ComboBox;
    }

    private void FocusScan()
    {
        // Before load there is no box to focus; Loaded calls this again.
        if (!IsLoaded) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            ScanBox.Focus();
            Keyboard.Focus(ScanBox);
        });
    }
}
