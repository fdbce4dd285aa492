/*
 * Main window code-behind; App sets its DataContext to MainViewModel.
 */
using System.Windows;

namespace CLICK.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
