using System.Text.Json.Serialization;
using AldaNo.Core.Services;

namespace AldaNo.Core.Models;

/// <summary>
/// One saved project (&lt;id&gt;.json under the config folder): where it lives, what was open and
/// how each model's diagram was laid out.
/// </summary>
public class ProjectData
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string? FolderPath { get; set; }
    public string? SolutionPath { get; set; }
    public string? ManualGitRepoPath { get; set; }
    public string? ActiveModelPath { get; set; }
    public List<SessionModelEntry> OpenModels { get; set; } = [];

    /// <summary>
    /// The explorer view's name, parsed back with Enum.TryParse when the project is restored.
    /// </summary>
    public string? ExplorerViewMode { get; set; }

    /// <summary>
    /// Diagram layouts keyed by model path.
    /// </summary>
    public Dictionary<string, ModelDiagramLayout> ModelLayouts { get; set; } = [];
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastAccessedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// A model's diagram as last laid out: node positions and sizes, pan and zoom.
/// </summary>
public class ModelDiagramLayout
{
    public Dictionary<string, Point> NodePositions { get; set; } = [];
    public Dictionary<string, NodeSize> NodeSizes { get; set; } = [];
    public double PanX { get; set; }
    public double PanY { get; set; }
    public double Zoom { get; set; } = 1.0;
}

/// <summary>
/// The project list (index.json) and which project is active.
/// </summary>
public class ProjectIndex
{
    public List<ProjectIndexEntry> Projects { get; set; } = [];
    public Guid? ActiveProjectId { get; set; }
}

/// <summary>
/// A project's line in the index. The paths are copied from the project so the list can be
/// shown and searched without loading every project.
/// </summary>
public class ProjectIndexEntry
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime LastAccessedAt { get; set; }
    public int SortOrder { get; set; }
    public string? FolderPath { get; set; }
    public string? SolutionPath { get; set; }

    /// <summary>
    /// A project with neither a folder nor a solution holds nothing.
    /// </summary>
    [JsonIgnore]
    public bool HasContent => !string.IsNullOrEmpty(FolderPath) || !string.IsNullOrEmpty(SolutionPath);
}
