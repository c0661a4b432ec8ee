using ValdeRio.Engine.Models;

namespace ValdeRio.UI.ViewModels;

/// <summary>One drive the user offered as a new home for games while Steam is running  -  every letter they have, removable ones included.</summary>
public sealed class DriveOption : ObservableObject
{
	private bool _isSelected;
	private long _maxUsageGB;

	/// <summary>Names the launcher whose home is on this drive; empty for any other option.</summary>
	public string HomeFor { get; init; } = string.Empty;

	/// <summary>
	/// MaxUsageGB defaults to 0, meaning no limit; the constructor value is stored without the
	/// clamp the setter applies.
	/// </summary>
	public DriveOption(DriveProfile profile, bool isSelected, long maxUsageGB = 0)
	{
		Profile       = profile;
		_isSelected   = isSelected;
		_maxUsageGB   = maxUsageGB;
	}

	public DriveProfile Profile { get; }

	/// <summary>The drive name the plan reports.</summary>
	public string DriveKey => Profile.DriveKey;

	public string KindLabel => Profile.KindLabel;

	/// <summary>True when this drive is designated portable (removable).</summary>
	public bool IsUsb => Profile.Kind == DriveKind.Removable;

	/// <summary>True for a drive whose kind the system did not recognise.</summary>
	public bool IsUnknownKind => Profile.Kind == DriveKind.Unknown;

	/// <summary>True when this drive is serving as a launcher's home.</summary>
	public bool IsLauncherHome => HomeFor.Length > 0;

	/// <summary>Whether the user has checked this drive. The host recomputes CanContinue / CanSkip whenever any option toggles.</summary>
	public bool IsSelected
	{
		get => _isSelected;
		set => SetProperty(ref _isSelected, value);
	}

	/// <summary>Maximum number of gigabytes of game data that may be stored on this drive  -  zero means no limit.</summary>
	public long MaxUsageGB
	{
		get => _maxUsageGB;
		// The limit is clamped to 0..1048576 GB, so a negative entry becomes 0 (no limit) and
		// anything above 1 PB, say 2000000, becomes 1048576.
		set => SetProperty(ref _maxUsageGB, Math.Clamp(value, 0L, 1048576L));
	}

	/// <summary>
	/// The one line a screen reader announces for a drive: where it is, then its summary.
	/// </summary>
	public string AutomationName => $"{DriveKey}  {Summary}";

	/// <summary>What the drive offers a launcher, in one line  -  drive size and kind, then any designation or homing notes.</summary>
	public string Summary
	{
		get
		{
			// A blank or whitespace label adds nothing, so the line never ends in empty brackets.
			var note = string.IsNullOrWhiteSpace(Profile.Label) ? string.Empty : $"  ({Profile.Label})";
			var systemNote = Profile.IsSystemDrive ? "  -  Windows drive" : string.Empty;
			var usb  = IsUsb ? "  -  unplugging it makes its games unavailable" : string.Empty;
			// HomeFor is named twice so the reader knows which launcher would lose the room.
			var home = IsLauncherHome ? $"  -  {HomeFor} installs here, so storing games on it takes room {HomeFor} needs" : string.Empty;
			// For example, an SSD with a label and no notes reads as its kind, then "X free of Y",
			// then the label in brackets.
			return $"{KindLabel}  -  {SizeDistribution.Humanize(Profile.FreeBytes)} free of {SizeDistribution.Humanize(Profile.TotalBytes)}{note}{systemNote}{usb}{home}";
		}
	}
}
