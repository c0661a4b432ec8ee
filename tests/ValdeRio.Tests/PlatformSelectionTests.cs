/*
 * Tests the launcher picker view model over the program's own engine, licensing and platform
 * registrations, with the engine controller replaced by a class that only counts reload requests.
 * A config that enables only a launcher with no adapter is saved and loaded, then Steam is
 * switched on and Continue is run. Continue asks for agreement through ConfirmChangeRequested. The
 * theory checks that the file on disk, the toggle, the reload count and the status message all
 * follow the answer.
 */
using Microsoft.Extensions.DependencyInjection;
using ValdeRio.Engine;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;
using ValdeRio.UI.ViewModels;
using Xunit;

namespace ValdeRio.Tests;

/// <summary>The launcher picker over the program's own services, on the free plan; Steam is the one launcher built.</summary>
public sealed class PlatformSelectionTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, and Dispose deletes it with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("valderio-picker-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string At(string name) => Path.Combine(_dir, name);

    // A saved launcher this build has no adapter for gives way to Steam only once the person agrees.
    [Theory]
    [InlineData(true, "Steam")]
    [InlineData(false, "EpicGames")]
    public async Task A_change_of_launchers_is_saved_only_once_agreed(bool agreed, string saved)
    {
        var engine = new ReloadCounter();
        using var services = new ServiceCollection()
            .AddValdeRioEngine(At("config.json"), At("ValdeRio.log"), At("manifest.json"))
            .AddValdeRioLicensing()
            .AddValdeRioPlatforms()
            .AddSingleton<IEngineController>(engine)
            .AddTransient<PlatformSelectionViewModel>()
            .BuildServiceProvider();
        var config = services.GetRequiredService<IConfigService>();
        // Loading right after saving makes the EpicGames-only list the current configuration
        // before the picker is resolved.
        await config.SaveAsync(new HydraConfig { EnabledPlatforms = ["EpicGames"] });
        await config.LoadAsync();

        var picker = services.GetRequiredService<PlatformSelectionViewModel>();
        PlatformChangeSummary? asked = null;
        // The callback records the summary it is shown and returns the theory's answer in place of
        // a confirmation dialog.
        picker.ConfirmChangeRequested = summary => { asked = summary; return agreed; };
        var chosen = new TaskCompletionSource();
        picker.Chosen += (_, _) => chosen.SetResult();

        // On this plan the picker lists only Steam, and it starts switched off because the saved
        // config enables only EpicGames.
        var steam = Assert.Single(picker.Platforms);
        Assert.False(steam.IsEnabled);
        steam.IsEnabled = true;
        picker.ContinueCommand.Execute(null);
        if (agreed)
            await chosen.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(["Steam"], asked?.SwitchedOn);
        // A fresh ConfigService reads the file itself, so this checks what was written to disk:
        // Steam replaces EpicGames only when the person agreed.
        Assert.Equal([saved], (await new ConfigService(At("config.json")).LoadAsync()).EnabledPlatforms);
        // On a refusal the Steam toggle is turned back off.
        Assert.Equal(agreed, steam.IsEnabled);
        Assert.Equal(agreed ? 1 : 0, engine.Reloads);
        Assert.Equal(agreed, picker.StatusMessage != "Nothing was changed.");
    }

    /// <summary>
    /// Counts RequestReload calls, which the agreed change makes exactly once; the other members do
    /// nothing, and the empty event accessors drop every subscription.
    /// </summary>
    private sealed class ReloadCounter : IEngineController
    {
        public int Reloads { get; private set; }
        public bool IsRunning => false;
        public void RequestStart() { }
        public void RequestStop() { }
        public void RequestReload() => Reloads++;
        public event EventHandler<EngineStateChangedEventArgs>? StateChanged { add { } remove { } }
        public event EventHandler? ConfigurationReloaded { add { } remove { } }
    }
}
