// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
using Microsoft.AnalysisServices.Tabular.Serialization;

namespace Microsoft.AnalysisServices.Tabular
{
    /// <summary>Reads and writes a database as a TMDL folder, and single objects as TMDL text.</summary>
    public static class TmdlSerializer
    {
        /// <summary>Writes the database as TMDL files under <paramref name="path"/>.</summary>
        public static void SerializeDatabaseToFolder(Database database, string path)
            => throw new NotImplementedException();

        /// <summary>Reads the database of the TMDL folder <paramref name="path"/>.</summary>
        public static Database DeserializeDatabaseFromFolder(string path)
            => DeserializeDatabaseFromFolder(path, new MetadataDeserializationOptionsBuilder(MetadataSerializationStyle.Tmdl).GetOptions());

        /// <summary>Reads the database of the TMDL folder <paramref name="path"/> with the given options.</summary>
        public static Database DeserializeDatabaseFromFolder(string path, MetadataDeserializationOptions options)
            => throw new NotImplementedException();

        /// <summary>One object as TMDL text; <paramref name="qualifyObject"/> prefixes its name with its parents' names.</summary>
        public static string SerializeObject(MetadataObject obj, bool qualifyObject = true)
            => throw new NotImplementedException();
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
