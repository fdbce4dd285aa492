/*
 * Backs the login screen: LoadAsync fills ShopName from the stored settings, and the login command
 * passes the typed credentials to the auth service. A business error is shown in Error; on success
 * the main view model is asked to show the shell. The password field is emptied after every
 * attempt, whether it fails with a business error or succeeds.
 */
using System.Windows;
using CLICK.Application;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CLICK.Desktop.ViewModels;

/// <summary>Écran de connexion.</summary>
public sealed partial class LoginViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly AuthService _auth;
    private readonly SettingsService _settings;
    private readonly LicenseService _license;

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string _shopName = "";

    public LoginViewModel(MainViewModel main, AuthService auth, SettingsService settings, LicenseService license)
    {
        _main = main;
        _auth = auth;
        _settings = settings;
        _license = license;
    }

    /// <summary>Libellé affiché sur le bouton de licence quand elle est active.</summary>
    public string LicenseText
    {
        get
        {
            // Only a license whose IsValid is true supplies data, so a missing or invalid license
            // leaves the plain label.
            var data = _license.Current is { IsValid: true } c ? c.Data : null;
            return data is null ? "Licence" : $"Licence active · {data.ShopName} · {data.ExpiryLabel}";
        }
    }

    public async Task LoadAsync()
    {
        var settings = await _settings.GetAsync();
        ShopName = settings.ShopName;
    }

    [RelayCommand]
    private Task LoginAsync() => RunAsync(async () =>
    {
        // Clears the previous message so an old error does not stay on screen during a new
        // attempt.
        Error = null;
        try
        {
            await _auth.LoginAsync(Username, Password);
        }
        catch (BusinessException ex)
        {
            Error = ex.Message;
            Password = "";
            return;
        }

        Password = "";
        await _main.ShowShellAsync();
    });
}
