/*
 * A progress report for display; Detail and Percent may be absent.
 */
namespace ValdeRio.Engine.Models;

public sealed record ProgressUpdate(bool IsActive, string Title, string? Detail, double? Percent);
