using Microsoft.AnalysisServices.Tabular;

using AldaNo.Core.Models;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Reads the schema of the sources a model table draws from.
/// </summary>
public interface ISourceSchemaService
{
    /// <summary>
    /// Returns the source tables referenced by <paramref name="table"/>.
    /// </summary>
    Task<SourceSchemaResult> GetSourceTablesAsync(
        OpenModelState model,
        Table table);
}
