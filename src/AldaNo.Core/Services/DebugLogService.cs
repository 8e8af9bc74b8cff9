using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using AldaNo.Core.Helpers;

namespace AldaNo.Core.Services;

public class DebugLogEntry
{
    public DateTime Timestamp { get; set; }
    public string Category { get; set; } = "";
    public string Message { get; set; } = "";
    public string? Details { get; set; }
    public LogLevel Level { get; set; }

    /// <summary>
    /// The same entry with recognizable model data replaced by placeholders, computed at
    /// log time.
    /// </summary>
    public string CleanMessage { get; set; } = "";
    public string? CleanDetails { get; set; }
}

public class DebugLogService
{
    private readonly ConcurrentQueue<DebugLogEntry> _logs = new();
    private readonly int _maxLogEntries = 1000;

    /// <summary>Debug logging is off by default.</summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// When on, shows every log entry. When off, shows only warnings, errors and
    /// diagnostic entries, hiding the routine Info/Debug noise.
    /// </summary>
    public bool DetailedLogging { get; set; } = true;

    /// <summary>
    /// Whether a text identifies a model object — table, column, measure, hierarchy or
    /// partition — so its value can be masked in the clean log.
    /// </summary>
    public Func<string, bool>? IsModelObjectName { get; set; }

    // Event for notifying subscribers when log entries are added or cleared
    public event Action? LogsChanged;

    public void Log(string category, string message, string? details = null, LogLevel level = LogLevel.Debug)
    {
        // When disabled nothing is stored, not even errors, so enabling later shows no earlier
        // entries.
        if (!IsEnabled)
            return;

        // Masking runs once here, so a later change to IsModelObjectName does not affect entries
        // already logged.
        var entry = new DebugLogEntry
        {
            Timestamp = DateTime.Now,
            Category = category,
            Message = message,
            Details = details,
            Level = level,
            CleanMessage = DataValueMasker.Mask(message, IsModelObjectName),
            CleanDetails = details == null ? null : DataValueMasker.Mask(details, IsModelObjectName),
        };

        _logs.Enqueue(entry);

        // Trim old entries
        while (_logs.Count > _maxLogEntries)
        {
            _logs.TryDequeue(out _);
        }

        // Raised on the logging thread, whichever thread that is.
        LogsChanged?.Invoke();
    }

    public void LogInfo(string category, string message, string? details = null)
        => Log(category, message, details, LogLevel.Info);

    public void LogWarning(string category, string message, string? details = null)
        => Log(category, message, details, LogLevel.Warning);

    public void LogError(string category, string message, string? details = null)
        => Log(category, message, details, LogLevel.Error);

    public void LogDiagnostic(string category, string message, string? details = null)
        => Log(category, message, details, LogLevel.Diagnostic);

    public IReadOnlyList<DebugLogEntry> GetLogs()
    {
        if (DetailedLogging)
            return _logs.ToList();

        // This relies on LogLevel ordering so that Warning and above include Error; Diagnostic is
        // listed separately.
        return _logs.Where(e => e.Level >= LogLevel.Warning || e.Level == LogLevel.Diagnostic).ToList();
    }

    public void Clear()
    {
        _logs.Clear();
        LogsChanged?.Invoke();
    }

    public string ExportLogs() => Export(clean: false);

    /// <summary>
    /// Exports the log with recognizable model data masked — intended for attaching to a
    /// support message or upload, not for diagnosing the data itself.
    /// </summary>
    public string ExportCleanLogs() => Export(clean: true);

    private string Export(bool clean)
    {
        // The clean export keeps only warnings and errors regardless of DetailedLogging, while the
        // raw export follows the current filter.
        var logs = clean ? _logs.Where(e => e.Level is LogLevel.Warning or LogLevel.Error).ToList() : GetLogs().ToList();
        var sb = new System.Collections.Generic.List<string>
        {
            $"Debug Logs Export - {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            $"Total Entries: {logs.Count}",
            new string('=', 80),
            ""
        };

        foreach (var entry in logs)
        {
            var message = clean ? entry.CleanMessage : entry.Message;
            var details = clean ? entry.CleanDetails : entry.Details;
            sb.Add($"[{entry.Timestamp:HH:mm:ss.fff}] [{entry.Level}] {entry.Category}: {message}");
            if (!string.IsNullOrEmpty(details))
                sb.Add($"  Details: {details}");
            sb.Add("");
        }

        return string.Join(Environment.NewLine, sb);
    }
}
