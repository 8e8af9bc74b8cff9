using AldaNo.Core.Models.Ontology;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// The ontology open in the ontology activity: its file and the document as loaded.
/// </summary>
public class OntologySessionService
{
    private readonly IOntologyService _ontologies;
    private readonly DebugLogService _debugLog;

    public OntologySessionService(IOntologyService ontologies, DebugLogService debugLog)
    {
        _ontologies = ontologies;
        _debugLog = debugLog;
    }

    public string? ActiveFilePath { get; private set; }
    public OntologyDocument? ActiveDocument { get; private set; }

    /// <summary>Raised when another ontology is opened or the open one is re-read.</summary>
    public event Action? ActiveChanged;

    /// <summary>Loads the file and makes it the open ontology; a load failure throws and leaves
    /// the previous one open.</summary>
    public Task OpenAsync(string filePath)
    {
        var doc = _ontologies.Load(filePath);
        ActiveFilePath = filePath;
        ActiveDocument = doc;
        _debugLog.Log("Ontology", $"Opened ontology '{doc.Label}' ({filePath})");
        ActiveChanged?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Drops unsaved edits by re-reading the open ontology from disk. A file that is gone or
    /// unreadable closes it.
    /// </summary>
    public Task ReloadActiveFromDiskAsync()
    {
        if (ActiveFilePath is null) return Task.CompletedTask;
        try
        {
            ActiveDocument = _ontologies.Load(ActiveFilePath);
        }
        catch (Exception ex)
        {
            _debugLog.LogWarning("Ontology", $"Closed ontology {ActiveFilePath}: it could not be re-read ({ex.Message})");
            ActiveFilePath = null;
            ActiveDocument = null;
        }
        ActiveChanged?.Invoke();
        return Task.CompletedTask;
    }
}
