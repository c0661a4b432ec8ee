using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Platforms;
using ValdeRio.Licensing;

namespace ValdeRio.Engine;

/// <summary>How the program registers the engine, its background work, licensing and launchers.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>The engine's services, on the given configuration, log and manifest files.</summary>
    public static IServiceCollection AddValdeRioEngine(this IServiceCollection services, string configPath, string logPath, string manifestPath)
    {
        services.AddSingleton<IConfigService>(new ConfigService(configPath));
        services.AddSingleton<IHydraLogger>(new HydraLogger(logPath));
        services.AddSingleton<IHydraManifestService>(new HydraManifestService(manifestPath));
        services.AddSingleton<IStatusService, StatusService>();
        services.AddSingleton<IOperationCoordinator, OperationCoordinator>();
        services.AddSingleton<IRuleResolver, RuleResolver>();
        services.AddSingleton<IJunctionService, JunctionService>();
        services.AddSingleton<IFolderAccessService, FolderAccessService>();
        services.AddSingleton<ILauncherActivity, LauncherActivity>();
        services.AddSingleton<IElevatedSwap, ElevatedSwap>();
        services.AddSingleton<GameMover>();
        services.AddSingleton<ISteamLibraryLocator, SteamLibraryLocator>();
        services.AddSingleton<IDriveProfiler, DriveProfiler>();
        services.AddSingleton<ISpaceManager, SpaceManager>();
        services.AddSingleton<IStartupScanService, StartupScanService>();
        services.AddSingleton<IStoragePlanningService, StoragePlanningService>();
        return services;
    }

    /// <summary>The hosted service that does the engine's work while it runs.</summary>
    public static IServiceCollection AddValdeRioBackgroundRunner(this IServiceCollection services)
    {
        services.AddSingleton<IEngineController, EngineController>();
        services.AddSingleton<IMaintenanceScheduler, MaintenanceScheduler>();
        services.AddHostedService<BackgroundRunner>();
        return services;
    }

    /// <summary>
    /// The licence services. The licence server is the http or https address that
    /// <c>VALDERIO_LICENSE_SERVER</c> holds; without one, requests go to a placeholder that never
    /// answers, so activation reports the server unreachable and the copy stays unlicensed.
    /// </summary>
    public static IServiceCollection AddValdeRioLicensing(this IServiceCollection services)
    {
        // The program runs on Windows. Elsewhere (tests) both still construct, and their reads fail
        // into "no licence" and a hardware ID made of fewer values, as on an unreadable Windows.
#pragma warning disable CA1416
        services.AddSingleton<ILicenseStore, DpapiLicenseStore>();
        services.AddSingleton<IHardwareIdProvider, WindowsHardwareIdProvider>();
#pragma warning restore CA1416
        services.AddSingleton<ILicenseServerClient>(_ => new LicenseServerClient(
            new HttpClient { BaseAddress = LicenseServer() },
            Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)));
        services.AddSingleton(LicenseTokenVerifier.Default);
        // Default options: nothing here or anywhere else licenses a copy by its storefront.
        services.AddSingleton(new LicenseOptions());
        services.AddSingleton<ILicenseManager, LicenseManager>();
        services.AddSingleton<ILicenseService, LicenseService>();
        return services;

        static Uri LicenseServer()
        {
            var raw = Environment.GetEnvironmentVariable("VALDERIO_LICENSE_SERVER");
            // Only absolute http or https addresses count; surrounding spaces are trimmed first.
            return raw is not null && Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var server)
                && server.Scheme is "http" or "https"
                ? server
                : new Uri("https://license.example/");
        }
    }

    /// <summary>The launcher adapters.</summary>
    public static IServiceCollection AddValdeRioPlatforms(this IServiceCollection services)
    {
        services.AddSingleton<SteamPlatformAdapter>();
        services.AddSingleton<PlatformAdapterFactory>();
        return services;
    }
}
