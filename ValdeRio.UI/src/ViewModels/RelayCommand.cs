using System.Windows.Input;

namespace ValdeRio.UI.ViewModels;

/// <summary>An <see cref="ICommand"/> that runs a delegate and raises <see cref="ICommand.CanExecuteChanged"/> on demand.</summary>
public sealed class RelayCommand : ICommand
{
	/// <summary>
	/// A null execute is rejected at construction, so Execute never has to check for one.
	/// </summary>
	private readonly Action<object?>   _execute;
	private readonly Predicate<object?>? _canExecute;

	public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
	{
		_execute    = execute ?? throw new ArgumentNullException(nameof(execute));
		_canExecute = canExecute;
	}

	public event EventHandler? CanExecuteChanged;

	/// <summary>
	/// With no predicate the command is always enabled; the parameter is passed through unchanged
	/// to the predicate.
	/// </summary>
	public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

	public void Execute(object? parameter) => _execute(parameter);

	/// <summary>Forces the binding engine to re-evaluate <see cref="CanExecute"/>  -  call after a VM property changes.</summary>
	public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
