/*
 * Opens a page by view-model type in three steps. It first checks any RequiresPermission attribute
 * on the type, then resolves the instance from the container and lets an INavigable page load its
 * data with the parameter. Only after all three steps does it raise Navigated with the page. A
 * BusinessException at any step becomes an error toast and no navigation happens. Other exceptions
 * propagate to the caller.
 */
using System.Reflection;
using CLICK.Application;
using CLICK.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Desktop.Services;

/// <summary>Page qui charge ses données à l'arrivée.</summary>
public interface INavigable
{
    Task OnNavigatedToAsync(object? parameter);
}

/// <summary>Droit nécessaire pour ouvrir une page.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RequiresPermissionAttribute(Permission permission) : Attribute
{
    public Permission Permission { get; } = permission;
}

/// <summary>Ouvre les pages du menu : contrôle du droit, chargement, puis affichage.</summary>
public sealed class Navigator(IServiceProvider services, UserSession session, Toasts toasts)
{
    /// <summary>
    /// Raised only after the permission check and the data load have both succeeded.
    /// </summary>
    public event Action<object>? Navigated;

    public async Task NavigateAsync(Type viewModelType, object? parameter = null)
    {
        object page;
        try
        {
            // The check runs before the page is resolved or loaded, so if Require throws, no page
            // data is fetched.
            if (viewModelType.GetCustomAttribute<RequiresPermissionAttribute>() is { } required) session.Require(required.Permission);
            // Most pages are registered as singletons, so navigating back returns the same
            // instance with its state, and OnNavigatedToAsync runs again.
            page = services.GetRequiredService(viewModelType);
            if (page is INavigable navigable) await navigable.OnNavigatedToAsync(parameter);
        }
        catch (BusinessException ex)
        {
            toasts.Error(ex.Message);
            return;
        }
        Navigated?.Invoke(page);
    }
}
