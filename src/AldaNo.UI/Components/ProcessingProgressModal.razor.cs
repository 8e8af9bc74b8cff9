using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// Modal wrapper for ProcessingProgressIndicator to be displayed during long-running processing operations.
/// </summary>
public partial class ProcessingProgressModal
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;

    [Parameter] public string Title { get; set; } = "Processing";
    [Parameter] public Func<IProgress<ProcessingProgress>, CancellationToken, Task>? ProcessingTask { get; set; }

    private ProcessingProgress _progress = new("Initializing...", [], 0);
    private bool _isRunning = true;
    // True once the inner task fails — either via an exception thrown out of the task itself,
    // or by reporting an error or a step in the Failed state. Kept separate from _wasCancelled so the
    // header can render the matching icon and title even after the work already finished.
    private bool _hasFailed;
    // True once every step has reached a terminal state (Completed, Failed or Skipped), or once
    // the task finished without failing or being cancelled. The header then shows a checkmark
    // instead of the spinner.
    private bool _stepsResolved;
    // True once the task has come to an outcome — whether it completed, was cancelled, or threw.
    // Progress reports are ignored once it flips, so a late report cannot overwrite the final state.
    private bool _taskEnded;
    // True once the token has been signalled. Not _wasCancelled: that flag is only set after the
    // task has been awaited and confirms the work really stopped — the button must react first.
    private bool _cancelRequested;
    private CancellationTokenSource _cts = new();
    // True once the task has been awaited and stopped because of a cancellation.
    private bool _wasCancelled;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && ProcessingTask is not null)
        {
            // Progress<T> posts each report to the context captured here, so a report can still
            // arrive after the awaited task has returned. A successful run yields once so the
            // reports posted before it returned (its last one among them) are shown; the _taskEnded
            // check drops any later ones.
            var progress = new Progress<ProcessingProgress>(p =>
            {
                if (_taskEnded)
                    return;

                _progress = p;
                // Failure is sticky: a later report without an error never clears it.
                _hasFailed = _hasFailed || !string.IsNullOrEmpty(p.ErrorMessage)
                    || p.Steps.Any(s => s.Status == ProcessingStepStatus.Failed);

                // Whether every step has resolved is derived from the progress itself,
                // independently of _hasFailed.
                _stepsResolved = p.Steps.Count > 0
                    && p.Steps.All(s => s.Status is ProcessingStepStatus.Completed
                        or ProcessingStepStatus.Failed
                        or ProcessingStepStatus.Skipped);
                // Not awaited, so the report callback does not wait for the render. The dialog
                // instance is refreshed as well as this component.
                InvokeAsync(() =>
                {
                    StateHasChanged();
                    MudDialog.StateHasChanged();
                });
            });

            try
            {
                await ProcessingTask(progress, _cts.Token);
                await Task.Yield();
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                DebugLogService.LogInfo("Processing", "Processing cancelled by user");
                _wasCancelled = true;

                // The task may have thrown before it could report its own failure, which would
                // leave whatever step happened to be Running stuck showing an indefinite spinner.
                // Mark it cancelled too so no row is left spinning after the user acted on it.
                _taskEnded = true;
                // Only Running steps change. Pending ones stay Pending; for example, [Completed,
                // Running, Pending] becomes [Completed, Skipped "(cancelled)", Pending].
                var cleanedUpSteps = _progress.Steps
                    .Select(s => s.Status == ProcessingStepStatus.Running
                        ? s with { Status = ProcessingStepStatus.Skipped, Description = s.Description + " (cancelled)" }
                        : s)
                    .ToList();
                _progress = new ProcessingProgress("Processing was cancelled", cleanedUpSteps, _progress.PercentComplete);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("Processing", $"Processing failed: {ex.Message}", ex.ToString());
                _hasFailed = true;
                _taskEnded = true;

                // Mark every step that was still in flight (Running or Pending) as Failed so the progress
                // UI no longer shows them in their spinning / "pending" state.
                var cleanedUpSteps = _progress.Steps
                    .Select(s => s.Status is ProcessingStepStatus.Running or ProcessingStepStatus.Pending
                        ? s with { Status = ProcessingStepStatus.Failed, ErrorMessage = ex.Message }
                        : s)
                    .ToList();
                _progress = new ProcessingProgress(
                    "Processing failed",
                    cleanedUpSteps,
                    _progress.PercentComplete,
                    ex.Message);
            }
            finally
            {
                // Repeated here so the success path, which sets it nowhere else, also stops late
                // reports.
                _taskEnded = true;

                // Runs for every outcome, so the modal never stays in its running state.
                await InvokeAsync(() =>
                {
                    // On success the header shows the checkmark even if some steps never reported
                    // a terminal status.
                    if (!_hasFailed && !_wasCancelled)
                        _stepsResolved = true;
                    _isRunning = false;
                    StateHasChanged();
                    MudDialog.StateHasChanged();
                });
            }
        }
    }

    private void CancelProcessing()
    {
        // Click acknowledgement only. _wasCancelled is set once the task has been
        // awaited and confirmed it stopped.
        _cancelRequested = true;
        _cts.Cancel();
    }

    private void Close()
    {
        // The final progress is returned for every outcome, so the caller must inspect its steps
        // and error to tell success from failure.
        MudDialog.Close(DialogResult.Ok(_progress));
    }
}
