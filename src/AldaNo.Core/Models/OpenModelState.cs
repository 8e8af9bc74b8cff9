using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Models;

public class OpenModelState
{
    /// <summary>
    /// Set once when the object is created. Each instance gets a fresh Guid unless an initializer
    /// supplies one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string DisplayName { get; set; } = "Untitled Model";
    public string? FilePath { get; set; }
    public string? SerializationPath { get; set; }
    public ModelFormat Format { get; set; }
    public bool IsDirty { get; set; }
    public bool IsNewlyCreated { get; set; }
    public Database? TomModel { get; set; }

    public string? ActiveObjectPath { get; set; }
    /// <summary>
    /// Keyed by node name. RenameDiagramNodePosition keeps these keys, and those of
    /// DiagramNodeSizes, in step when a node is renamed.
    /// </summary>
    public Dictionary<string, Point> DiagramNodePositions { get; set; } = [];
    public Dictionary<string, NodeSize> DiagramNodeSizes { get; set; } = [];
    public HashSet<string> ExpandedNodes { get; set; } = [];

    /// <summary>
    /// Moves the diagram's persisted position and size entries from
    /// oldName to newName.
    /// </summary>
    public void RenameDiagramNodePosition(string oldName, string newName)
    {
        // Positions and sizes move separately, so a node with only one of them still keeps it. A
        // missing oldName changes nothing, and an existing newName entry is overwritten.
        if (DiagramNodePositions.Remove(oldName, out var pos))
            DiagramNodePositions[newName] = pos;
        if (DiagramNodeSizes.Remove(oldName, out var size))
            DiagramNodeSizes[newName] = size;
    }
    public ModelViewCanvasState CanvasState { get; set; } = new();

    /// <summary>
    /// Get-only, so callers add warnings to this one list rather than replacing it.
    /// </summary>
    public List<string> LoadWarnings { get; } = [];

    public ProcessWorkspaceConfig? ProcessWorkspace { get; set; }

    public string? DeployedModelName { get; set; }
    public string? DeployedContentHash { get; set; }
    public Dictionary<string, TableProcessingState> ProcessedTables { get; set; } = [];
    public PublishTargetConfig? PublishTarget { get; set; }

    public Guid? ActiveEnvironmentId { get; set; }

    public string? ImpersonatedUpn { get; set; }

    public bool IsNewActiveObject { get; set; }

    /// <summary>
    /// What bringing the model's environments up to date did when it was opened; null for a model
    /// created in the session.
    /// </summary>
    public EnvironmentUpgradeReport? Environments { get; set; }

    /// <summary>
    /// The kind of model detected when a TMDL folder was opened.
    /// </summary>
    public CompatibilityModeFormat CompatibilityMode { get; set; }
}

public class DiffViewState
{
    public required string RepoPath { get; set; }
    public required string FilePath { get; set; }
    public bool ShowStaged { get; set; }
}



public class ModelViewCanvasState
{
    public double PanX { get; set; } = 0;
    public double PanY { get; set; } = 0;
    /// <summary>
    /// A zoom of 1.0 is unscaled, and panning starts at the origin.
    /// </summary>
    public double Zoom { get; set; } = 1.0;
    public string? SelectedNode { get; set; }
    public Dictionary<string, Point> NodePositions { get; set; } = [];
    public bool IsLayoutInitialized { get; set; }
}

public readonly record struct Point(double X, double Y);

public readonly record struct NodeSize(double? Width, double? Height);

public record ProcessingStep(
    string Name,
    string Description,
    ProcessingStepStatus Status,
    string? ErrorMessage = null,
    long? RowCount = null)
{
    public ProcessingStep() : this("", "", ProcessingStepStatus.Pending) { }

    /// <summary>
    /// Set again as the step runs.
    /// </summary>
    public ProcessingStepStatus Status { get; set; } = Status;
    public string? ErrorMessage { get; set; } = ErrorMessage;

    /// <summary>
    /// The step's text under another name: <see cref="Description"/>.
    /// </summary>
    public string Operation { get => Description; init => Description = value; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public TimeSpan Duration { get; set; }

    /// <summary>
    /// A failed step seen through <see cref="Status"/>; setting it marks the step failed.
    /// </summary>
    public bool IsFailed
    {
        get => Status == ProcessingStepStatus.Failed;
        set { if (value) Status = ProcessingStepStatus.Failed; }
    }
}

public record ProcessingProgress(
    string CurrentOperation,
    IReadOnlyList<ProcessingStep> Steps,
    int PercentComplete = 0,
    string? ErrorMessage = null)
{
    public ProcessingProgress() : this("", []) { }

    /// <summary>
    /// <see cref="CurrentOperation"/> under the names the processing code uses.
    /// </summary>
    public string CurrentStep => CurrentOperation;
    public string? CurrentTable { get => CurrentOperation; init => CurrentOperation = value ?? ""; }
    public int Percentage { get => PercentComplete; init => PercentComplete = value; }
}

public record TableProcessingState(
    string TableName,
    bool IsProcessed,
    long? RowCount,
    DateTimeOffset? LastProcessed);
