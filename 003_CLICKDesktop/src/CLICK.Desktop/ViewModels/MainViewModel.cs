namespace CLICK.Desktop.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Domain;
using CLICK.Licensing;

/// <summary>
/// Top-level view-model hosting the screen currently shown (activation, setup, login, main shell) and
/// the toast host. Start-up order: license check, then owner setup, then login.
/// </summary>
public sealed partial class MainViewModel : ViewModelBase
{
    private readonly IServiceProvider services;
    private readonly LicenseService license;
    private readonly AuthService auth;

    public MainViewModel(IServiceProvider services, LicenseService license, AuthService auth)
    {
        this.services = services;
        this.license = license;
        this.auth = auth;
    }

    [ObservableProperty]
    private object? _screen;

    /// <summary>Hosted by MainWindow to show toast notifications app-wide.</summary>
    public Toasts ToastHost => Toasts;

    /// <summary>Validates the license first; if invalid, shows the activation screen.</summary>
    public async Task StartAsync()
    {
        var check = await license.CheckAsync();
        if (!check.IsValid)
        {
            // The activation screen gets this instance so it can resume start-up with
            // AfterLicenseAsync once a license is imported. Returning here keeps setup and login
            // unreachable while the license is invalid.
            Screen = new ActivationViewModel(this, license, check);
            return;
        }
        await AfterLicenseAsync();
    }

    /// <summary>Routes to the owner setup (first run) or the login screen.</summary>
    public async Task AfterLicenseAsync()
    {
        // No owner account means first run, so owner setup is shown instead of the login screen.
        if (!await auth.HasOwnerAsync())
            Screen = services.GetRequiredService<SetupViewModel>();
        else
            await ShowLoginScreenAsync();
    }

    private async Task ShowLoginScreenAsync()
    {
        var login = services.GetRequiredService<LoginViewModel>();
        // The login screen is loaded before it is assigned, so the view never shows it
        // half-populated.
        await login.LoadAsync();
        Screen = login;
    }

    /// <summary>Shows the main shell (after a successful sign in) and loads its first page.</summary>
    public async Task ShowShellAsync()
    {
        var shell = services.GetRequiredService<ShellViewModel>();
        // The shell is shown before InitializeAsync, so it is on screen while its menu, alerts and
        // home page load.
        Screen = shell;
        await shell.InitializeAsync();
    }

    /// <summary>Log out: held-bill handling, end session, back to the login screen.</summary>
    public async Task LogoutAsync()
    {
        // The held bill is handled before the session ends, while the current user is still signed
        // in.
        await services.GetRequiredService<PosViewModel>().HoldForExitAsync();
        auth.Logout();
        await ShowLoginScreenAsync();
    }
}

/// <summary>Shown when the installation is not licensed: displays the code PC and imports a .clicklic file.</summary>
public sealed partial class ActivationViewModel : ViewModelBase
{
    private readonly MainViewModel main;
    private readonly LicenseService license;

    public ActivationViewModel(MainViewModel main, LicenseService license, LicenseCheck check)
    {
        this.main = main;
        this.license = license;
        StatusMessage = check.Message;
        LicensedTo = check.Data is { } d ? $"{d.ShopName} — expirée le {d.ExpiryDate:dd/MM/yyyy}" : null;
    }

    public string MachineCode => license.MachineCode;
    public string StatusMessage { get; }
    public string? LicensedTo { get; }

    [RelayCommand]
    private void CopyCode()
    {
        System.Windows.Clipboard.SetText(MachineCode);
        Toasts.Success("Code PC copié.");
    }

    [RelayCommand]
    private Task ImportAsync() => RunAsync(async () =>
    {
        var path = Dialogs.OpenFile("Licence CLICK (*.clicklic)|*.clicklic", "Importer le fichier de licence");
        // A cancelled file dialog leaves the activation screen as it is.
        if (path == null) return;
        var check = await license.ImportAsync(path);
        // An invalid import is raised with the check's message. This keeps the success toast and
        // AfterLicenseAsync for a valid license, whose Data is assumed non-null.
        if (!check.IsValid) throw new CLICK.Domain.BusinessException(check.Message);
        Toasts.Success($"Licence activée pour {check.Data!.ShopName}.");
        await main.AfterLicenseAsync();
    });
}
