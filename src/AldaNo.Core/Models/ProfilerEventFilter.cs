namespace AldaNo.Core.Models;

/// <summary>
/// Chooses which trace events a profiler capture keeps.
/// </summary>
public sealed record ProfilerEventFilter;
