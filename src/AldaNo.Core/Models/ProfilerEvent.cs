namespace AldaNo.Core.Models;

/// <summary>
/// Represents a single event captured from an Analysis Services Profiler trace.
/// </summary>
public class ProfilerEvent
{
    /// <summary>
    /// Unique identifier for the event.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// The type of event (e.g., "CommandBegin", "CommandEnd", "QueryBegin", "QueryEnd").
    /// </summary>
    public string EventClass { get; set; } = "";

    /// <summary>
    /// The timestamp when the event occurred.
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// The user associated with the event.
    /// </summary>
    public string? UserName { get; set; }

    /// <summary>
    /// The effective user associated with the event.
    /// </summary>
    public string? EffectiveUserName { get; set; }

    /// <summary>
    /// The session ID for the connection that produced the event.
    /// </summary>
    public string? SessionId { get; set; }

    /// <summary>
    /// The application name connected to the server.
    /// </summary>
    public string? ApplicationName { get; set; }

    /// <summary>
    /// The database/model name.
    /// </summary>
    public string? DatabaseName { get; set; }

    /// <summary>
    /// The content of the event (e.g., the DAX or XMLA command).
    /// </summary>
    public string? TextData { get; set; }

    /// <summary>
    /// The duration in milliseconds (only provided on End events).
    /// </summary>
    public long? DurationMs { get; set; }

    /// <summary>
    /// The CPU time in milliseconds (only provided on End events).
    /// </summary>
    public long? CpuTimeMs { get; set; }

    /// <summary>
    /// Status indicating success or failure.
    /// </summary>
    public bool? Success { get; set; }

    /// <summary>
    /// All raw columns of the event, keyed by column name.
    /// </summary>
    public IReadOnlyDictionary<string, string> Columns { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
}
