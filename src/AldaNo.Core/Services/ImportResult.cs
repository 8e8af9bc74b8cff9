namespace AldaNo.Core.Services;

/// <summary>
/// Counts from a data dictionary import, plus the objects named in the file that the model lacks.
/// </summary>
/// <param name="NotFoundDetails">One entry per missing object, e.g. "Column: Sales.Amount".</param>
public record ImportResult(
    int TablesUpdated,
    int ColumnsUpdated,
    int MeasuresUpdated,
    int ObjectsNotFound,
    IReadOnlyList<string> NotFoundDetails);
