using System.Collections.Concurrent;
using System.Text;
namespace AldaNo.Core.Services.Ai;

/// <summary>
/// One logged AI request/response. Held in-memory only for this app session —
/// never transmitted anywhere; purely a local debug aid
/// so you can see exactly what's being sent to the model and what it returns.
/// </summary>
public sealed record AiActivityEntry(DateTime Timestamp, string Feature, string Provider, string Request, string Response, bool Success, long DurationMs);

/// <summary>
/// Rolling in-memory log of AI requests, shown in Settings → AI Activity.
/// </summary>
public class AiActivityLogService
{
    /// <summary>Whether to record new entries at all. The toggle hides the section
    /// in Settings but deliberately doesn't clear existing entries — turning it back
    /// on shows everything that was already logged (up to the cap).</summary>
    public bool IsEnabled { get; set; } = true;

    private const int MaxEntries = 100;
    private readonly ConcurrentQueue<AiActivityEntry> _entries = new();
    public event Action? Changed;

    /// <param name="feature">Short label for what this call was for (e.g. "Connect", "Completion", "Review model"). Optional.</param>
    /// <param name="provider">Provider name (e.g. "OpenAI") — or null/empty when there is no in-app provider to show.</param>
    public void Record(string? feature, string? provider, string request, string response, bool success, long durationMs)
    {
        if (!IsEnabled) return; // toggle off → stop adding to the list (hidden, not erased)
        // A null feature is logged as "Completion". The provider is stored as given, so it may be
        // null or empty.
        _entries.Enqueue(new AiActivityEntry(DateTime.Now, feature ?? "Completion", provider, request, response, success, durationMs));
        // Oldest entries leave first because the queue is FIFO. A loop is used instead of a single
        // dequeue so the cap of 100 still holds when several threads enqueue at once.
        while (_entries.Count > MaxEntries)
            _entries.TryDequeue(out _);
        // Handlers run synchronously on the recording thread. No event fires when logging is off.
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns a new list taken from a snapshot of the queue, so callers can iterate while Record
    /// keeps adding.
    /// </summary>
    public IReadOnlyList<AiActivityEntry> GetEntries() => _entries.Reverse().ToList();   // newest first

    public int Count => _entries.Count;

    public void Clear()
    {
        _entries.Clear();
        Changed?.Invoke();
    }

    /// <summary>Plain-text rendering for the Export button (newest first).</summary>
    public string Export()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"AI Activity Log — {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine("Local only — never sent to Halvern Cloud.");
        sb.AppendLine(new string('=', 60));
        foreach (var e in GetEntries())
        {
            sb.AppendLine();
            // A null or empty provider prints as nothing between the separators.
            sb.AppendLine($"[{e.Timestamp:yyyy-MM-dd HH:mm:ss}] {e.Feature} · {e.Provider} · {(e.Success ? "OK" : "FAILED")} · {e.DurationMs} ms");
            sb.AppendLine("--- Request ---");
            sb.AppendLine(e.Request);
            sb.AppendLine("--- Response ---");
            sb.AppendLine(e.Response);
            sb.AppendLine(new string('-', 60));
        }
        return sb.ToString();
    }
}
