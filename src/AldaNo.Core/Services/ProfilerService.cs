/*
 * Captures Analysis Services trace events from a server reached over ADOMD.NET. ConnectAsync
 * proves the server answers and stores the connection string that every later call reuses.
 * StartCaptureAsync then creates a server trace with an XMLA Create command and passes a Subscribe
 * command to a background task, which turns each returned row into a ProfilerEvent. Captured
 * events collect in a list that the task and callers share under a lock on the list itself.
 * StopCapture cancels the subscription and deletes the trace, and Disconnect calls it before
 * dropping the connection; each State change raises StateChanged.
 */
using System.Diagnostics;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AnalysisServices.AdomdClient;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Captures server trace events over the XMLA connection: ConnectAsync opens it, StartCaptureAsync
/// creates a trace for query and command events and subscribes to it on a background task,
/// StopCapture ends the subscription and deletes the trace.
/// </summary>
public class ProfilerService : IProfilerService
{
    private const string EngineNamespace = "http://schemas.microsoft.com/analysisservices/2003/engine";

    // Trace events and the columns each reports (ids of the Analysis Services trace schema): Begin
    // events carry no end time, duration or CPU time.
    private static readonly int[] BeginColumns = [0, 1, 2, 3, 28, 32, 37, 41, 42];
    private static readonly int[] EndColumns = [0, 1, 2, 3, 4, 5, 6, 28, 32, 37, 41, 42];
    /// <summary>
    /// The keys are the event ids sent in the trace definition, and ToEvent maps an EventClass back
    /// to the name given here, so one entry supplies both the trace request and the readable name.
    /// </summary>
    private static readonly Dictionary<int, (string Name, int[] Columns)> TracedEvents = new()
    {
        [9] = ("QueryBegin", BeginColumns),
        [10] = ("QueryEnd", EndColumns),
        [15] = ("CommandBegin", BeginColumns),
        [16] = ("CommandEnd", EndColumns)
    };

    private readonly IAuthService _authService;
    private readonly DebugLogService _debugLog;
    private readonly List<ProfilerEvent> _events = [];
    private ProfilerState _state = ProfilerState.Disconnected;
    private string? _connectionString;
    /// <summary>
    /// Id of the server trace that StartCaptureAsync creates; StopCapture needs it to delete the
    /// trace and then clears it.
    /// </summary>
    private string? _traceId;
    /// <summary>
    /// The running Subscribe command, null when no capture runs; StopCapture sets it to null before
    /// cancelling, which lets ReadEvents tell a requested stop from an unexpected end.
    /// </summary>
    private AdomdCommand? _subscription;

    public ProfilerService(IAuthService authService, DebugLogService debugLog)
    {
        _authService = authService;
        _debugLog = debugLog;
    }

    public ProfilerState State
    {
        get => _state;
        private set
        {
            _state = value;
            StateChanged?.Invoke();
        }
    }

    public IReadOnlyList<ProfilerEvent> Events
    {
        // Returns a copy taken under the lock, so callers can enumerate it while ReadEvents keeps
        // adding.
        get { lock (_events) return _events.ToList(); }
    }

    public event Action? StateChanged;
    public event Action<ProfilerEvent>? EventCaptured;
    public event Action? EventsChanged;

    /// <summary>
    /// Opens a connection to the server to check it can be reached; Windows auth signs in as the
    /// user, other auth types pass a Power BI token.
    /// </summary>
    public async Task ConnectAsync(ProcessWorkspaceConfig config, CancellationToken ct = default)
    {
        // Dropping any earlier connection first also ends a capture that is still running on it.
        Disconnect();
        State = ProfilerState.Connecting;
        try
        {
            // The token is fetched once and stored inside the connection string, which the trace
            // commands and pings reuse later.
            var connectionString = config.AuthType == ProcessWorkspaceAuthType.Windows
                ? $"Data Source={config.ServerUrl};Integrated Security=SSPI;"
                : $"Data Source={config.ServerUrl};Password={(await _authService.GetXmlaTokenAsync(ct: ct)).AccessToken};";
            // Opening and disposing a connection only checks that the server can be reached;
            // _connectionString is set only afterwards, so a failure keeps no string.
            await Task.Run(() =>
            {
                using var connection = new AdomdConnection(connectionString);
                connection.Open();
            }, ct);
            _connectionString = connectionString;
            State = ProfilerState.Connected;
        }
        catch (Exception ex)
        {
            _debugLog.LogError("Profiler", $"Connecting to {config.ServerUrl} failed: {ex.Message}", ex.ToString());
            State = ProfilerState.Disconnected;
            throw;
        }
    }

    /// <summary>
    /// Creates the trace and reads its events until StopCapture; every event is kept.
    /// </summary>
    public async Task StartCaptureAsync(ProfilerEventFilter filter, CancellationToken ct = default)
    {
        if (State != ProfilerState.Connected || _connectionString is null)
            throw new InvalidOperationException("Connect to a server before starting a capture.");

        // A new GUID for each capture keeps trace ids distinct on the server, giving "AldaNo_"
        // followed by 32 hex digits.
        var traceId = $"AldaNo_{Guid.NewGuid():N}";
        // Builds one Event element per TracedEvents entry listing its column ids, for example
        // <Event><EventID>9</EventID><Columns><ColumnID>0</ColumnID>…</Columns></Event>.
        var events = string.Concat(TracedEvents.Select(e =>
            $"<Event><EventID>{e.Key}</EventID><Columns>{string.Concat(e.Value.Columns.Select(c => $"<ColumnID>{c}</ColumnID>"))}</Columns></Event>"));
        var connectionString = _connectionString;
        var connection = await Task.Run(() =>
        {
            Execute(connectionString,
                $"<Create xmlns=\"{EngineNamespace}\"><ObjectDefinition><Trace><ID>{traceId}</ID><Name>{traceId}</Name><Events>{events}</Events></Trace></ObjectDefinition></Create>");
            // The subscriber connection stays open and goes to ReadEvents, which disposes it when
            // reading ends.
            var subscriber = new AdomdConnection(connectionString);
            subscriber.Open();
            return subscriber;
        }, ct);
        _traceId = traceId;
        _subscription = new AdomdCommand($"<Subscribe xmlns=\"{EngineNamespace}\"><Object><TraceID>{traceId}</TraceID></Object></Subscribe>", connection);
        // A local copy keeps this capture's command for the background task even after StopCapture
        // nulls the field.
        var subscription = _subscription;
        State = ProfilerState.Capturing;
        // Not awaited: the method returns once the trace exists, and the reading runs until the
        // subscription ends.
        _ = Task.Run(() => ReadEvents(subscription, connection));
    }

    /// <summary>
    /// Reads the subscription's rows as they arrive; it ends when the subscription is cancelled or
    /// the connection drops.
    /// </summary>
    private void ReadEvents(AdomdCommand subscription, AdomdConnection connection)
    {
        try
        {
            using var reader = subscription.ExecuteXmlReader();
            // The XML reader waits for rows as the server sends them, so this loop lasts as long
            // as the subscription.
            while (reader.ReadToFollowing("row"))
            {
                // Each child element of a row becomes one entry keyed by its local name, and
                // ToEvent reads those keys.
                var row = (XElement)XNode.ReadFrom(reader);
                var columns = row.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value, StringComparer.Ordinal);
                var ev = ToEvent(columns);
                lock (_events) _events.Add(ev);
                EventCaptured?.Invoke(ev);
            }
        }
        catch (Exception ex) when (ex is AdomdException or XmlException or InvalidOperationException or IOException)
        {
            // After StopCapture the field is null or holds a newer subscription, so a requested
            // stop ends quietly and only an unexpected end is logged.
            if (ReferenceEquals(subscription, _subscription))
                _debugLog.LogWarning("Profiler", $"The trace subscription ended: {ex.Message}", ex.ToString());
        }
        finally
        {
            connection.Dispose();
        }
    }

    private static ProfilerEvent ToEvent(IReadOnlyDictionary<string, string> columns)
    {
        // Empty column text counts as missing, so Number yields null for an empty or non-numeric
        // value.
        string? Column(string name) => columns.TryGetValue(name, out var value) && value.Length > 0 ? value : null;
        long? Number(string name) => long.TryParse(Column(name), out var value) ? value : null;
        var eventClass = (int?)Number("EventClass");
        // An EventClass id outside TracedEvents keeps its raw text. Timestamp prefers CurrentTime
        // over StartTime and falls back to the local time now when neither parses.
        return new ProfilerEvent
        {
            EventClass = eventClass is { } id && TracedEvents.TryGetValue(id, out var traced) ? traced.Name : Column("EventClass") ?? "",
            Timestamp = DateTime.TryParse(Column("CurrentTime") ?? Column("StartTime"), out var time) ? time : DateTime.Now,
            UserName = Column("NTUserName"),
            SessionId = Column("SPID"),
            ApplicationName = Column("ApplicationName"),
            DatabaseName = Column("DatabaseName"),
            TextData = Column("TextData"),
            DurationMs = Number("Duration"),
            CpuTimeMs = Number("CPUTime"),
            Columns = columns
        };
    }

    public void StopCapture()
    {
        // Returns at once when no capture runs, so Disconnect can call it every time.
        if (_subscription is not { } subscription)
            return;
        _subscription = null;
        // A failure while cancelling or deleting is logged rather than thrown, and the state below
        // is reset either way.
        try
        {
            subscription.Cancel();
            if (_connectionString is not null && _traceId is not null)
                Execute(_connectionString, $"<Delete xmlns=\"{EngineNamespace}\"><Object><TraceID>{_traceId}</TraceID></Object></Delete>");
        }
        catch (Exception ex) when (ex is AdomdException or InvalidOperationException)
        {
            _debugLog.LogWarning("Profiler", $"Stopping the trace failed: {ex.Message}", ex.ToString());
        }
        _traceId = null;
        // Goes back to Connected while the connection string remains, so a new capture can start
        // without reconnecting.
        State = _connectionString is null ? ProfilerState.Disconnected : ProfilerState.Connected;
    }

    /// <summary>
    /// Runs a one-row query on the connection, which the trace sees as a query of its own.
    /// </summary>
    public async Task<ModelPingResult> PingAsync(CancellationToken ct = default)
    {
        var stopwatch = Stopwatch.StartNew();
        // Reports zero milliseconds when there is no connection.
        if (_connectionString is null)
            return new ModelPingResult(false, 0, "Not connected.");
        try
        {
            // Execute opens its own connection from the stored string for this query.
            await Task.Run(() => Execute(_connectionString, "EVALUATE ROW(\"Ping\", 1)"), ct);
            return new ModelPingResult(true, stopwatch.ElapsedMilliseconds, null);
        }
        catch (Exception ex) when (ex is AdomdException or InvalidOperationException)
        {
            return new ModelPingResult(false, stopwatch.ElapsedMilliseconds, ex.Message);
        }
    }

    public void ClearEvents()
    {
        lock (_events) _events.Clear();
        // Only clearing raises EventsChanged; each added event is signalled through EventCaptured.
        EventsChanged?.Invoke();
    }

    public void Disconnect()
    {
        StopCapture();
        // When already disconnected, State is left as it is and StateChanged is not raised again.
        if (_connectionString is null)
            return;
        _connectionString = null;
        State = ProfilerState.Disconnected;
    }

    /// <summary>
    /// Opens a short-lived connection for a single command and disposes it once the command
    /// returns.
    /// </summary>
    private static void Execute(string connectionString, string command)
    {
        using var connection = new AdomdConnection(connectionString);
        connection.Open();
        using var adomdCommand = new AdomdCommand(command, connection);
        adomdCommand.ExecuteNonQuery();
    }
}
