using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Detects the contents of a project folder and emits the <c>files</c> block
/// of the project manifest: the models and ontologies it holds, as
/// project-relative paths with a sort order.
/// </summary>
public class ProjectManifestBuilder
{
    private readonly IModelService _models;
    private readonly IOntologyService _ontologies;
    // null when no Fabric ontology storage is available; Fabric ontologies
    // are then simply not added.
    private readonly FabricOntologyFileService? _fabricOntologies;

    public ProjectManifestBuilder(
        IModelService models,
        IOntologyService ontologies,
        FabricOntologyFileService? fabricOntologies = null)
    {
        _models = models;
        _ontologies = ontologies;
        _fabricOntologies = fabricOntologies;
    }

    public List<ProjectFileModel> BuildModels(string projectFolder)
    {
        // Empty or missing folders yield an empty list rather than throwing, so callers can build
        // a manifest before the folder exists.
        if (string.IsNullOrEmpty(projectFolder) || !Directory.Exists(projectFolder))
        {
            return [];
        }

        // If the project already has a .sln that references models, those are
        // the canonical model paths and come first.
        string? sln = FindSolution(projectFolder);
        var ordered = new List<string>();
        // Dedup is case-insensitive on the relative path, so a model listed by the solution and
        // found again on disk appears once, at its solution position.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Take(IEnumerable<string> absPaths)
        {
            foreach (string abs in absPaths)
            {
                string? rel = ToProjectRelative(projectFolder, abs);
                if (rel is not null && seen.Add(rel))
                {
                    ordered.Add(rel);
                }
            }
        }

        if (sln is not null)
        {
            Take(SolutionModelParser.GetModelPaths(sln));
        }

        // Fill in anything not in the solution. Keep this AFTER the .sln pass
        // so the solution's order wins when a .sln exists.
        Take(_models.DiscoverModelsInFolder(projectFolder).OrderBy(p => p, StringComparer.OrdinalIgnoreCase));

        // SortOrder is the index after dedup, so it runs 0..n-1 with no gaps; a ".bim" path is
        // TMSL and anything else, including a TMDL folder, is TMDL.
        return ordered.Select((rel, i) => new ProjectFileModel
        {
            Path = rel,
            Format = rel.EndsWith(".bim", StringComparison.OrdinalIgnoreCase) ? "TMSL" : "TMDL",
            SortOrder = i,
        }).ToList();
    }

    public List<ProjectFileOntology> BuildOntologies(string projectFolder)
    {
        if (string.IsNullOrEmpty(projectFolder) || !Directory.Exists(projectFolder))
        {
            return [];
        }

        // Merge in the synced Fabric ontologies when that storage is available.
        var fabric = _fabricOntologies?.List(projectFolder) ?? Array.Empty<OntologyInfo>();

        // Unlike models, ontologies are sorted alphabetically only; a path present in both sources
        // is kept once.
        return _ontologies
            .List(projectFolder)
            .Concat(fabric)
            .Select(o => ToProjectRelative(projectFolder, o.FilePath))
            .Where(p => p is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Select((rel, i) => new ProjectFileOntology
            {
                Path = rel!,
                SortOrder = i,
            })
            .ToList();
    }

    private static string? FindSolution(string folder)
    {
        // When several solution files exist, the alphabetically first of .sln and .slnx is used;
        // subfolders are not searched.
        string[] candidates = Directory.GetFiles(folder, "*.sln", SearchOption.TopDirectoryOnly)
            .Concat(Directory.GetFiles(folder, "*.slnx", SearchOption.TopDirectoryOnly))
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return candidates.Length > 0 ? candidates[0] : null;
    }

    // Normalizes an absolute path into the project-relative form the rest of
    // the manifest uses; null when the path lies outside the project folder.
    public static string? ToProjectRelative(string root, string fullPath)
    {
        if (string.IsNullOrEmpty(fullPath))
        {
            return null;
        }
        string rel = Path.GetRelativePath(root, fullPath).Replace('\\', '/');
        // "." is the root itself and ".." means outside the root; both are dropped. A path on
        // another drive comes back absolute and is not filtered here.
        if (string.IsNullOrEmpty(rel) || rel == "." || rel.StartsWith(".."))
        {
            return null;
        }
        return rel;
    }
}
