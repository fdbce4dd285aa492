/*
 * Drives a two-step first-run wizard. Step 1 collects shop details, and Next checks only that a
 * shop name is given before moving to step 2. FinishAsync validates the owner account, saves the
 * shop settings, creates the owner and logs them in, then shows the shell. Step is the only state
 * that switches between the two screens, and Back returns to step 1 without clearing anything
 * typed.
 */
using System.Windows;
using CLICK.Application;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CLICK.Desktop.ViewModels;

public sealed partial class SetupViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly AuthService _auth;
    private readonly SettingsService _settings;

    [ObservableProperty] private int _step = 1;

    // Étape 1 : le commerce.
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _phone = "";
    /// <summary>
    /// Default ticket width in millimetres, copied to TicketWidthMm on finish.
    /// </summary>
    [ObservableProperty] private int _ticketWidth = 80;

    // Étape 2 : le compte propriétaire.
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _confirm = "";
    [ObservableProperty] private string? _error;

    public SetupViewModel(MainViewModel main, AuthService auth, SettingsService settings)
    {
        _main = main;
        _auth = auth;
        _settings = settings;
    }

    [RelayCommand]
    private void Next()
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(ShopName)) { Error = "Indiquez le nom du commerce."; return; }
        Step = 2;
    }

    [RelayCommand]
    private void Back()
    {
        Error = null;
        Step = 1;
    }

    [RelayCommand]
    private Task FinishAsync() => RunAsync(async () =>
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(Username)) { Error = "Choisissez un nom d'utilisateur."; return; }
        // The match is checked before the length, so mismatched passwords report the mismatch even
        // when both are too short.
        if (Password != Confirm) { Error = "Les mots de passe ne correspondent pas."; return; }
        if (Password.Length < 6) { Error = "Le mot de passe du propriétaire doit contenir au moins 6 caractères."; return; }

        // Enregistre les réglages du commerce.
        var shop = await _settings.GetAsync();
        shop.ShopName = ShopName.Trim();
        // Blank or whitespace-only optional fields are stored as null rather than as empty text.
        shop.Address = string.IsNullOrWhiteSpace(Address) ? null : Address.Trim();
        shop.Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim();
        shop.TicketWidthMm = TicketWidth;
        // Settings are saved before the account is created, so an error thrown by CreateOwnerAsync
        // leaves the shop settings already stored.
        await _settings.SaveInternalAsync(shop);

        // Crée le compte propriétaire puis connecte l'utilisateur dessus.
        await _auth.CreateOwnerAsync(Username, DisplayName, Password);
        await _auth.LoginAsync(Username, Password);

        Toasts.Success("Bienvenue dans CLICK !");
        await _main.ShowShellAsync();
    });
}
