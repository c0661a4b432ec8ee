/*
 * How serious a log entry is; display lines pad it to seven characters.
 */
namespace ValdeRio.Engine.Models;

public enum LogLevel
{
    Info,
    Warning,
    Error,
}
