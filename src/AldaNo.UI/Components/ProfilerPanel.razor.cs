/*
 * Shows the events captured by the profiler service in a searchable grid and opens a detail dialog
 * for a chosen event. On initialization it copies the service's event list and subscribes to three
 * service events. Each handler goes back through InvokeAsync, copies the list again and
 * re-renders. Dispose removes the same three handlers.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Components;

/// <summary>
/// Profiler panel: real-time SQL Profiler event grid with details.
/// </summary>
public partial class ProfilerPanel : IDisposable
{
    [Inject]
    private IProfilerService ProfilerService { get; set; } = default!;

    [Inject]
    private IDialogService DialogService { get; set; } = default!;

    private List<ProfilerEvent> _displayEvents = new();
    private ProfilerEvent? _selectedEvent;
    private string? _textSearch = "";

    private string EmptyStateText => ProfilerService.State switch
    {
        ProfilerState.Disconnected => "Connect to a server in the Activity Monitor pane to begin.",
        ProfilerState.Running => "Capturing — events will appear here as the server is used. Use Ping to generate a test event.",
        _ => "Connected. Press Start in the Activity Monitor pane to begin capturing."
    };

    private IEnumerable<ProfilerEvent> FilteredEvents
    {
        get
        {
            // A null or whitespace-only search returns the whole list. Otherwise an event matches
            // when any of five fields contains the text, ignoring case. The "== true" test counts
            // a null field as no match.
            if (!string.IsNullOrWhiteSpace(_textSearch))
            {
                return _displayEvents.Where(e =>
                    e.TextData?.Contains(_textSearch, StringComparison.OrdinalIgnoreCase) == true ||
                    e.UserName?.Contains(_textSearch, StringComparison.OrdinalIgnoreCase) == true ||
                    e.DatabaseName?.Contains(_textSearch, StringComparison.OrdinalIgnoreCase) == true ||
                    e.ApplicationName?.Contains(_textSearch, StringComparison.OrdinalIgnoreCase) == true ||
                    e.EventClass.Contains(_textSearch, StringComparison.OrdinalIgnoreCase));
            }
            return _displayEvents;
        }
    }

    protected override void OnInitialized()
    {
        // ToList gives the grid a list of its own instead of the service's collection.
        _displayEvents = ProfilerService.Events.ToList();

        ProfilerService.StateChanged += OnServiceStateChanged;
        ProfilerService.EventCaptured += OnEventCaptured;
        ProfilerService.EventsChanged += OnEventsChanged;
    }

    private void OnServiceStateChanged() => InvokeAsync(StateHasChanged);

    private void OnEventCaptured(ProfilerEvent ev)
    {
        // The captured event is not used. The whole list is copied again, and the refresh is
        // queued through InvokeAsync onto the component's dispatcher.
        InvokeAsync(() =>
        {
            _displayEvents = ProfilerService.Events.ToList();
            StateHasChanged();
        });
    }

    private void OnEventsChanged()
    {
        InvokeAsync(() =>
        {
            _displayEvents = ProfilerService.Events.ToList();
            // Drop the selection when the selected event is no longer in the new list, so no row
            // outside the grid stays selected.
            if (_selectedEvent is not null && !_displayEvents.Contains(_selectedEvent))
            {
                _selectedEvent = null;
            }
            StateHasChanged();
        });
    }

    private void OnRowClick(DataGridRowClickEventArgs<ProfilerEvent> args)
    {
        _selectedEvent = args.Item;
    }

    private async Task ShowDetailAsync(ProfilerEvent? ev)
    {
        if (ev is null) return;
        var parameters = new DialogParameters<ProfilerEventDetailDialog> { { x => x.Event, ev } };
        await DialogService.ShowAsync<ProfilerEventDetailDialog>(
            "Event details",
            parameters,
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true, CloseButton = true });
    }

    private static string TruncateText(string? text, int maxLen)
    {
        if (text is null) return "";
        var single = text.Replace('\n', ' ').Replace('\r', ' ');
        // Line breaks become spaces first. With maxLen 5, "ab\r\ncdefg" becomes "ab  cdefg", which
        // is 9 characters, and returns "ab  c…". The ellipsis makes the result one character
        // longer than maxLen.
        return single.Length <= maxLen ? single : single[..maxLen] + "…";
    }

    public void Dispose()
    {
        // Removes the handlers added in OnInitialized, so the service no longer calls into this
        // component after disposal.
        ProfilerService.StateChanged -= OnServiceStateChanged;
        ProfilerService.EventCaptured -= OnEventCaptured;
        ProfilerService.EventsChanged -= OnEventsChanged;
    }
}
