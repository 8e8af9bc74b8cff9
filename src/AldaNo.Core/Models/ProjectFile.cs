namespace AldaNo.Core.Models;

/// <summary>
/// The project manifest (project.smp) kept in a project folder: the project's identity, its
/// tenant scope and the models and ontologies it holds.
/// </summary>
public class ProjectFile
{
    public Guid ProjectId { get; set; }
    public string Name { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// UPN suffix of the project's Entra tenant; TenantId is the optional GUID fallback.
    /// </summary>
    public string? TenantDomain { get; set; }
    public string? TenantId { get; set; }

    public List<ProjectFileModel> Models { get; set; } = [];
    public List<ProjectFileOntology> Ontologies { get; set; } = [];
}

/// <summary>
/// A model listed in the manifest. Path is project-relative with forward slashes; Format is
/// "TMSL" for a .bim file and "TMDL" for a folder.
/// </summary>
public class ProjectFileModel
{
    public string Path { get; set; } = "";
    public string Format { get; set; } = "TMDL";
    public int SortOrder { get; set; }
}

/// <summary>
/// An ontology file listed in the manifest, by project-relative path.
/// </summary>
public class ProjectFileOntology
{
    public string Path { get; set; } = "";
    public int SortOrder { get; set; }
}
