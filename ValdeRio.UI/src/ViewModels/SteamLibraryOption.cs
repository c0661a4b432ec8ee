using ValdeRio.Engine.Models;

namespace ValdeRio.UI.ViewModels;

/// <summary>
/// One Steam library folder offered as a place for new games.
/// </summary>
public sealed class SteamLibraryOption : ObservableObject
{
	private bool _isSelected;

	public SteamLibraryOption(SteamLibrary library, bool isSelected, bool isSteamDefault)
	{
		Library          = library;
		// The field is set directly so building the option raises no change notification and does
		// not trigger the host's recompute.
		_isSelected  = isSelected;
		IsSteamDefault = isSteamDefault;
	}

	public SteamLibrary Library { get; }

	/// <summary>True for Steam's default install folder.</summary>
	public bool IsSteamDefault { get; }

	/// <summary>Whether the user has ticked this folder; the host recomputes <c>CanContinue</c> and <c>CanSkip</c> whenever any option toggles.</summary>
	public bool IsSelected
	{
		get => _isSelected;
		set => SetProperty(ref _isSelected, value);
	}

	/// <summary>The folder itself  -  a user picks between these by reading the whole line, so the path is its own field for it.</summary>
	public string Path => Library.Path;

	/// <summary>
	/// What the folder offers, in one line: its game count, the free space on its drive, and whether it is Steam's default
	/// folder or where Steam itself is installed.
	/// </summary>
	public string Summary =>
		$"{Library.GameCount} game(s)  -  {SizeDistribution.Humanize(Library.FreeBytes)} free on {DriveRules.NormalizeDriveKey(Library.Path)}"
		+ (IsSteamDefault ? "  -  Steam's default install folder" : string.Empty)
		+ (Library.IsSteamInstall ? "  -  Steam itself lives here" : string.Empty);
}
