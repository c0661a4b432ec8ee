using Microsoft.Extensions.DependencyInjection;
using ValdeRio.Engine.Abstractions;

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
        services.AddSingleton<IStoragePlanningService, StoragePlanningService>();
        return services;
    }

    /// <summary>The hosted service that does the engine's work while it runs.</summary>
    public static IServiceCollection AddValdeRioBackgroundRunner(this IServiceCollection services)
    {
        return services;
    }

    /// <summary>The licence services.</summary>
    public static IServiceCollection AddValdeRioLicensing(this IServiceCollection services)
    {
        return services;
    }

    /// <summary>The launcher adapters.</summary>
    public static IServiceCollection AddValdeRioPlatforms(this IServiceCollection services)
    {
        return services;
    }
}
