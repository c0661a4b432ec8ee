namespace ValdeRio.Engine.Models;

/// <summary>The capacity report: the home drive, the included drives and the launchers' homes.</summary>
public sealed class SpaceCapacity
{
    private readonly List<DriveCapacity> _drives;

    public SpaceCapacity(List<DriveCapacity> drives, long usableTotal)
    {
        _drives = drives;
        UsableTotal = usableTotal;
    }

    public IReadOnlyList<DriveCapacity> Drives => _drives;

    /// <summary>Bytes the included drives can still take, within their reserves and limits.</summary>
    public long UsableTotal { get; }

    public DriveCapacity? Home => _drives.FirstOrDefault(drive => drive.IsHome);

    public long HomeFreeBytes => Home?.FreeBytes ?? 0;

    public IEnumerable<DriveCapacity> Included => _drives.Where(drive => !drive.IsHome);

    /// <summary>Drives a launcher installs onto that are neither home nor included.</summary>
    public IReadOnlyList<DriveCapacity> OtherHomes { get; init; } = [];

    /// <summary>Every drive a launcher installs onto.</summary>
    public IEnumerable<DriveCapacity> Homes => _drives.Where(drive => drive.IsHome || drive.Launchers.Length > 0).Concat(OtherHomes);

    /// <summary>One sentence about the home drive, for the caption under the tank.</summary>
    public string DescribeHome() => Home is not { } home
        ? string.Empty
        : $"{home.DriveKey} has {SizeDistribution.Humanize(home.FreeBytes)} free for new downloads; " +
          $"your other drives can take {SizeDistribution.Humanize(UsableTotal)} more.";
}
