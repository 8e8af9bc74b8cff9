using Microsoft.Extensions.Logging;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Holds the open models in the order they were added; the last one is the fallback when the active
/// model is closed. Nothing here locks, so callers must not mutate it from several threads at once.
/// </summary>
public class ModelSessionService
{
    private readonly ILogger<ModelSessionService> _logger;
    private readonly ISettingsService _settingsService;
    private readonly List<OpenModelState> _openModels = new();

    public ModelSessionService(ILogger<ModelSessionService> logger, ISettingsService settingsService)
    {
        _logger = logger;
        _settingsService = settingsService;
    }

    public IReadOnlyList<OpenModelState> OpenModels => _openModels.AsReadOnly();

    /// <summary>
    /// Returns true if any currently-open model contains a table, column, measure or hierarchy
    /// with the supplied name. Snapshots the list before walking and suppresses
    /// "Collection was modified" InvalidOperationExceptions raised while the TOM
    /// collections are being enumerated.
    /// </summary>
    public bool IsObjectNameInOpenModels(string name)
    {
        try
        {
            // ToArray copies the list first, so an add or close of a model during the walk cannot
            // break the outer loop; only changes inside the TOM collections can still throw.
            foreach (var m in _openModels.ToArray())
            {
                var tom = m.TomModel?.Model;
                if (tom == null) continue;
                foreach (Microsoft.AnalysisServices.Tabular.Table t in tom.Tables)
                {
                    // Names match ignoring case, so "Sales" and "SALES" count as the same name; a
                    // null name finds nothing.
                    if (string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
                    if (t.Columns.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))) return true;
                    if (t.Measures.Any(mm => string.Equals(mm.Name, name, StringComparison.OrdinalIgnoreCase))) return true;
                    if (t.Hierarchies.Any(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase))) return true;
                }
            }
        }
        catch (InvalidOperationException)
        {
            // Collection modified mid-walk; treat the name as not found.
        }
        return false;
    }

    public OpenModelState? ActiveModel { get; private set; }

    public event Action? SessionChanged;
    public event Action<OpenModelState>? ModelAdded;
    public event Action<OpenModelState>? ModelOpenedByUser;
    public event Action<OpenModelState>? ModelClosing;
    /// <summary>
    /// Fires when a measure expression has been saved. Provides the table + measure name.
    /// </summary>
    public event Action<string /*tableName*/, string /*measureName*/>? MeasureExpressionSaved;

    public void NotifyMeasureExpressionSaved(string tableName, string measureName)
        => MeasureExpressionSaved?.Invoke(tableName, measureName);

    /// <param name="userInitiated">
    /// True when the user explicitly opened this model; fires ModelOpenedByUser.
    /// False for system-initiated opens.
    /// </param>
    public void AddModel(OpenModelState model, bool userInitiated = true)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Checking the id comes before the path check, so re-adding the same instance only logs a
        // warning and raises no events.
        if (_openModels.Any(m => m.Id == model.Id))
        {
            _logger.LogWarning("Model with ID {ModelId} is already open", model.Id);
            return;
        }

        // Check if a model with the same file path is already open
        if (!string.IsNullOrEmpty(model.FilePath))
        {
            // Paths match ignoring case, so "C:\A.bim" and "c:\a.bim" count as one file; models
            // with no path never match each other.
            var existingModel = _openModels.FirstOrDefault(m =>
                !string.IsNullOrEmpty(m.FilePath) &&
                string.Equals(m.FilePath, model.FilePath, StringComparison.OrdinalIgnoreCase));

            if (existingModel != null)
            {
                _logger.LogInformation("Model at path {FilePath} is already open, switching to it", model.FilePath);
                // This switches to the copy already open and drops the new instance, so ModelAdded
                // does not fire and no saved expansion state is loaded into it.
                ActiveModel = existingModel;
                SessionChanged?.Invoke();
                if (userInitiated) ModelOpenedByUser?.Invoke(existingModel);
                return;
            }

            // Load expansion state from settings
            LoadTreeExpansionState(model);
        }

        // The model is added and made active before any event fires, so handlers see it in
        // OpenModels and as ActiveModel.
        _openModels.Add(model);
        ActiveModel = model;
        _logger.LogInformation("Added model {DisplayName} with ID {ModelId}", model.DisplayName, model.Id);
        SessionChanged?.Invoke();
        ModelAdded?.Invoke(model);
        if (userInitiated) ModelOpenedByUser?.Invoke(model);
    }

    public bool IsModelOpenByPath(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return false;

        return _openModels.Any(m =>
            !string.IsNullOrEmpty(m.FilePath) &&
            string.Equals(m.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
    }

    public OpenModelState? GetModelByPath(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return null;

        return _openModels.FirstOrDefault(m =>
            !string.IsNullOrEmpty(m.FilePath) &&
            string.Equals(m.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
    }

    public void SetActiveModel(Guid id)
    {
        var model = _openModels.FirstOrDefault(m => m.Id == id);
        if (model == null)
        {
            _logger.LogWarning("Cannot set active model: Model with ID {ModelId} not found", id);
            return;
        }

        ActiveModel = model;
        _logger.LogDebug("Set active model to {DisplayName} with ID {ModelId}", model.DisplayName, model.Id);
        SessionChanged?.Invoke();
    }

    public void CloseModel(Guid id)
    {
        var model = _openModels.FirstOrDefault(m => m.Id == id);
        if (model == null)
        {
            _logger.LogWarning("Cannot close model: Model with ID {ModelId} not found", id);
            return;
        }

        // ModelClosing fires while the model is still in the list and still active, so handlers
        // can read its state before it goes.
        ModelClosing?.Invoke(model);

        // Save expansion state before closing
        SaveTreeExpansionState(model);

        _openModels.Remove(model);
        _logger.LogInformation("Closed model {DisplayName} with ID {ModelId}", model.DisplayName, model.Id);

        if (ActiveModel?.Id == id)
        {
            // Picks the most recently added model that is still open; it is null once the list is
            // empty.
            ActiveModel = _openModels.LastOrDefault();
        }

        SessionChanged?.Invoke();
    }

    /// <summary>
    /// Replaces the open model with the given id by <paramref name="replacement"/> at the same
    /// position in the list, carrying over its tree expansion state. If the replaced model was
    /// active, the replacement becomes active.
    /// </summary>
    /// <returns>True if the swap succeeded; false if the host id wasn't found.</returns>
    public bool ReplaceModel(Guid id, OpenModelState replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        var idx = _openModels.FindIndex(m => m.Id == id);
        if (idx < 0)
        {
            _logger.LogWarning("Cannot replace model: Model with ID {ModelId} not found", id);
            return false;
        }

        // Preserve expansion state.
        replacement.ExpandedNodes = new HashSet<string>(_openModels[idx].ExpandedNodes);
        // The model keeps its place in the list, so tab order stays the same; ModelAdded and
        // ModelClosing are not raised.
        _openModels[idx] = replacement;

        if (ActiveModel?.Id == id)
            ActiveModel = replacement;

        _logger.LogInformation("Replaced model {DisplayName} ({OldId} → {NewId})", replacement.DisplayName, id, replacement.Id);
        SessionChanged?.Invoke();
        return true;
    }

    public void MarkDirty(Guid id, bool isDirty = true)
    {
        var model = _openModels.FirstOrDefault(m => m.Id == id);
        if (model == null)
        {
            _logger.LogWarning("Cannot mark dirty: Model with ID {ModelId} not found", id);
            return;
        }

        // SessionChanged fires only when the flag really changes, so setting the same value twice
        // raises nothing.
        if (model.IsDirty != isDirty)
        {
            model.IsDirty = isDirty;
            _logger.LogDebug("Model {DisplayName} dirty state changed to {IsDirty}", model.DisplayName, isDirty);
            SessionChanged?.Invoke();
        }
    }

    public void NotifyObjectRenamed()
    {
        NotifySessionChanged();
    }

    /// <summary>
    /// Raises SessionChanged without changing any state, so bound UI repaints.
    /// </summary>
    public void NotifySessionChanged()
    {
        SessionChanged?.Invoke();
    }

    /// <summary>
    /// Repoints an open <see cref="OpenModelState"/> at a new file path on disk
    /// and display name, moving its saved tree expansion state to the new path.
    /// </summary>
    public bool UpdateModelPath(string oldFilePath, string newFilePath, string newDisplayName)
    {
        var model = _openModels.FirstOrDefault(m =>
            !string.IsNullOrEmpty(m.FilePath) &&
            string.Equals(m.FilePath, oldFilePath, StringComparison.OrdinalIgnoreCase));
        if (model == null) return false;

        var settings = _settingsService.Settings;
        // The saved expansion entry moves to the new path; if the old path had none, nothing is
        // written for the new one.
        if (settings.TreeExpansionState.Remove(oldFilePath, out var expanded))
            settings.TreeExpansionState[newFilePath] = expanded;

        model.FilePath = newFilePath;
        model.DisplayName = newDisplayName;
        _settingsService.QueueSave();
        NotifySessionChanged();
        _logger.LogInformation("Repointed open model {Old} → {New}", oldFilePath, newFilePath);
        return true;
    }

    private void LoadTreeExpansionState(OpenModelState model)
    {
        if (string.IsNullOrEmpty(model.FilePath))
            return;

        if (_settingsService.Settings.TreeExpansionState.TryGetValue(model.FilePath, out var expanded))
        {
            // A copy is taken, so later changes to the model do not change the stored settings
            // until the next save.
            model.ExpandedNodes = new HashSet<string>(expanded);
            _logger.LogDebug("Loaded {Count} expanded nodes for model {FilePath}", expanded.Count, model.FilePath);
        }
    }

    private void SaveTreeExpansionState(OpenModelState model)
    {
        if (string.IsNullOrEmpty(model.FilePath))
            return;

        // A copy is stored, so the settings entry stays the same if the model's set changes after
        // saving.
        _settingsService.Settings.TreeExpansionState[model.FilePath] = new HashSet<string>(model.ExpandedNodes);
        _settingsService.QueueSave();
        _logger.LogDebug("Saved {Count} expanded nodes for model {FilePath}", model.ExpandedNodes.Count, model.FilePath);
    }

    public void SaveActiveModelTreeState()
    {
        if (ActiveModel != null)
        {
            SaveTreeExpansionState(ActiveModel);
        }
    }
}
