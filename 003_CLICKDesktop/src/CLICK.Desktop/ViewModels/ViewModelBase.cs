/*
 * Base for view models that looks up toast and dialog services from App.Services on each access.
 * It also holds a shared busy flag and RunAsync, which runs an action while reporting its outcome.
 */
using CLICK.Desktop.Services;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CLICK.Desktop.ViewModels;

/// <summary>
/// Base commune : accès global aux services, indicateur d'occupation et helpers d'exécution.
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
    protected static Toasts Toasts => App.Services.GetRequiredService<Toasts>();
    protected static DialogService Dialogs => App.Services.GetRequiredService<DialogService>();

    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Exécute une action ; les erreurs métier remontent en toast, les autres sont journalisées.
    /// </summary>
    protected async Task<bool> RunAsync(Func<Task> action, string? successMessage = null)
    {
        // Guards against re-entry, so while another action is running the call returns false and
        // does nothing.
        if (IsBusy) return false;
        IsBusy = true;
        try
        {
            await action();
            // The success toast appears only once the action finishes without throwing.
            if (successMessage is not null) Toasts.Success(successMessage);
            return true;
        }
        catch (BusinessException ex)
        {
            Toasts.Error(ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            // The logger is resolved only when an unexpected error has to be written.
            var log = App.Services.GetRequiredService<ILogger<ViewModelBase>>();
            log.LogError(ex, "Erreur inattendue dans {Vm}", GetType().Name);
            Dialogs.Alert("Erreur inattendue", "L'opération n'a pas pu aboutir.\n\n" + ex.Message, MessageKind.Danger);
            return false;
        }
        finally
        {
            // Runs after success and after either kind of failure, but not after the early busy
            // return, which comes before the try.
            IsBusy = false;
        }
    }
}
