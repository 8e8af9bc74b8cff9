using System;
using System.IO;
namespace AldaNo.Core.Models.Ontology
{
    /// <summary>
    /// File-extension conventions for the two ontology kinds. Pure helpers — no I/O beyond
    /// extension matching.
    /// </summary>
    public static class OntologyKinds
    {
        public const string FolderName              = "ontologies";
        public const string SemanticModelExtension  = ".jsonld";
        public const string FabricExtension         = ".fabricont.json";

        /// <summary>
        /// Any path that does not end in the Fabric extension, including null, empty or an
        /// unrelated extension, is reported as SemanticModel, so callers should check
        /// IsOntologyFile first.
        /// </summary>
        public static OntologyKind FromPath(string path)
            => path is not null && path.EndsWith(FabricExtension, StringComparison.OrdinalIgnoreCase)
                ? OntologyKind.FabricIQ
                : OntologyKind.SemanticModel;
        public static bool IsFabricFile(string     path) => path is not null && path.EndsWith(FabricExtension,        StringComparison.OrdinalIgnoreCase);
        public static bool IsSemanticModelFile(string path) => path is not null && path.EndsWith(SemanticModelExtension, StringComparison.OrdinalIgnoreCase);
        public static bool IsOntologyFile(string path) => IsFabricFile(path) || IsSemanticModelFile(path);

        /// <summary>
        /// Returns the file's stem — the segment before the kind-specific extension.
        /// For "sales.jsonld" → "sales". For "sales.fabricont.json" → "sales".
        /// Returns the filename sans-extension if neither pattern matches.
        /// </summary>
        public static string StemOf(string path)
        {
            var name = Path.GetFileName(path);
            // Fabric must be tested before the plain-extension fallback because its extension has
            // two dots; GetFileNameWithoutExtension on "sales.fabricont.json" would give
            // "sales.fabricont".
            if (     IsFabricFile(name))        return name[..^FabricExtension.Length];
            if (IsSemanticModelFile(name))      return name[..^SemanticModelExtension.Length];
            // Fallback strips only the last extension, so "notes.txt" gives "notes".
            return Path.GetFileNameWithoutExtension(name);
        }

        /// <summary>
        /// Unknown enum values fall back to the Semantic Model label, matching FromPath's default
        /// kind.
        /// </summary>
        public static string DisplayName(OntologyKind kind) => kind switch
        {
            OntologyKind.FabricIQ      => "Fabric IQ",
            OntologyKind.SemanticModel => "Semantic Model",
            _                          => "Semantic Model",
        };
    }
}
