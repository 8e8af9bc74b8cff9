/*
 * Computes and shows a health view of a tabular model, either the working model in the session or
 * a model loaded from a configured environment. Session changes refresh the environment list and
 * can schedule a debounced recompute. ComputeAsync loads the model, gathers statistics, validates
 * the source schema for environment sources, runs the best-practice analysis, then appends
 * source-schema findings and AI findings cached earlier this session. Results live in shared
 * fields (_stats, _report, _sourceValidation, _error) that the view builders read, and actions
 * such as rule toggles, auto-fixes and AI descriptions either reanalyze the existing stats or
 * recompute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using AldaNo.Core.Models;
using FieldType = AldaNo.Core.Models.FieldType;
using AldaNo.Core.Services;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

public partial class ModelHealthDashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// True only when the computed state belongs to the model that is active now. _stateModelId is
    /// set in ComputeAsync, so after the user switches models, Export refuses to write stats
    /// computed for the previous one.
    /// </summary>
    private bool StateMatchesActive =>
        _stateModelId != null && SessionService.ActiveModel?.Id == _stateModelId;

    private void ToggleFindingGroup(string key)
    {
        // Remove returns false when the key is absent, so a single call either collapses an
        // expanded group or expands a collapsed one.
        if (!_expandedFindingGroups.Remove(key)) _expandedFindingGroups.Add(key);
    }

    // ── Lifecycle ──

    protected override void OnInitialized()
    {
        // Keeps a reference to the live settings object; ToggleRule edits DisabledRuleIds on it
        // directly before saving.
        _settings = SettingsService.Settings.ModelHealth;
        SessionService.SessionChanged += OnSessionChanged;
        LoadEnvironments();
        // Fire-and-forget start; ComputeAsync catches its own exceptions and reports them through
        // _error.
        if (_settings.AutoComputeOnOpen && SessionService.ActiveModel != null)
            _ = ComputeAsync(false);
    }

    private void LoadEnvironments()
    {
        _environmentNames = new List<string>();
        var model = SessionService.ActiveModel;
        if (model != null)
        {
            var set = EnvironmentService.GetEnvironments(model);
            if (set != null)
                _environmentNames = set.Profiles.Select(p => p.Name).ToList();
        }
        // If the selected environment has been removed from the profiles, fall back to the working
        // model so later computes do not try to resolve a name that no longer exists.
        if (_source != WorkingModelSource && !_environmentNames.Contains(_source))
            _source = WorkingModelSource;
    }

    private void OnSessionChanged()
    {
        LoadEnvironments();
        // Only the working-model source refreshes on session changes; an environment source is
        // reloaded only by an explicit compute.
        if (_source == WorkingModelSource && _settings.AutoComputeOnOpen)
        {
            // Each session change cancels the pending one-shot timer (period Infinite) and starts
            // a new one, so a burst of changes yields a single compute 500 ms after the last. The
            // timer fires on a pool thread, hence InvokeAsync to run on the renderer's context.
            _debounce?.Dispose();
            _debounce = new Timer(_ => InvokeAsync(() => ComputeAsync(false)), null, 500, Timeout.Infinite);
        }
        // The session event may be raised off the render thread, so the re-render is marshalled
        // through InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    // ── Source switching ──

    private async Task OnSourceChanged(string source)
    {
        // Results are cleared first so the previous source's numbers are never shown under the new
        // source.
        _source = source;
        _stats = null;
        _report = null;
        _sourceValidation = null;
        _error = null;
        await ComputeAsync(manual: true);
    }

    // ── Compute ──

    private async Task ComputeAsync(bool manual, bool runAi = false)
    {
        // Reentrancy guard: a second compute while one is awaiting (environment load, schema
        // validation) is dropped, not queued, so a debounced refresh arriving mid-compute is lost.
        // A source switch mid-compute is picked up by the running compute once it finishes.
        if (_isComputing) return;
        _isComputing = true;
        // Snapshot of the source at entry; comparing it with _source after each await detects a
        // switch made while this compute was waiting.
        var source = _source;
        _error = null;
        StateHasChanged();

        try
        {
            var model = SessionService.ActiveModel;
            TabularModelHandler tom;
            string label;

            if (_source == WorkingModelSource)
            {
                tom = model?.TomModel;
                // Without a loaded tabular model there is nothing to analyze, so the old stats and
                // report are cleared rather than left showing.
                if (tom?.Model == null)
                {
                    _error = "Open a model to analyze model health.";
                    _stats = null; _report = null;
                    return;
                }
                // model cannot be null here because tom came from model?.TomModel and was checked
                // above.
                label = model!.DisplayName;
            }
            else
            {
                var env = EnvironmentService.TryResolve(model!, _source);
                if (env == null)
                {
                    _error = $"Environment '{_source}' is no longer configured.";
                    _stats = null; _report = null;
                    return;
                }
                // _error doubles as a progress line while the environment connection and schema
                // validation run, and is reset to null once each step completes.
                _error = $"Connecting to {env.WorkspaceUrl}…";
                StateHasChanged();
                tom = await TabularModelHandler.LoadFromTargetAsync(env, _source);
                // A source switch during the load abandons this result; the finally block sees the
                // mismatch and computes the new source.
                if (_source != source) return;
                label = $"{DatasetResolver.ResolveCatalog(env)}  ({_source})";
                _error = null;
            }

            _stats = ModelAnalyzerService.Analyze(tom);
            // Records which model the stats came from, read by StateMatchesActive.
            _stateModelId = SessionService.ActiveModel?.Id;

            // Reset filters + group expansion on each new compute — each expanded group
            // triggers a TableAutoSizer (~1 MB of per-row ResizeObserver markup); we only
            // keep <FilterPanel>s mounted when the group is already relevant.
            _findingFilters = new();
            _tableFilters = new();
            _expandedFindingGroups.Clear();

            // Source validation (Dataset API $metadata) — only for a connected source
            _sourceValidation = null;
            if (_source != WorkingModelSource)
            {
                _error = "Validating source schema…";
                StateHasChanged();
                // No cancellation token is passed, so a switch during validation is handled by the
                // source check that follows instead.
                _sourceValidation = await RunSourceSchemaValidationAsync(model!, default);
                if (_source != source)
                {
                    // The stats were computed for the old source, so everything is dropped before
                    // the finally block recomputes.
                    _stats = null; _report = null; _sourceValidation = null;
                    return;
                }
                _error = null;
            }

            var opts = new BpaOptions(
                IncludeAiChecks: false,
                SkipInfo: _settings.SkipInfo,
                SkipSuggestions: _settings.SkipSuggestions,
                DisabledRuleIds: _settings.DisabledRuleIds);

            _report = BpaService.Analyze(_stats,
                tom.Model ?? model?.TomModel?.Model,   // need actual model object for BPA
                opts,
                _settings.Weights,
                _settings.GrainMismatchThresholdPercent,
                _settings.QualityWeights,
                sourceSchemaHealth: SourceSchemaHealthOrNull());
            // Order matters: BPA builds the report, then source-schema findings and cached AI
            // findings are appended, each by replacing _report with a copy carrying the longer
            // list.
            AppendSourceSchemaFindings();

            // Seed AI findings generated earlier this session (tokens precious — never
            // re-run the model for findings already produced this session).
            if (model != null)
                MergeCachedAiFindings(model, ProjectService.ActiveProject?.FolderPath);

            // AI checks run ONLY on explicit click — a plain Compute/refresh must
            // not burn tokens. Cached results are merged above.

            StateHasChanged();
        }
        catch (Exception ex)
        {
            // Results from earlier steps are left in place; only the error message is shown.
            _error = ex.Message;
            DebugLogService.LogError("ModelHealth", $"Compute failed: {ex.Message}", ex.ToString());
            StateHasChanged();
        }
        finally
        {
            // The flag must be cleared before the recursive call, otherwise the reentrancy guard
            // would drop it. Example: the user switches to environment B while A loads;
            // OnSourceChanged's compute is dropped by the guard, A's compute returns at the source
            // check, and this line then computes B.
            _isComputing = false;
            if (_source != source) await ComputeAsync(manual: true);
        }
    }

    // ── Settings + re-analyze ──

    private void SaveSettingsAndReanalyze()
    {
        SettingsService.SaveAsync();
        // Nothing has been computed yet, so the changed settings take effect on the next compute.
        if (_stats == null) return;

        // An environment model is not kept after ComputeAsync, so only the stats and cached source
        // validation are reanalyzed, with a null model object; nothing is reloaded.
        var model = _source == WorkingModelSource ? SessionService.ActiveModel?.TomModel?.Model : null;
        var opts = new BpaOptions(IncludeAiChecks: false,
            SkipInfo: _settings.SkipInfo,
            SkipSuggestions: _settings.SkipSuggestions,
            DisabledRuleIds: _settings.DisabledRuleIds);
        _report = BpaService.Analyze(_stats, model, opts, _settings.Weights,
            _settings.GrainMismatchThresholdPercent, _settings.QualityWeights,
            sourceSchemaHealth: SourceSchemaHealthOrNull());
        AppendSourceSchemaFindings();
        var active = SessionService.ActiveModel;
        if (active != null)
            MergeCachedAiFindings(active, ProjectService.ActiveProject?.FolderPath);
        StateHasChanged();
    }

    // ── AI findings (cached — tokens are precious, not re-run per session) ──

    private static string ModelCacheKey(OpenModelState model, string projectFolder)
    {
        // Models without a file path are keyed by display name. File-backed models inside a
        // project get a project-relative key with forward slashes, e.g. project folder C:\proj and
        // file C:\proj\models\Sales.bim give "models/Sales.bim"; if GetRelativePath throws, the
        // full path is used.
        var p = model.FilePath;
        if (string.IsNullOrEmpty(p)) return model.DisplayName;
        if (!string.IsNullOrEmpty(projectFolder))
        {
            try { return System.IO.Path.GetRelativePath(projectFolder, p).Replace('\\', '/'); }
            catch { /* fall through */ }
        }
        return p;
    }

    private void MergeCachedAiFindings(OpenModelState model, string? projectFolder)
    {
        if (_report == null) return;
        // The cache lookup includes the source name, so AI findings for the working model and for
        // each environment are kept apart.
        var cached = AiCache.GetActiveFindings(projectFolder, ModelCacheKey(model, projectFolder), _source);
        if (cached.Count == 0) return;
        // IncludedAiChecks is raised only when cached findings were actually merged.
        _report = _report with
        {
            Findings = _report.Findings.Concat(cached).ToList(),
            IncludedAiChecks = true
        };
    }

    /// <summary>
    /// Null whenever no validation result exists, which always holds for the working-model source.
    /// </summary>
    private double? SourceSchemaHealthOrNull() =>
        _sourceValidation != null
            ? BestPracticeAnalyzerService.SourceSchemaHealth(_sourceValidation)
            : null;

    private Task<PublishValidationResult?> RunSourceSchemaValidationAsync(OpenModelState model, CancellationToken ct) =>
        ValidateModelAgainstSourceObjectsAsync(model, ct);

    private void AppendSourceSchemaFindings()
    {
        if (_report == null || _sourceValidation == null) return;
        // Source-schema findings are added outside the BPA rules, so the disabled-rule list is
        // checked here, ignoring case, to let the user switch them off.
        if (_settings.DisabledRuleIds.Contains("SOURCE_SCHEMA_MISMATCH",
                StringComparer.OrdinalIgnoreCase)) return;

        var findings = BestPracticeAnalyzerService.MapSourceSchemaFindings(_sourceValidation, out _);
        if (findings.Count == 0) return;

        _report = _report with
        {
            Findings = _report.Findings.Concat(findings).ToList()
        };
    }

    private void ResolveAiFinding(BpaFinding finding)
    {
        var model = SessionService.ActiveModel;
        if (model == null) return;
        var project = ProjectService.ActiveProject?.FolderPath;
        // Recording the resolution in the cache is what stops later merges from bringing the
        // finding back; the next line only updates the report on screen.
        AiCache.Resolve(project, ModelCacheKey(model, project), _source, finding);
        _report = _report with { Findings = _report.Findings.Where(f => f != finding).ToList() };
        FeatureTracker.TrackFeature("health-resolve-ai-finding");
        Notifications.Add("Finding resolved.", Severity.Success);
    }

    // ── Actions ──

    private void ToggleRule(string ruleId, bool enabled)
    {
        // Enabling removes the id; disabling adds it only if absent, so the list holds no
        // duplicates. Either way the stats are reanalyzed with the new rule set without reloading
        // the model.
        if (enabled) _settings.DisabledRuleIds.Remove(ruleId);
        else if (!_settings.DisabledRuleIds.Contains(ruleId)) _settings.DisabledRuleIds.Add(ruleId);
        SaveSettingsAndReanalyze();
    }

    private async Task AutoFix(BpaFinding finding)
    {
        var model = SessionService.ActiveModel;
        if (model == null) return;
        // Fixes edit the session's model, which is what the working-model source analyzes; an
        // environment analysis would not reflect them.
        if (_source != WorkingModelSource)
        {
            Notifications.Add("Fixes apply to the Working Model — switch the source to Working Model first.",
                Severity.Warning);
            return;
        }
        // This fix deletes a relationship, so it asks first; the dialog returns a nullable bool
        // and only an explicit true proceeds.
        if (finding.RuleId == "STR004")
        {
            var confirm = await DialogService.ShowMessageBoxAsync("Delete Relationship",
                "Delete the unused inactive relationship?\n\n" + finding.ObjectPath,
                yesText: "Delete", cancelText: "Cancel");
            if (confirm != true) return;
        }
        var ok = await BpaService.AutoFixAsync(model, finding);
        if (ok)
        {
            FeatureTracker.TrackFeature("health-autofix-" + finding.RuleId.ToLowerInvariant());
            Notifications.Add("Fixed: " + finding.Name, Severity.Success);
            // Recomputes so the report reflects the fixed model.
            await ComputeAsync(false);
        }
        else
        {
            Notifications.Add("Could not apply the fix — the object may have changed.", Severity.Warning);
        }
    }

    private void GoTo(string objectPath)
    {
        var model = SessionService.ActiveModel;
        if (model == null || string.IsNullOrEmpty(objectPath)) return;
        // Setting the path and the new-object flag, switching the explorer to TMDL view and
        // notifying the session lets the explorer open the object. The notification also reaches
        // OnSessionChanged here, which may schedule a debounced recompute.
        model.ActiveObjectPath = objectPath;
        model.IsNewActiveObject = true;
        UIState.SetExplorerViewMode(ExplorerViewMode.TmdlView);
        SessionService.NotifySessionChanged();
    }

    private async Task GenerateDescriptions()
    {
        // Skipped while a compute is running, so the dialog does not open mid-analysis.
        if (_isComputing) return;
        FeatureTracker.TrackFeature("health-generate-descriptions");

        if (_source != WorkingModelSource)
        {
            Notifications.Add(
                "Descriptions apply to the Working Model — switch the source to Working Model first.",
                Severity.Warning);
            return;
        }
        var active = SessionService.ActiveModel;
        var model = active?.TomModel?.Model;
        if (active == null || model == null) return;

        var parameters = new DialogParameters<AiDocumentationDialog>
        {
            { x => x.Model, model }
        };

        var options = new DialogOptions
        {
            MaxWidth = MaxWidth.Medium,
            FullWidth = true
        };

        var dialog = await DialogService.ShowAsync<AiDocumentationDialog>("Document Model with AI", parameters, options);
        var result = await dialog.Result;

        // Only a dialog that was not cancelled and returned an apply result is handled; any other
        // outcome does nothing.
        if (result?.Canceled == false && result.Data is AiDocumentationDialog.AiDocApplyResult applyResult)
        {
            if (applyResult.Error != null)
            {
                Notifications.Add(applyResult.Error, Severity.Error);
            }
            else if (applyResult.Applied != 0)
            {
                try
                {
                    // A model with a file path is saved to disk and marked clean; a model without
                    // one is marked dirty so its changes are kept for publishing.
                    if (!string.IsNullOrEmpty(active.FilePath))
                    {
                        // Local file model: write to disk now.
                        await ModelService.SaveAsync(active);
                        SessionService.MarkDirty(active.Id, false);
                    }
                    else
                    {
                        // Source-backed model: leave it dirty for publishing.
                        SessionService.MarkDirty(active.Id, true);
                    }
                    SessionService.NotifySessionChanged();
                    Notifications.Add($"Applied {applyResult.Applied} AI description(s)", Severity.Success);
                }
                catch (Exception ex)
                {
                    DebugLogService.LogError("AiDocs", $"Saving AI descriptions failed: {ex.Message}", ex.ToString());
                    Notifications.Add(
                        $"Applied {applyResult.Applied} description(s), but saving to disk failed: {ex.Message}",
                        Severity.Warning);
                }
                // Recomputes even when saving failed, since the descriptions were applied to the
                // model in memory.
                await ComputeAsync(false);
            }
            else
            {
                Notifications.Add("No descriptions were applied", Severity.Info);
            }
        }
    }

    // ── Ontology tie-ins ──

    // Open the linked ontology and switch to the ontology activity.
    private async Task OpenOntology(OntologyMembership o)
    {
        try
        {
            await OntologySession.OpenAsync(o.FilePath);
            UIState.ShowActivity(ActivityType.Ontology);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("ModelHealth", $"Open ontology failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Could not open '{o.OntologyName}': {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Switch to the ontology activity and point the user to its Relationships section
    /// to add a relationship for the given date table.
    /// </summary>
    private void AddToOntology(string dateTable)
    {
        // Only navigates and shows a hint; the ontology itself is not changed here.
        UIState.ShowActivity(ActivityType.Ontology);
        Notifications.Add($"Add a relationship for '{dateTable}' in the ontology's Relationships section.",
            Severity.Info);
    }

    private async Task Export(string ext)
    {
        // Export needs stats that belong to the active model.
        if (_stats == null || !StateMatchesActive) return;
        try
        {
            var bytes = ext == ".ods"
                ? await HealthXlsx.ExportOdsAsync(_stats, _report, _settings.QualityWeights, _settings.Weights)
                : await HealthXlsx.ExportXlsxAsync(_stats, _report, _settings.QualityWeights, _settings.Weights);
            // The name combines the model's display name, a local timestamp in yyyyMMdd_HHmmss
            // form and the chosen extension.
            var filename = $"{SessionService.ActiveModel?.DisplayName}_Model_Health_{DateTime.Now:yyyyMMdd_HHmmss}{ext}";
            var mime = ext == ".ods"
                ? "application/vnd.oasis.opendocument.spreadsheet"
                : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            // The bytes cross to JavaScript as a Base64 string for the browser download helper.
            await JSRuntime.InvokeVoidAsync("downloadFile", filename, mime, Convert.ToBase64String(bytes));
            FeatureTracker.TrackFeature(ext == ".ods" ? "health-export-ods" : "health-export-xlsx");
            Notifications.Add($"Exported {filename}", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("ModelHealth", $"Export failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Export failed: {ex.Message}", Severity.Error);
        }
    }

    // ── View builders ──

    private IEnumerable<TableStats> VisibleTableStats()
    {
        // Hidden tables are dropped unless the toggle is on. Tables with no score sort as 2.0,
        // placing them after any table scoring below 2.
        var all = _stats?.Tables ?? Array.Empty<TableStats>();
        var filtered = _showHiddenTables ? all : all.Where(t => !t.IsHidden);
        // Worst score first → easy to triage.
        return filtered.OrderBy(t => TableScore(t) ?? 2.0);
    }

    private void OnTableRowClick(DataGridRowClickEventArgs<TableStats> args)
    {
        // Clicking the expanded row collapses it; clicking another row moves the expansion there.
        _expandedTable = _expandedTable == args.Item.TableName ? null : args.Item.TableName;
    }

    private IEnumerable<BpaFinding> FilteredFindings()
    {
        IEnumerable<BpaFinding> items = _report?.Findings ?? Array.Empty<BpaFinding>();
        // Severity and category are matched by their enum names as strings; "All" turns that
        // filter off.
        if (_findingSeverity != "All") items = items.Where(x => x.Severity.ToString() == _findingSeverity);
        if (_findingCategory != "All") items = items.Where(x => x.Category.ToString() == _findingCategory);
        // A whitespace-only search is ignored; otherwise name, detail and object path are searched
        // ignoring case.
        if (!string.IsNullOrWhiteSpace(_findingSearch))
            items = items.Where(x =>
                x.Name.Contains(_findingSearch, StringComparison.OrdinalIgnoreCase) ||
                x.Detail.Contains(_findingSearch, StringComparison.OrdinalIgnoreCase) ||
                x.ObjectPath.Contains(_findingSearch, StringComparison.OrdinalIgnoreCase));
        return items;
    }

    private double? TableScore(TableStats t) =>
        _stats != null
            ? BestPracticeAnalyzerService.ComputeTableScore(_stats, t, _settings.Weights)
            : null;

    /// <summary>
    /// With no stats the measure total is passed as 0.
    /// </summary>
    private double? TableQuality(TableStats t) =>
        BestPracticeAnalyzerService.ComputeTableQualityScore(t, _settings.QualityWeights, _stats?.TotalMeasures ?? 0);

    // Condensed per-factor breakdown; an empty factor set yields an explanatory message.
    private string TableQualityTooltip(TableStats t)
    {
        // Each factor value is a fraction shown as a whole percent, e.g. 0.756 becomes "76%",
        // joined with a middle-dot separator.
        var factors = BestPracticeAnalyzerService.TableQualityFactors(t, _settings.QualityWeights, _stats?.TotalMeasures ?? 0);
        return factors.Count > 0
            ? string.Join("  ·  ", factors.Select(f => $"{f.Name}: {f.Value * 100:0}%"))
            : "No quality factors apply to this table (no measures, no visible columns).";
    }

    private string TableAiTooltip(TableStats t)
    {
        // No stats means no tooltip text.
        if (_stats == null) return "";
        var factors = BestPracticeAnalyzerService.TableAiFactors(_stats, t, _settings.Weights);
        return factors.Count > 0
            ? string.Join("  ·  ", factors.Select(f => $"{f.Name}: {f.Value * 100:0}%"))
            : "No AI-readiness factors apply to this table (no visible fields, no relationships).";
    }

    /// <summary>
    /// Null factors render nothing. Otherwise a small menu button opens a breakdown with one row
    /// per factor, e.g. Value 0.8, WeightPercent 25 and Points 20 render "80% × 25 = 20 pts", then
    /// a row summing Points over 100. Click propagation is stopped on both the anchor and the menu
    /// content so opening it does not trigger OnTableRowClick.
    /// </summary>
    private RenderFragment? ScoreBreakdown(IReadOnlyList<ScoreFactor>? factors) => factors == null ? null : builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddEventStopPropagationAttribute(1, "onclick", true);
        builder.AddAttribute(2, "class", "mh-breakdown-anchor");
        builder.OpenComponent<MudMenu>(3);
        builder.AddComponentParameter(4, "Icon",
            "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>");
        builder.AddComponentParameter(5, "Size", Size.Small);
        builder.AddComponentParameter(6, "Dense", true);
        builder.AddComponentParameter(7, "AnchorOrigin", (Origin?)Origin.BottomLeft);
        builder.AddComponentParameter(8, "TransformOrigin", Origin.TopLeft);
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(10, "div");
            content.AddAttribute(11, "class", "mh-breakdown");
            content.AddEventStopPropagationAttribute(12, "onclick", true);
            content.AddMarkupContent(13, "<div class=\"mh-breakdown-title\">How this score is computed</div>");
            // The sequence numbers repeat on each loop pass, as the render tree expects for
            // content emitted in a loop.
            foreach (var f in factors)
            {
                content.OpenElement(14, "div");
                content.AddAttribute(15, "class", "mh-breakdown-row");
                content.OpenElement(16, "span");
                content.AddAttribute(17, "class", "mh-breakdown-name");
                content.AddContent(18, f.Name);
                content.CloseElement();
                content.OpenElement(19, "span");
                content.AddAttribute(20, "class", "mh-breakdown-math");
                content.AddContent(21, (f.Value * 100).ToString("0"));
                content.AddMarkupContent(22, "% × ");
                content.AddContent(23, f.WeightPercent);
                content.AddContent(24, " = ");
                content.OpenElement(25, "b");
                content.AddContent(26, f.Points.ToString("0.#"));
                content.CloseElement();
                content.AddContent(27, " pts");
                content.CloseElement();
                content.CloseElement();
            }
            content.OpenElement(28, "div");
            content.AddAttribute(29, "class", "mh-breakdown-row mh-breakdown-total");
            content.AddMarkupContent(30, "<span class=\"mh-breakdown-name\">Total</span>");
            content.OpenElement(31, "span");
            content.AddAttribute(32, "class", "mh-breakdown-math");
            content.OpenElement(33, "b");
            content.AddContent(34, factors.Sum(f => f.Points).ToString("0.#"));
            content.CloseElement();
            content.AddContent(35, " / 100 pts");
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(36, "<div class=\"mh-breakdown-hint\">Each factor is the model's coverage (0–100%) × its weight. Weights are configurable in Settings → Modeling → Model Health.</div>");
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    };

    // ── Small helpers ──

    private static string FieldPath(string table, FieldStats f) =>
        f.FieldType == FieldType.Measure
            ? $"Tables/{table}/Measures/{f.FieldName}"
            : $"Tables/{table}/Columns/{f.FieldName}";

    /// <summary>
    /// Counts tables, columns and measures on each side and ignores other object types. Example:
    /// one local-only table and two local-only columns, with nothing environment-only, give " 1
    /// table and 2 columns exist locally but are not published."; two empty lists give "".
    /// </summary>
    private static string DriftSummary(List<SchemaDriftItem> localOnly, List<SchemaDriftItem> envOnly)
    {
        static string Part(List<SchemaDriftItem> items, string suffix)
        {
            int tables = items.Count(i => i.ObjectType == "Table");
            int measures = items.Count(i => i.ObjectType == "Measure");
            int columns = items.Count(i => i.ObjectType == "Column");
            var segs = new List<string>();
            if (tables > 0) segs.Add($"{tables} table{(tables == 1 ? "" : "s")}");
            if (columns > 0) segs.Add($"{columns} column{(columns == 1 ? "" : "s")}");
            if (measures > 0) segs.Add($"{measures} measure{(measures == 1 ? "" : "s")}");
            return segs.Count == 0 ? "" : $" {string.Join(" and ", segs)} {suffix}.";
        }

        return Part(localOnly, "exist locally but are not published") +
               Part(envOnly, "exist only in the environment");
    }

    /// <summary>
    /// Integer division truncates, so 2 of 3 gives "66%"; a zero total reads as "100%".
    /// </summary>
    private static string Pct(int have, int total) =>
        total > 0 ? $"{have * 100 / total}%" : "100%";

    /// <summary>
    /// A Many end shows "*"; any other cardinality shows "1".
    /// </summary>
    private static string Card(RelationshipEndCardinality c) => c == RelationshipEndCardinality.Many ? "*" : "1";

    /// <summary>
    /// Under 90 seconds shows seconds, under 90 minutes shows minutes, otherwise hours; 100 seconds
    /// shows "1m ago" and 2 hours shows "2h ago".
    /// </summary>
    private static string RelativeTime(DateTime utc)
    {
        var span = DateTime.UtcNow - utc;
        if (span.TotalSeconds < 90) return $"{(int)span.TotalSeconds}s ago";
        if (span.TotalMinutes < 90) return $"{(int)span.TotalMinutes}m ago";
        return $"{(int)span.TotalHours}h ago";
    }

    /// <summary>
    /// A null tier and any tier not listed fall through to the red class.
    /// </summary>
    private static string TierClass(AiReadinessTier? tier) => tier switch
    {
        AiReadinessTier.Excellent => "mh-tier-green",
        AiReadinessTier.Good => "mh-tier-amber",
        AiReadinessTier.NeedsWork => "mh-tier-orange",
        _ => "mh-tier-red"
    };

    /// <summary>
    /// A null tier and any tier not listed are labelled "Poor", matching the red class from
    /// TierClass.
    /// </summary>
    private static string QualityLabel(AiReadinessTier? tier) => tier switch
    {
        AiReadinessTier.Excellent => "Excellent",
        AiReadinessTier.Good => "Good",
        AiReadinessTier.NeedsWork => "Needs Work",
        _ => "Poor"
    };
}
