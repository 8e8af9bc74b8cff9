/*
 * Answers completion and hover queries from expression editors by reading the TOM model behind the
 * session's active model. GetModel fetches the model afresh on every call, so a change of active
 * model shows up on the next query. Table, column and measure names are matched exactly and
 * case-sensitively. A missing model or object gives an empty list, an empty string, null or
 * DaxDataType.Unknown. Variables come from a text scan up to the caret, and the active table comes
 * from the session's active object path.
 */
using System.Text.RegularExpressions;
using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using SemanticScript.Core;
using SemanticScript.Core.Completion;

namespace AldaNo.UI.Services;

/// <summary>
/// Supplies table, column, measure and variable metadata from the active model to expression editors.
/// </summary>
public class SemanticModelEditorContext : IEditorContext
{
    private readonly ModelSessionService _sessionService;

    public SemanticModelEditorContext(ModelSessionService sessionService)
    {
        _sessionService = sessionService;
    }

    /// <summary>
    /// Yields null when there is no active model or it has no loaded TOM model, which is what every
    /// lookup below checks first.
    /// </summary>
    private Model? GetModel() => _sessionService.ActiveModel?.TomModel?.Model;

    public IReadOnlyList<string> GetTableNames()
    {
        var model = GetModel();
        return model?.Tables.Select(t => t.Name).ToList() ?? new List<string>();
    }

    public IReadOnlyList<string> GetColumnNames(string tableName)
    {
        var model = GetModel();
        if (model == null) return new List<string>();

        var table = model.Tables.FirstOrDefault(t => t.Name == tableName);
        if (table == null) return new List<string>();

        return table.Columns.Select(c => c.Name).ToList();
    }

    public IReadOnlyList<string> GetMeasureNames(string? tableName = null)
    {
        var model = GetModel();
        if (model == null) return new List<string>();

        // Flattens the measures of every table into one list, in table order.
        return model.Tables.SelectMany(t => t.Measures.Select(m => m.Name)).ToList();
    }

    public IReadOnlyList<string> GetVariablesInScope(string documentText, int caretPosition)
    {
        // Simple regex to find VAR declarations
        var text = caretPosition <= documentText.Length ? documentText.Substring(0, caretPosition) : documentText;
        // Counts every VAR before the caret, in any letter case and with duplicates kept. For "VAR
        // a = 1 var b = a" with the caret at the end, the result is ["a", "b"]. A caret past the
        // end of the text scans the whole text.
        var matches = Regex.Matches(text, @"\bVAR\s+(\w+)", RegexOptions.IgnoreCase);
        var vars = new List<string>();
        foreach (Match m in matches)
        {
            vars.Add(m.Groups[1].Value);
        }
        return vars;
    }

    public IReadOnlyList<string> GetMQueryNames()
    {
        // M-Query parameters or queries
        return Array.Empty<string>();
    }

    public string? GetActiveTableName()
    {
        var activePath = _sessionService.ActiveModel?.ActiveObjectPath;
        if (string.IsNullOrEmpty(activePath)) return null;

        // For "Tables/Sales/Columns/Amount" the parts are ["Tables", "Sales", ...], so "Sales" is
        // returned. A path such as "Measures/Total" or plain "Tables" gives null.
        var parts = activePath.Split('/');
        if (parts.Length >= 2 && parts[0] == "Tables")
        {
            return parts[1];
        }

        return null;
    }

    public DaxDataType GetColumnType(string tableName, string columnName)
    {
        var model = GetModel();
        if (model == null) return DaxDataType.Unknown;

        var table = model.Tables.FirstOrDefault(t => t.Name == tableName);
        if (table == null) return DaxDataType.Unknown;

        var column = table.Columns.FirstOrDefault(c => c.Name == columnName);
        if (column != null)
        {
            return ToDaxDataType(column.DataType);
        }

        return DaxDataType.Unknown;
    }

    public DaxDataType GetMeasureType(string measureName)
    {
        var model = GetModel();
        if (model == null) return DaxDataType.Unknown;

        // Takes the first measure with that name found across tables in table order, and uses its
        // effective data type.
        var measure = model.Tables.SelectMany(t => t.Measures).FirstOrDefault(m => m.Name == measureName);
        if (measure != null)
        {
            return ToDaxDataType(measure.GetEffectiveDataType());
        }

        return DaxDataType.Unknown;
    }

    public string GetTableDescription(string tableName)
    {
        var model = GetModel();
        // Any missing model, table or description collapses to an empty string.
        return model?.Tables.FirstOrDefault(t => t.Name == tableName)?.Description ?? "";
    }

    public string GetColumnDescription(string tableName, string columnName)
    {
        var model = GetModel();
        if (model == null) return "";

        var table = model.Tables.FirstOrDefault(t => t.Name == tableName);
        return table?.Columns.FirstOrDefault(c => c.Name == columnName)?.Description ?? "";
    }

    public string GetMeasureDescription(string measureName)
    {
        var model = GetModel();
        if (model == null) return "";

        var measure = model.Tables.SelectMany(t => t.Measures).FirstOrDefault(m => m.Name == measureName);
        return measure?.Description ?? "";
    }

    /// <summary>
    /// Maps the TOM data types that have a direct DAX counterpart. All other TOM types fall to
    /// Unknown.
    /// </summary>
    private static DaxDataType ToDaxDataType(DataType dataType)
    {
        return dataType switch
        {
            DataType.String => DaxDataType.String,
            DataType.Int64 => DaxDataType.Int64,
            DataType.Double => DaxDataType.Double,
            DataType.Boolean => DaxDataType.Boolean,
            DataType.DateTime => DaxDataType.DateTime,
            DataType.Decimal => DaxDataType.Decimal,
            _ => DaxDataType.Unknown
        };
    }
}
