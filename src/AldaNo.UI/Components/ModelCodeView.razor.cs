/*
 * Renders the active model's definition as text, either TMSL JSON or every TMDL file joined into
 * one string, and rebuilds it when the view mode or the active model's display name changes.
 * Parameter updates and the session's SessionChanged event both lead to GeneratePreview, which
 * replaces one shared cancellation source so that only the newest run writes _content.
 * Serialization runs on a worker thread, and Dispose unsubscribes and cancels pending work.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AnalysisServices.Tabular;
using MudBlazor;
using AldaNo.Core.Models;

namespace AldaNo.UI.Components;

public partial class ModelCodeView : IDisposable
{
    [Inject] private DebugLogService DebugLog { get; set; } = default!;

    [Inject] private ThemeService ThemeService { get; set; } = default!;

    [Inject] private SemanticScript.Core.Completion.IEditorContext EditorContext { get; set; } = default!;
    [Inject] private ModelSessionService SessionService { get; set; } = default!;
    [Inject] private IModelService ModelService { get; set; } = default!;

    /// <summary>
    /// The view mode determines which code format is displayed.
    /// </summary>
    [Parameter]
    public ExplorerViewMode Mode { get; set; }

    private string _content = "";
    /// <summary>
    /// Together with _lastModelId, records what was last rendered; models are told apart only by
    /// DisplayName, so switching to a model with the same display name does not regenerate.
    /// </summary>
    private ExplorerViewMode _lastMode;
    private string? _lastModelId;
    /// <summary>
    /// Owned by this component; each GeneratePreview cancels, disposes and replaces it.
    /// </summary>
    private CancellationTokenSource? _generationCts;

    protected override void OnInitialized()
    {
        SessionService.SessionChanged += OnSessionChanged;
    }

    protected override async Task OnParametersSetAsync()
    {
        var modelId = SessionService.ActiveModel?.DisplayName;
        // On the first call, if Mode equals the enum's default value and no model is open (null
        // equals null), nothing is generated and _content stays empty.
        if (Mode != _lastMode || modelId != _lastModelId)
        {
            _lastMode = Mode;
            _lastModelId = modelId;
            await GeneratePreview();
        }
    }

    /// <summary>
    /// async void because it is an event handler, so the catch logs failures that would otherwise
    /// escape with no caller to observe them.
    /// </summary>
    private async void OnSessionChanged()
    {
        try
        {
        var modelId = SessionService.ActiveModel?.DisplayName;
        if (modelId != _lastModelId)
        {
            _lastModelId = modelId;
            await GeneratePreview();
            // The event is not part of a render cycle, so the re-render is requested through
            // InvokeAsync on the component's dispatcher.
            await InvokeAsync(StateHasChanged);
        }
        }
        catch (Exception ex)
        {
            DebugLog.LogError("ModelCodeView", $"Unhandled error: {ex.Message}", ex.ToString());
        }
    }

    private async Task GeneratePreview()
    {
        // Cancelling the previous token makes any earlier, still-running call discard its result
        // at the IsCancellationRequested checks below.
        _generationCts?.Cancel();
        _generationCts?.Dispose();
        _generationCts = new CancellationTokenSource();
        var ct = _generationCts.Token;

        _content = "";

        var model = SessionService.ActiveModel;
        if (model?.TomModel == null)
        {
            _content = "No model is open.";
            return;
        }

        try
        {
            var content = Mode == ExplorerViewMode.Tmsl
                ? await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    ModelDataSourceFactory.EnsureCloudCredentials(model.TomModel?.Model);
                    ct.ThrowIfCancellationRequested();
                    return JsonSerializer.SerializeDatabase(model.TomModel, new Microsoft.AnalysisServices.Tabular.SerializeOptions
                    {
                        SplitMultilineStrings = true,
                        IncludeRestrictedInformation = true
                    });
                }, ct)
                : await Task.Run(() =>
                {
                    // A random eight-character suffix gives each preview its own folder, so
                    // overlapping runs never read each other's files.
                    var tempDir = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(),
                        $"sme-tmdl-preview-{Guid.NewGuid().ToString("N")[..8]}");
                    try
                    {
                        ct.ThrowIfCancellationRequested();
                        System.IO.Directory.CreateDirectory(tempDir);
                        ModelDataSourceFactory.EnsureCloudCredentials(model.TomModel?.Model);
                        ct.ThrowIfCancellationRequested();
                        TmdlSerializer.SerializeDatabaseToFolder(model.TomModel, tempDir);

                        // Sorting by full path fixes the file order; each file is then written
                        // after a "///" header holding its path relative to the folder, with
                        // backslashes turned into forward slashes and a blank line between files.
                        var tmdlFiles = System.IO.Directory.GetFiles(tempDir, "*", System.IO.SearchOption.AllDirectories)
                            .OrderBy(f => f)
                            .ToList();

                        var combined = new System.Text.StringBuilder();
                        foreach (var file in tmdlFiles)
                        {
                            ct.ThrowIfCancellationRequested();
                            var relativePath = System.IO.Path.GetRelativePath(tempDir, file).Replace('\\', '/');
                            if (combined.Length > 0)
                                combined.AppendLine().AppendLine();
                            combined.AppendLine($"/// {relativePath}");
                            combined.Append(System.IO.File.ReadAllText(file));
                        }

                        return combined.ToString();
                    }
                    finally
                    {
                        // Deletion errors are ignored so that cleanup cannot replace the result or
                        // the real exception.
                        try { System.IO.Directory.Delete(tempDir, true); } catch { }
                    }
                }, ct);

            // A newer call may have cancelled this one after serialization had already finished,
            // so its stale text is dropped.
            if (!ct.IsCancellationRequested)
                _content = content;
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer call — discard
        }
        catch (Exception ex)
        {
            // Failures from superseded runs are neither logged nor shown.
            if (!ct.IsCancellationRequested)
            {
                DebugLog.LogError("ModelCodeView", $"Failed to generate {Mode} preview", ex.Message);
                _content = $"Error generating preview: {ex.Message}";
            }
        }
    }

    public void Dispose()
    {
        SessionService.SessionChanged -= OnSessionChanged;
        // Stops any in-flight generation from writing to the component after it is disposed.
        _generationCts?.Cancel();
        _generationCts?.Dispose();
    }
}
