// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
using Microsoft.AnalysisServices.Tabular.Serialization;

namespace Microsoft.AnalysisServices.Tabular
{
    /// <summary>Reads and writes a database as a TMDL folder, and single objects as TMDL text.</summary>
    public static class TmdlSerializer
    {
        /// <summary>Writes the database as TMDL files under <paramref name="path"/>.</summary>
        public static void SerializeDatabaseToFolder(Database database, string path)
        {
            // database.tmdl, model.tmdl, one file per kind for relationships, expressions and data sources,
            // and one file per table, role, perspective and culture in a folder of its kind.
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["database.tmdl"] = new TmdlWriter().WriteDatabase(database).Blank().ToString(),
            };
            if (database.Model is { } model)
            {
                Add("model.tmdl", [model]);
                Add("relationships.tmdl", model.Relationships);
                Add("expressions.tmdl", model.Expressions);
                Add("functions.tmdl", model.Functions);
                Add("dataSources.tmdl", model.DataSources);
                foreach (var t in model.Tables) Add($"tables/{FileName(t.Name)}.tmdl", [t]);
                foreach (var r in model.Roles) Add($"roles/{FileName(r.Name)}.tmdl", [r]);
                foreach (var p in model.Perspectives) Add($"perspectives/{FileName(p.Name)}.tmdl", [p]);
                foreach (var c in model.Cultures) Add($"cultures/{FileName(c.Name)}.tmdl", [c]);
            }
            foreach (var (file, text) in files)
            {
                var full = Path.Combine(path, file);
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                File.WriteAllText(full, text);
            }
            // Documents of objects no longer in the model are removed, so that reading the folder gives this model.
            foreach (var folder in new[] { "", "tables", "roles", "perspectives", "cultures" })
            {
                var full = Path.Combine(path, folder);
                if (!Directory.Exists(full)) continue;
                foreach (var file in Directory.EnumerateFiles(full, "*.tmdl"))
                    if (!files.ContainsKey(Path.GetRelativePath(path, file).Replace('\\', '/'))) File.Delete(file);
            }

            void Add(string file, IEnumerable<MetadataObject> objects)
            {
                var writer = new TmdlWriter();
                foreach (var obj in objects) writer.Write(obj).Blank();
                if (writer.ToString().Length > 0) files[file] = writer.ToString();
            }
        }

        /// <summary>Reads the database of the TMDL folder <paramref name="path"/>.</summary>
        public static Database DeserializeDatabaseFromFolder(string path)
            => DeserializeDatabaseFromFolder(path, new MetadataDeserializationOptionsBuilder(MetadataSerializationStyle.Tmdl).GetOptions());

        /// <summary>Reads the database of the TMDL folder <paramref name="path"/> with the given options.</summary>
        public static Database DeserializeDatabaseFromFolder(string path, MetadataDeserializationOptions options)
            => TmdlReader.ReadFolder(path, options);

        /// <summary>One object as TMDL text; <paramref name="qualifyObject"/> prefixes its name with its parents' names.</summary>
        public static string SerializeObject(MetadataObject obj, bool qualifyObject = true)
        {
            string? name = null;
            if (qualifyObject && obj is NamedMetadataObject named and not Model)
            {
                var names = new List<string> { named.Name };
                for (var parent = obj.Parent; parent is NamedMetadataObject p and not Model; parent = parent.Parent) names.Insert(0, p.Name);
                name = string.Join(".", names.Select(TmdlWriter.Quote));
            }
            return new TmdlWriter().Write(obj, 0, name).ToString();
        }

        /// <summary>An object name as a file name: characters that no file name may hold are written as %XX.</summary>
        private static string FileName(string name)
            => string.Concat(name.Select(c => c < ' ' || "<>:\"/\\|?*%".Contains(c) ? $"%{(int)c:X2}" : c.ToString()));
    }
}

namespace Microsoft.AnalysisServices.Tabular.Serialization
{
    public enum MetadataSerializationStyle { Tmdl }

    /// <summary>Options for reading a serialized model.</summary>
    public sealed class MetadataDeserializationOptions
    {
        internal MetadataDeserializationOptions(bool errorOnUnresolvedLinks) => ErrorOnUnresolvedLinks = errorOnUnresolvedLinks;

        /// <summary>When false, a reference to a missing object is left empty instead of failing the read.</summary>
        internal bool ErrorOnUnresolvedLinks { get; }
    }

    public sealed class MetadataDeserializationOptionsBuilder
    {
        private bool errorOnUnresolvedLinks = true;

        /// <summary>Options for the given style; TMDL is the only one.</summary>
        public MetadataDeserializationOptionsBuilder(MetadataSerializationStyle style) { }

        public MetadataDeserializationOptionsBuilder WithoutErrorOnUnresolvedLinks()
        {
            errorOnUnresolvedLinks = false;
            return this;
        }

        public MetadataDeserializationOptions GetOptions() => new(errorOnUnresolvedLinks);
    }
}

namespace Microsoft.AnalysisServices.Tabular.Tmdl
{
    /// <summary>A reference in a TMDL document that names no object of the model.</summary>
    public sealed class TmdlReferenceResolutionError
    {
        public TmdlReferenceResolutionError(string? sourceObject, string message)
        {
            SourceObject = sourceObject;
            Message = message;
        }

        /// <summary>The object holding the reference, as "Kind: name" (e.g. "Relationship: id").</summary>
        public string? SourceObject { get; }
        public string Message { get; }
    }

    /// <summary>A TMDL folder was read, but some references in it could not be resolved.</summary>
    public sealed class TmdlDeserializationWithReferenceErrorsException : Exception
    {
        public TmdlDeserializationWithReferenceErrorsException(IReadOnlyList<TmdlReferenceResolutionError> errors)
            : base("The TMDL documents hold references that could not be resolved:" + string.Concat(errors.Select(e => $"{Environment.NewLine}{e.SourceObject}: {e.Message}")))
            => ResolutionErrors = errors;

        public IReadOnlyList<TmdlReferenceResolutionError> ResolutionErrors { get; }
    }
}
