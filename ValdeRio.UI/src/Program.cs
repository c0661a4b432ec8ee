using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using ValdeRio.Engine;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using ValdeRio.Engine.Platforms;
using ValdeRio.UI.Services;
using ValdeRio.UI.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Velopack;

namespace ValdeRio.UI;

public static class Program
{
    // File names stay stable so an upgraded installation keeps using the same
    // config, log and manifest it was left with.
    private const string ConfigFileName = "valderio.config.json";
    private const string LogFileName = "ValdeRio.log";
    private const string ManifestFileName = "HydraManifest.json";

    [STAThread]
    public static int Main(string[] args)
    {
        // This must run before anything else, because Velopack may handle an install or uninstall
        // hook here and exit the process.
        VelopackApp.Build().OnBeforeUninstallFastCallback((_) =>
        {
            RemoveStartWithWindows();
        }).Run();

        var startup = StartupOptions.Parse(args);

        // Ask a running window to let go of this folder and wait before
        // doing anything else, so an install can replace the program.
        if (startup.ExitRequested)
        {
            InstanceGuard.TrySignalExit();
            // Exit code 1 tells the installer the running copy did not let go within 45 seconds.
            return InstanceGuard.WaitForExit(TimeSpan.FromSeconds(45)) ? 0 : 1;
        }

        // An uninstall must run even while the app is open, so the window
        // that holds the lock is asked to close first.
        if (startup.UninstallRequested)
        {
            InstanceGuard.TrySignalExit();
            // The timeout result is ignored here. If the other copy is still running, TryAcquire
            // below returns null and the uninstall quits.
            InstanceGuard.WaitForExit(TimeSpan.FromSeconds(45));
        }

        // Only one copy holds the instance lock. It is released when Main returns.
        using var instance = InstanceGuard.TryAcquire();
        if (instance is null)
        {
            // Shortcuts launch the process again. A second launch should
            // reveal the app that is already running rather than quitting.
            if (startup.ShowRequested && !startup.UninstallRequested)
                InstanceGuard.TrySignalShow();
            return 0;
        }

        var builder = Host.CreateApplicationBuilder(args);
        // Default console and debug logging are dropped. The app logs through IHydraLogger to its
        // own file.
        builder.Logging.ClearProviders();
        ConfigureServices(builder.Services, startup);

        using var host = builder.Build();

        // The uninstall half has nothing to show, so it runs without a window.
        if (startup.UninstallRequested)
        {
            // The uninstall path loads state without starting hosted services, so no background
            // work competes with the cleanup.
            PreloadState(host.Services);
            return UninstallFlow.Run(host.Services);
        }

        host.Start();
        PreloadState(host.Services);
        HydraDockSetup.StartWatching(host.Services);

        var app = new App { Services = host.Services };
        var window = host.Services.GetRequiredService<MainWindow>();

        // Signals arrive on a listener thread, so both actions are marshalled onto the window's
        // dispatcher.
        instance.StartSignalListener(
            onShow: () => window.Dispatcher.BeginInvoke(window.ShowFromTray),
            onExit: () => window.Dispatcher.BeginInvoke(window.ExitFromSignal));

        // Closing the last window normally shuts the app down. A tray-only
        // start has no window until one is opened, so shutdown is set to
        // explicit once the host is running and the tray drives it.
        HydraConfig? current = null;
        // If the config service cannot be resolved, current stays null and the engine is not
        // started.
        try { current = host.Services.GetRequiredService<IConfigService>().Current; }
        catch (InvalidOperationException) { }

        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // The engine starts only after setup is finished, so nothing is moved before drives have
        // been chosen.
        if (current?.SetupCompleted == true)
            host.Services.GetRequiredService<IEngineController>().RequestStart();

        if (startup.Headless)
        {
            host.Services.GetRequiredService<IHydraLogger>()
                .Info("Startup", "Started in the tray; no window shown.");
            window.StartInTray();
            // The host is stopped with a 10-second limit after the message loop ends, whichever
            // way the app exits.
            try { return app.Run(); }
            finally { host.StopAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult(); }
        }

        try { return app.Run(window); }
        finally { host.StopAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult(); }
    }

    /// <summary>
    /// Registers configuration, engine services, and UI view models and windows.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services, StartupOptions options)
    {
        services.AddValdeRioEngine(
            configPath: options.ConfigPath ?? Path.Combine(AppPaths.DataDirectory, ConfigFileName),
            logPath: ResolveLogPath(),
            manifestPath: ResolveManifestPath());
        services.AddValdeRioBackgroundRunner();
        services.AddValdeRioLicensing();
        services.AddValdeRioPlatforms();
        services.AddHydraDock();
        services.AddValdeRioUpdates();

        services.AddSingleton<ITrayIconService, TrayIconService>();
        services.AddSingleton<IStartupRegistration, StartupRegistration>();
        services.AddSingleton<IFolderPickerService, FolderPickerService>();
        services.AddSingleton<IWindowFactory, WindowFactory>();
        services.AddSingleton<IUserOperationTracker, UserOperationTracker>();

        services.AddSingleton<MainViewModel>();
        // MainWindow is a singleton, so tray show and exit signals always reach the same window.
        services.AddSingleton<MainWindow>();

        services.AddTransient<SettingsViewModel>();
        services.AddTransient<SettingsWindow>();
        services.AddTransient<OnboardingViewModel>();
        services.AddTransient<OnboardingWizardWindow>();
        services.AddTransient<PlatformSelectionViewModel>();
        services.AddTransient<PlatformSelectionWindow>();
    }
    
    private static void PreloadState(IServiceProvider services)
    {
        try
        {
            // Config loads before the manifest, in case the manifest depends on settings.
            services.GetRequiredService<IConfigService>().LoadAsync().GetAwaiter().GetResult();
            services.GetRequiredService<IHydraManifestService>().LoadAsync().GetAwaiter().GetResult();
        }
        catch (Exception error)
        {
            // Every value in these files has a usable default, so a failure
            // here must not stop the window opening.
            services.GetRequiredService<IHydraLogger>()
                .Error("Startup", "Could not preload the configuration or manifest.", error);
        }
    }

    private static string ResolveLogPath() => Path.Combine(AppPaths.DataDirectory, LogFileName);

    private static string ResolveManifestPath() => Path.Combine(AppPaths.DataDirectory, ManifestFileName);
    
    private static void RemoveStartWithWindows()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
            // The value is removed only under HKCU, and a missing entry is not an error.
            key?.DeleteValue("ValdeRio", throwOnMissingValue: false);
        }
        catch 
        {
            // The uninstall goes on even if the entry cannot be removed.
        }
    }
}
