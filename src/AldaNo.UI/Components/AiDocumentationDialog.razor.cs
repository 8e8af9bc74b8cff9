using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Ai;

namespace AldaNo.UI.Components;

/// <summary>
/// Lets the user point the AI at the current TOM model, review the proposed descriptions for every
/// column / measure / table, edit them, and apply the selection back to the model in one go.
///
/// Generation is async, so the dialog shows a progress state while it runs.
/// Nothing touches the model until the user confirms.
/// </summary>
public partial class AiDocumentationDialog
{
    [CascadingParameter]
    IMudDialogInstance? MudDialog { get; set; }

    [Parameter]
    public Model? Model { get; set; }

    [Inject]
    DebugLogService DebugLogService { get; set; } = default!;

    [Inject]
    IAiDocumentationService AiDocs { get; set; } = default!;

    // ---- dialog state -----------------------------------------------------------------------

    private enum Phase { Setup, Generating, Review }

    private Phase _phase = Phase.Setup;
    private bool _overwriteExisting;
    private string _userContext = "";
    private string? _warning;
    private string? _statusMessage;
    private CancellationTokenSource? _cts;

    /// <summary>One suggestion plus its review state (bindable, unlike the core record).</summary>
    private class SuggestionVm
    {
        public required AiDocSuggestion Source { get; init; }
        public bool Include { get; set; }
        public string EditedText { get; set; } = "";
    }

    private readonly List<SuggestionVm> _vms = [];

    private async Task GenerateAsync()
    {
        _phase = Phase.Generating;
        _statusMessage = null;
        _cts = new CancellationTokenSource();
        // Render the Generating phase before the first await so the progress state appears while
        // the service runs.
        StateHasChanged();

        // Progress<T> captures the current synchronization context when it is created, so reports
        // arrive on the component's context, where StateHasChanged can run.
        var progress = new Progress<AiDocProgress>(p =>
        {
            _statusMessage = p.Message;
            StateHasChanged();
        });

        AiDocumentationResult result;
        try
        {
            // The Model parameter must be set by the opener; both this and Apply dereference it
            // without a null check.
            result = await AiDocs.GenerateAsync(Model!, _userContext, progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            return; // user cancelled → dialog already closed
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("AiDocs", "AI documentation dialog failed", ex.ToString());
            // Failures close the dialog with an Ok result carrying zero applied and the message,
            // so the opener reports errors through AiDocApplyResult rather than through dialog
            // cancellation.
            MudDialog?.Close(DialogResult.Ok(new AiDocApplyResult(0, ex.Message)));
            return;
        }

        if (!result.Success)
        {
            MudDialog?.Close(DialogResult.Ok(new AiDocApplyResult(0, result.ErrorMessage ?? "AI documentation failed.")));
            return;
        }

        _warning = result.Warning;
        // Each generation replaces the previous suggestions rather than appending to them.
        _vms.Clear();
        foreach (var s in result.Suggestions)
        {
            _vms.Add(new SuggestionVm
            {
                Source = s,
                EditedText = s.SuggestedDescription,
                // Default: fill gaps only. "Overwrite existing" pre-selects everything (including
                // objects that already have a description, which will then be replaced).
                Include = _overwriteExisting || s.ExistingDescription is null,
            });
        }

        _phase = Phase.Review;
        StateHasChanged();
    }

    private void SelectAll()
    {
        foreach (var vm in _vms) vm.Include = true;
    }

    private void SelectNone()
    {
        foreach (var vm in _vms) vm.Include = false;
    }

    private void Apply()
    {
        // Apply the user's edited text (blank text is treated as "don't apply").
        var toApply = _vms
            .Where(v => v.Include && !string.IsNullOrWhiteSpace(v.EditedText))
            .Select(v => v.Source with { SuggestedDescription = v.EditedText.Trim() })
            .ToList();

        // The `with` copies carry the trimmed edits, so each SuggestionVm.Source keeps the AI's
        // original text.
        var applied = AiDocumentationApplier.Apply(Model!, toApply);
        DebugLogService.LogInfo("AiDocs", $"Applied {applied} AI description(s) to the model");
        MudDialog?.Close(DialogResult.Ok(new AiDocApplyResult(applied, null)));
    }

    private void Cancel()
    {
        // Cancelling the token first makes a running GenerateAsync end in its
        // OperationCanceledException branch, which returns without closing the dialog again.
        // Outside generation _cts is null or already finished, so this only closes the dialog.
        _cts?.Cancel();
        MudDialog?.Cancel();
    }

    // ---- helpers ----------------------------------------------------------------------------

    private static string IconFor(AiDocTargetKind kind) => kind switch
    {
        AiDocTargetKind.Table => """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M20 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h15c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 2v3H5V5h15zm-5 14h-5v-9h5v9zM5 10h3v9H5v-9zm12 9v-9h3v9h-3z"/>""",
        AiDocTargetKind.Column => """<rect fill="none" height="24" width="24"/><path d="M3,5v14h18V5H3z M8.33,17H5V7h3.33V17z M13.67,17h-3.33V7h3.33V17z M19,17h-3.33V7H19V17z"/>""",
        AiDocTargetKind.Measure => """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M18 4H6v2l6.5 6L6 18v2h12v-3h-7l5-5-5-5h7V4z"/>""", // MUI Function icon
        _ => """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M8 16h8v2H8zm0-4h8v2H8zm6-10H6c-1.1 0-2 .9-2 2v16c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm4 18H6V4h7v5h5v11z"/>""", // MUI Description icon
    };

    /// <summary>
    /// Columns and measures show their own name, falling back to the table name when ChildName is
    /// null.
    /// </summary>
    private static string DisplayName(AiDocSuggestion s) => s.Kind switch
    {
        AiDocTargetKind.Table => s.TableName,
        _ => s.ChildName ?? s.TableName,
    };

    /// <summary>Outcome handed back to the opener (applied count or an error).</summary>
    public record AiDocApplyResult(int Applied, string? Error);
}
