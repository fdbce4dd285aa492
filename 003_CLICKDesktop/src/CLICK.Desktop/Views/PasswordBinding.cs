using System.Windows;
using System.Windows.Controls;

namespace CLICK.Desktop.Views;

/// <summary>Lie le mot de passe d'un PasswordBox à une propriété du view-model (PasswordBox.Password ne se lie pas).</summary>
public static class PasswordBinding
{
    // Valeur initiale distincte de toute valeur liée ("" ou null) : la première liaison branche toujours l'écoute de la saisie.
    private static readonly string Unset = new('\0', 1);

    public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached(
        "Password", typeof(string), typeof(PasswordBinding),
        new FrameworkPropertyMetadata(Unset, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

    public static string GetPassword(DependencyObject d) => (string)d.GetValue(PasswordProperty);
    public static void SetPassword(DependencyObject d, string value) => d.SetValue(PasswordProperty, value);

    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box) return;
        box.PasswordChanged -= Changed;
        if (box.Password != (string?)e.NewValue) box.Password = (string?)e.NewValue ?? "";
        box.PasswordChanged += Changed;
    }

    private static void Changed(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        SetPassword(box, box.Password);
    }
}
