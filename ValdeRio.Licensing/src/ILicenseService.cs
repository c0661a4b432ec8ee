namespace ValdeRio.Licensing;

/// <summary>
/// Gates features by licence tier. No call site names a tier — they ask whether a capability is
/// allowed.
/// </summary>
public interface ILicenseService
{
    /// <summary>Coarse tier of the current user.</summary>
    UserTier GetUserTier();

    /// <summary>Whether <paramref name="platform"/> may be targeted by backups and optimisation.</summary>
    bool AllowsPlatform(GamePlatform platform);

    /// <summary>Whether more than one launcher platform may be used at once.</summary>
    bool AllowsMultiplePlatforms { get; }

    /// <summary>Whether games may be spread across more than one drive in a single operation.</summary>
    bool AllowsMultiDriveOptimization { get; }

    /// <summary>
    /// Whether ValdeRio may run without the app's window open — startup scheduling, auto-backup,
    /// background verification and the like.
    /// </summary>
    bool AllowsBackgroundAutomation { get; }

    /// <summary>Whether scheduled runs may carry the <c>--auto-optimize</c> flag.</summary>
    bool AllowsAutoOptimize { get; }

    /// <summary>Whether scheduled runs may carry the <c>--auto-restore</c> flag.</summary>
    bool AllowsAutoRestore { get; }

    /// <summary>Whether cold storage may be used.</summary>
    bool AllowsColdStorage { get; }

    /// <summary>Whether cloud staging, the confirm-before-delete flow and cloud restore verification may run.</summary>
    bool AllowsCloudFeatures { get; }
}
