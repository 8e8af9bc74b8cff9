/*
 * Backs a dialog that lists model paths and lets the user tick some or all of them. Checkbox
 * changes add to or remove from a shared set, and Open closes the dialog with that set as a list.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Helpers;

namespace AldaNo.UI.Components;

public partial class SelectModelsDialog
{
    [CascadingParameter] IMudDialogInstance? MudDialog { get; set; }

    [Parameter] public List<string> ModelPaths { get; set; } = new();

    /// <summary>
    /// A set, so SelectAll after manual ticks adds no duplicates.
    /// </summary>
    private readonly HashSet<string> _selectedPaths = new();

    private string GetIcon(string path)
    {
        // Case-insensitive, so "Sales.BIM" also gets the data icon.
        if (path.EndsWith(".bim", StringComparison.OrdinalIgnoreCase))
        {
            return Icons.Material.Outlined.DataObject;
        }
        return Icons.Material.Outlined.Code;
    }

    private string GetDisplayName(string path) => ModelPathDisplay.NameFor(path);

    private void ToggleSelection(string path, bool selected)
    {
        if (selected)
        {
            _selectedPaths.Add(path);
        }
        else
        {
            _selectedPaths.Remove(path);
        }
    }

    private void SelectAll()
    {
        foreach (var path in ModelPaths)
        {
            _selectedPaths.Add(path);
        }
    }

    private void Cancel() => MudDialog?.Cancel();

    /// <summary>
    /// With no cascaded dialog instance, Open and Cancel do nothing.
    /// </summary>
    private void Open() => MudDialog?.Close(DialogResult.Ok(_selectedPaths.ToList()));
}
