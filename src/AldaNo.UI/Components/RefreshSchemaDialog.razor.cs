/*
 * Backs a dialog that lists columns to add, remove and retype on a table and lets the user choose
 * which changes to apply. OnInitialized starts every list fully selected, checkbox toggles edit
 * three sets of names, and Apply filters the original lists by those sets into a
 * RefreshSchemaResult returned through the cascaded dialog instance. Cancel closes the dialog with
 * no result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.UI.Components;

public partial class RefreshSchemaDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Parameter] public string TableName { get; set; } = "";
    [Parameter] public List<ColumnSchemaItem> AddedColumns { get; set; } = new();
    [Parameter] public List<ExistingColumnItem> RemovedColumns { get; set; } = new();
    [Parameter] public List<ChangedColumnItem> ChangedColumns { get; set; } = new();

    /// <summary>
    /// Selections are keyed by column name, so items sharing a name are checked, unchecked and
    /// applied together.
    /// </summary>
    private HashSet<string> _selectedAdded = new();
    private HashSet<string> _selectedRemoved = new();
    private HashSet<string> _selectedChanged = new();

    protected override void OnInitialized()
    {
        _selectedAdded = AddedColumns.Select(c => c.Name).ToHashSet();
        _selectedRemoved = RemovedColumns.Select(c => c.Name).ToHashSet();
        _selectedChanged = ChangedColumns.Select(c => c.ColumnName).ToHashSet();
    }

    /// <summary>
    /// True while any one set is non-empty; with every added column unchecked but one removed
    /// column still checked, it is true.
    /// </summary>
    private bool HasAnySelection => _selectedAdded.Count > 0 || _selectedRemoved.Count > 0 || _selectedChanged.Count > 0;

    private void ToggleAdded(string name, bool selected)
    {
        if (selected) _selectedAdded.Add(name); else _selectedAdded.Remove(name);
    }

    private void ToggleRemoved(string name, bool selected)
    {
        if (selected) _selectedRemoved.Add(name); else _selectedRemoved.Remove(name);
    }

    private void ToggleChanged(string name, bool selected)
    {
        if (selected) _selectedChanged.Add(name); else _selectedChanged.Remove(name);
    }

    private void Apply()
    {
        // Filtering the parameter lists rather than reading the sets keeps their original order
        // and full records.
        var result = new RefreshSchemaResult(
            ToAdd: AddedColumns.Where(c => _selectedAdded.Contains(c.Name)).ToList(),
            ToRemove: RemovedColumns.Where(c => _selectedRemoved.Contains(c.Name)).ToList(),
            ToChange: ChangedColumns.Where(c => _selectedChanged.Contains(c.ColumnName)).ToList()
        );
        // With no cascaded dialog instance, Apply and Cancel do nothing.
        MudDialog?.Close(DialogResult.Ok(result));
    }

    private void Cancel()
    {
        MudDialog?.Cancel();
    }

    public record ColumnSchemaItem(string Name, string DataType, bool IsNullable);
    public record ExistingColumnItem(string Name, DataType DataType);
    public record ChangedColumnItem(string ColumnName, DataType OldType, DataType NewType, string SourceDataType, bool IsNullable);
    public record RefreshSchemaResult(List<ColumnSchemaItem> ToAdd, List<ExistingColumnItem> ToRemove, List<ChangedColumnItem> ToChange);
}
