using System;
using System.Threading;
using System.Threading.Tasks;
using ValdeRio.Engine.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Velopack;

namespace ValdeRio.UI.Services;

/// <summary>
/// Keeps an installed ValdeRio up to date through Velopack. A newer release is downloaded in the
/// background and put in place only when the program exits, so nothing in progress is cut short.
/// </summary>
/// <remarks>
/// <c>VALDERIO_UPDATE_URL</c> names the update feed. A copy Velopack did not install, such as a
/// build run from its own folder, has nothing to update, and says so once in the log.
/// </remarks>
public static class UpdateSetup
{
    /// <summary>The environment variable that names the update feed — an address or a folder.</summary>
    public const string FeedVariable = "VALDERIO_UPDATE_URL";

    private const string ModuleName = "Updates";

    /// <summary>Stands in until a real feed is named; it never answers, so no update is found.</summary>
    private const string PlaceholderFeed = "https://updates.example/valderio/";

    /// <summary>Registers the hosted service that checks for, downloads and applies updates.</summary>
    public static IServiceCollection AddValdeRioUpdates(this IServiceCollection services)
    {
        services.AddHostedService<UpdateCheck>();
        return services;
    }

    /// <summary>Checks the feed once per run; the download is applied when the host stops.</summary>
    private sealed class UpdateCheck : BackgroundService
    {
        private readonly IHydraLogger _logger;
        private UpdateManager? _updates;
        private VelopackAsset? _downloaded;

        public UpdateCheck(IHydraLogger logger)
        {
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var feed = Environment.GetEnvironmentVariable(FeedVariable);
            var updates = new UpdateManager(string.IsNullOrWhiteSpace(feed) ? PlaceholderFeed : feed.Trim());
            if (!updates.IsInstalled)
            {
                _logger.Info(ModuleName, "Updates are off: this copy was not installed by ValdeRio's installer.");
                return;
            }

            try
            {
                var newer = await updates.CheckForUpdatesAsync().ConfigureAwait(false);
                if (newer is null)
                    return;

                await updates.DownloadUpdatesAsync(newer, cancelToken: stoppingToken).ConfigureAwait(false);
                _updates = updates;
                _downloaded = newer.TargetFullRelease;
                _logger.Info(ModuleName, $"ValdeRio {_downloaded.Version} is downloaded and will be installed when ValdeRio exits.");
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // The program is exiting; the check runs again next time.
            }
            catch (Exception error)
            {
                // An unreachable feed only means no update this run.
                _logger.Error(ModuleName, "Could not check for updates.", error);
            }
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            await base.StopAsync(cancellationToken).ConfigureAwait(false);
            if (_updates is null || _downloaded is null)
                return;

            try
            {
                // The updater waits for this process to exit, installs quietly and does not
                // restart: the person chose to close ValdeRio.
                _updates.WaitExitThenApplyUpdates(_downloaded, silent: true, restart: false);
            }
            catch (Exception error)
            {
                // Thrown here it would surface as the program exits; the download is kept and
                // applied when ValdeRio next starts (Velopack applies downloads on start-up).
                _logger.Error(ModuleName, "Could not start installing the downloaded update.", error);
            }
        }
    }
}
