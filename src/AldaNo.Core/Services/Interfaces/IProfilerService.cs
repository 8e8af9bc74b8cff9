/*
 * Defines a profiler session: connect with a workspace config, start and stop capture with an
 * event filter, ping, and clear or disconnect. Captured events are exposed through the Events list
 * and three change events.
 */
using AldaNo.Core.Models;
using ProfilerPingResult = AldaNo.Core.Models.ModelPingResult;

namespace AldaNo.Core.Services.Interfaces
{
    public interface IProfilerService
    {
        // ── State ────────────────────────────────────────────────────────
        ProfilerState State { get; }

        // ── Events ───────────────────────────────────────────────────────
        IReadOnlyList<ProfilerEvent> Events { get; }

        /// <summary>
        /// StateChanged carries no payload, so handlers read State again when it fires.
        /// </summary>
        event Action? StateChanged;
        /// <summary>
        /// EventCaptured passes the single new event, while EventsChanged gives nothing and
        /// handlers re-read Events.
        /// </summary>
        event Action<ProfilerEvent>? EventCaptured;
        event Action? EventsChanged;

        // ── Connection & capture ─────────────────────────────────────────
        Task ConnectAsync(
            ProcessWorkspaceConfig config,
            CancellationToken ct = default);

        /// <summary>
        /// ConnectAsync is the only member that takes a workspace config; this one takes only the
        /// filter.
        /// </summary>
        Task StartCaptureAsync(
            ProfilerEventFilter filter,
            CancellationToken ct = default);

        void StopCapture();

        /// <summary>
        /// ProfilerPingResult is an alias for ModelPingResult, the same type that
        /// IProcessingService.PingModelAsync returns.
        /// </summary>
        Task<ProfilerPingResult> PingAsync(CancellationToken ct = default);

        // ── Event management ─────────────────────────────────────────────
        void ClearEvents();

        void Disconnect();
    }
}
