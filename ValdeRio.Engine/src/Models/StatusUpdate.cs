/*
 * A status message, tagged with the module that sent it.
 */
namespace ValdeRio.Engine.Models;

public sealed record StatusUpdate(string Module, string Message);
