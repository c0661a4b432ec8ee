/*
 * The coordinator's busy flag: true as work starts, false once it ends or fails.
 */
namespace ValdeRio.Engine.Models;

public sealed class OperationStateChangedEventArgs(bool isBusy) : EventArgs
{
    public bool IsBusy { get; } = isBusy;
}
