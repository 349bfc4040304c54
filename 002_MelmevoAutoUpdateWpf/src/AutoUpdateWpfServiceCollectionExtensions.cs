/*
 * Registers the updater's view model and dialog service with the host container. When a WPF
 * application with a dispatcher already exists, it also merges the package's default brush
 * dictionary into that application's resources, once per process. Registration uses TryAdd, so a
 * service type the host already registered keeps the host's implementation, and repeated calls add
 * nothing. Theme merging always runs on the UI thread and is guarded by a static flag that is
 * checked both before and inside a lock.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Melmevo.AutoUpdate.Wpf;

/// <summary>
/// <see cref="IServiceCollection"/> extensions that wire up the WPF updater UI.
/// </summary>
public static class AutoUpdateWpfServiceCollectionExtensions
{
    /// <summary>
    /// Shared by every call; once true, later registrations skip the theme work entirely.
    /// </summary>
    private static bool _defaultsMerged;
    public static IServiceCollection AddMelmevoAutoUpdateWpf(
        this IServiceCollection services)
    {
        if (services == null)
        {
            throw new ArgumentNullException(nameof(services));
        }

        // ViewModel is per-dialog (created per check) so it's transient.
        // The dialog service is stateless so it can be a singleton.
        services.TryAddTransient<UpdaterViewModel>();
        services.TryAddSingleton<IUpdateDialogService, UpdateDialogService>();

        EnsureDefaultThemeMerged();

        return services;
    }

    private static readonly object DefaultsLock = new();

    /// <summary>
    /// Ensures the built-in <c>DefaultBrushes.xaml</c> theme is applied
    /// exactly once at the application level. Safe to call from
    /// <see cref="AddMelmevoAutoUpdateWpf"/> multiple times.
    ///
    /// If <see cref="Application.Current"/> is still null at the time of
    /// registration (typical when services are built before the WPF app
    /// starts pumping), this is a no-op.
    /// </summary>
    private static void EnsureDefaultThemeMerged()
    {
        // Fast path without taking the lock; the flag is re-checked inside it.
        if (_defaultsMerged)
        {
            return;
        }

        var app = Application.Current;
        var dispatcher = app?.Dispatcher;
        // With no application yet the flag stays false, so a later call after startup can still
        // merge the theme.
        if (dispatcher == null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            // Synchronously re-enters this method on the UI thread, where CheckAccess passes and
            // the merge proceeds.
            dispatcher.Invoke(EnsureDefaultThemeMerged);
            return;
        }

        lock (DefaultsLock)
        {
            // Second check: two callers can both pass the first one before either sets the flag.
            if (_defaultsMerged)
            {
                return;
            }

            var dict = new ResourceDictionary
            {
                Source = new Uri(
                    "pack://application:,,,/Melmevo.AutoUpdate.Wpf;component/Themes/DefaultBrushes.xaml",
                    UriKind.Absolute),
            };

            // Index 0 gives these defaults the lowest precedence among merged dictionaries, so
            // same-key brushes the application adds later override them.
            app!.Resources.MergedDictionaries.Insert(0, dict);
            _defaultsMerged = true;
        }
    }
}
