using System.Collections.ObjectModel;
using ValdeRio.Engine.Models;

namespace ValdeRio.UI.ViewModels;

/// <summary>A launcher's home folder that could not be used, why, and whether running as administrator could get past it.</summary>
public sealed record HomePermissionProblem(string Launcher, string Path, string Problem, bool CanUseAdministrator);

/// <summary>
/// One drive, offered as a place a launcher's titles could live  -  drawn with the same capacity bar as everywhere else,
/// because "two NVMe drives" cannot be told apart by label and a launcher home is a decision that stays.
/// </summary>
public sealed class HomeLocationOption : ObservableObject
{
	/// <summary>
	/// The field is set directly in the constructor, so the starting selection raises no change
	/// notification.
	/// </summary>
	private bool _isSelected;

	/// <summary>Built by the host, which already knows about drives; the panel draws what it is handed.</summary>
	public HomeLocationOption(string path, string summary, bool isSelected, bool isSuggested)
	{
		Path        = path;
		Summary     = summary;
		_isSelected = isSelected;
		IsSuggested = isSuggested;
	}

	/// <summary>The folder itself, or a drive's root.</summary>
	public string Path { get; }

	/// <summary>Kind, space free of total, and what shares the drive  -  everything a choice depends on, in one line.</summary>
	public string Summary { get; }

	/// <summary>True when the host suggests this location.</summary>
	public bool IsSuggested { get; }

	/// <summary>Whether this location is the chosen one; the panel marks the chosen one.</summary>
	public bool IsSelected
	{
		get => _isSelected;
		set => SetProperty(ref _isSelected, value);
	}

	/// <summary>The one line a screen reader announces for a location, in the order a person weighs it up.</summary>
	public string AutomationName => $"{Path}  {Summary}";
}

/// <summary>
/// One launcher's question  -  where its games are, and the drives it offered to look in.
/// </summary>
public sealed class LauncherHomeOption : ObservableObject
{
	private string _statusLine = string.Empty;

	/// <summary>
	/// Locations starts empty, so NeedsAnswer is false until the host adds at least one location.
	/// </summary>
	public LauncherHomeOption(string launcher, string displayName)
	{
		Launcher    = launcher;
		DisplayName = displayName;
		Locations   = new ObservableCollection<HomeLocationOption>();
	}

	public string Launcher { get; }

	/// <summary>"Steam" or "Epic"  -  the heading line, and the first word a screen reader announces for the row.</summary>
	public string DisplayName { get; }

	/// <summary>The locations offered for this launcher's games.</summary>
	public ObservableCollection<HomeLocationOption> Locations { get; }

	/// <summary>The question being asked, word for word.</summary>
	public string Prompt => $"Where does {DisplayName} install games?";

	/// <summary>What the user has just done, in words, or empty until they have done something.</summary>
	public string StatusLine
	{
		get => _statusLine;
		set => SetProperty(ref _statusLine, value);
	}

	/// <summary>Points one of several screens at the one dialog; the host sets it when the window is shown.</summary>
	public RelayCommand? AddFolderCommand { get; set; }

	/// <summary>The one chosen answer; null until a launcher has been asked and its user has said where.</summary>
	public HomeLocationOption? Home => Locations.FirstOrDefault(location => location.IsSelected);

	/// <summary>True when there are locations to choose from but none has been chosen yet.</summary>
	public bool NeedsAnswer => Locations.Count > 0 && Home is null;

	/// <summary>
	/// Marks one chosen answer and clears every sibling, siblings first, then announces the new answer.
	/// </summary>
	public void Choose(HomeLocationOption chosen)
	{
		// The matches are copied to a list first, because clearing IsSelected while the Where is
		// still being enumerated would change the set it filters.
		foreach (var location in Locations.Where(location => location != chosen && location.IsSelected).ToList())
		{
			location.IsSelected = false;
		}

		// Siblings are cleared before the chosen one is set, so Home never sees two selected
		// locations at once.
		chosen.IsSelected = true;

		// Home and NeedsAnswer are computed from the locations, so they have to be announced by
		// hand after the selection changes.
		OnPropertyChanged(nameof(Home));
		OnPropertyChanged(nameof(NeedsAnswer));
	}
}

/// <summary>
/// One launcher's predicted home, as a combo box over the user's own drives.
/// A combo box rather than a browse button: the address the choice lands on is readable where it is made,
/// and a user can pick a letter they already know without opening a dialog.
/// </summary>
public sealed class LauncherHomeRow : ObservableObject
{
	private string _path;

	public LauncherHomeRow(string launcher, string displayName, IEnumerable<string> options, string path)
	{
		Launcher    = launcher;
		DisplayName = displayName;
		Options     = new ObservableCollection<string>(options);
		_path       = path;
	}

	public string Launcher { get; }

	public string DisplayName { get; }

	/// <summary>The caption above the combo box.</summary>
	public string Label => $"{DisplayName} installs into";

	/// <summary>The folders offered in the combo box.</summary>
	public ObservableCollection<string> Options { get; }

	/// <summary>Points one of several controls at the one dialog; the host sets it when the window is shown.</summary>
	public RelayCommand? AddFolderCommand { get; set; }

	/// <summary>Raised when the folder changes  -  the host listens, so its own preview stays the one source for which shortcuts move.</summary>
	public event EventHandler? HomeChanged;

	/// <summary>The folder this launcher installs into.</summary>
	public string Path
	{
		get => _path;
		set
		{
			// SetProperty returns false when the value is unchanged, so re-picking the same folder
			// raises no HomeChanged.
			if (SetProperty(ref _path, value))
			{
				HomeChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Adds a folder the user has just chosen to the list, unless it is already there, and selects it.
	/// </summary>
	public void Offer(string path)
	{
		// Windows paths ignore case, so "D:\Games" and "d:\games" count as one option and the list
		// never shows both; a folder already listed is selected as it is listed.
		var listed = Options.FirstOrDefault(known => string.Equals(known, path, StringComparison.OrdinalIgnoreCase));
		if (listed is null)
		{
			Options.Add(listed = path);
		}

		// Path is set even when the folder was already listed, so choosing a known folder through
		// the dialog still selects it and may raise HomeChanged.
		Path = listed;
	}
}
