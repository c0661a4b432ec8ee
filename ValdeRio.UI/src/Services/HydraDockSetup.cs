using System;
using System.Threading;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.HydraDrive.Dock;
using ValdeRio.Engine.HydraDrive.Dock.StandIn;
using ValdeRio.Engine.Models;
using ValdeRio.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ValdeRio.UI.Services;

/// <summary>
/// Wires the HydraDrive Dock into ValdeRio's dependency injection and switches it on.
/// </summary>
/// <remarks>
/// <c>VALDERIO_DOCK_CONTROLLER</c> names the controller to watch, as an http or https address.
/// 
/// When the variable is not set to such an address, the dock falls back to the one ValdeRio
/// carries itself: the USB hub a person picked under Settings, read straight from Windows.
/// It is looked for only in developer mode.
/// </remarks>
public static class HydraDockSetup
{
    /// <summary>The environment variable that points at the controller — an address.</summary>
    public const string ControllerVariable = "VALDERIO_DOCK_CONTROLLER";

    private const string ModuleName = "HydraDrive";

    /// <summary>
    /// Registers the client, the watcher, the source, and the view model, picking the
    /// source from what the environment variable holds.
    /// </summary>
    public static IServiceCollection AddHydraDock(this IServiceCollection services)
    {
        // All of these are singletons, so StartWatching starts the same watcher and source that
        // the view model reads.
        services.AddSingleton<DockTopologyClient>(_ => new DockTopologyClient());
        services.AddSingleton(provider => new DockWatcher(provider.GetRequiredService<DockTopologyClient>()));
        services.AddSingleton<LocalDockSource>(_ => new LocalDockSource());
        // The choice between watcher and USB source is made when the view model is first resolved,
        // so changing the variable later has no effect on it.
        services.AddSingleton(provider =>
            Controller() is not null
                ? new DockViewModel(provider.GetRequiredService<DockWatcher>())
                : new DockViewModel(provider.GetRequiredService<LocalDockSource>(), isPrototype: true));

        return services;
    }

    /// <summary>
    /// Switches the dock on: watching the controller when there is one, otherwise the USB
    /// hub the Settings page pointed this computer at.
    /// </summary>
    /// <remarks>
    /// Called once the services exist. The hub it falls back to is read out of the settings,
    /// which may not be there at start-up — a first run has not been saved yet — so the dock
    /// follows them afterwards and starts looking once there is a hub to look at.
    /// </remarks>
    public static void StartWatching(IServiceProvider services)
    {
        var log = services.GetRequiredService<IHydraLogger>();
        var controller = Controller();

        if (controller is not null)
        {
            // A valid controller address turns off the built-in USB dock completely.
            services.GetRequiredService<DockWatcher>().Start(controller);
            log.Info(ModuleName, $"Watching the HydraDrive Dock controller at {controller}.");
            return;
        }

        // This only logs a set but unusable value, so a wrong address is not silently ignored.
        var injected = Environment.GetEnvironmentVariable(ControllerVariable);
        if (injected is not null && !string.IsNullOrWhiteSpace(injected))
        {
            log.Info(ModuleName, $"{ControllerVariable} is \"{injected}\", which is not an http address, so the built-in dock is used.");
        }

        var dock = new BuiltInDock(services.GetRequiredService<LocalDockSource>(),
            services.GetRequiredService<IConfigService>(), log);
        // Follow runs again on every reload, so the dock starts once the first run has saved a hub
        // and stops when Settings turns it off.
        services.GetRequiredService<IEngineController>().ConfigurationReloaded += (_, _) => dock.Follow();
        dock.Follow();
    }

    private static Uri? Controller()
    {
        var raw = Environment.GetEnvironmentVariable(ControllerVariable);
        // Only absolute http or https addresses count; surrounding spaces are trimmed first.
        return raw is not null && Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var controller)
            && controller.Scheme is "http" or "https"
            ? controller
            : null;
    }

    /// <summary>Runs the dock ValdeRio carries itself: the USB hub a person picked under Settings.</summary>
    private sealed class BuiltInDock
    {
        private readonly LocalDockSource _source;
        private readonly IConfigService _config;
        private readonly IHydraLogger _logger;
        private string? _runningOn;
        /// <summary>
        /// This gate lets one Follow run at a time, so reloads that arrive close together cannot
        /// start two probes at once.
        /// </summary>
        private readonly SemaphoreSlim _following = new(1, 1);

        public BuiltInDock(LocalDockSource source, IConfigService config, IHydraLogger logger)
        {
            _source = source;
            _config = config;
            _logger = logger;
        }

        /// <summary>Starts, stops, or restarts the dock so it matches what the settings ask for.</summary>
        public async void Follow()
        {
            await _following.WaitAsync().ConfigureAwait(false);
            try
            {
                var config = Config();
                var settings = config?.HydraDock;
                // Joining the hub IDs gives a key that changes whenever the picked hubs change, so
                // the comparison below notices any edit.
                var wanted = config is { DeveloperMode: true } && settings is { Enabled: true, HubHardwareIds.Length: > 0 }
                    ? string.Join(", ", settings.HubHardwareIds)
                    : null;

                // When the settings ask for what is already running, nothing is restarted.
                if (string.Equals(wanted, _runningOn, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (_runningOn is not null)
                {
                    // Any running probe is stopped before a new one starts, so at most one probe
                    // is running at a time.
                    await _source.StopAsync().ConfigureAwait(false);
                    _runningOn = null;
                }

                if (wanted is null)
                {
                    _logger.Info(ModuleName,
                        config?.DeveloperMode != true ? "Developer mode is off, so the HydraDrive Dock is no longer looked for."
                        : settings?.Enabled == false ? "The HydraDrive Dock is switched off in Settings."
                        : "No USB hub is picked for the HydraDrive Dock in Settings, so no dock is looked for.");
                    return;
                }

                _source.Start(new UsbStandInDockProbe(UsbStandInLayout.Standard(settings!.HubHardwareIds), new WindowsUsbTreeReader()));
                _runningOn = wanted;
                _logger.Info(ModuleName, $"Looking for the HydraDrive Dock on the USB hub {wanted}.");
            }
            catch (Exception exception)
            {
                _logger.Error(ModuleName, "Could not start the HydraDrive Dock.", exception);
            }
            finally
            {
                _following.Release();
            }
        }

        private HydraConfig? Config()
        {
            try
            {
                return _config.Current;
            }
            catch (InvalidOperationException)
            {
                // The first run has not written a configuration yet.
                return null;
            }
        }
    }
}
