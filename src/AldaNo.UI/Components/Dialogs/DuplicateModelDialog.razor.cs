/*
 * Lets the user edit the name and format for a copy of a model, prefilled from the passed-in
 * values, and closes with a DuplicateModelResult on OK; Save ignores blank names and taken names.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models;

namespace AldaNo.UI.Components.Dialogs;

public partial class DuplicateModelDialog
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    [Parameter] public string CurrentName { get; set; } = "";
    [Parameter] public ModelFormat CurrentFormat { get; set; }
    [Parameter] public IReadOnlyCollection<string> ExistingNames { get; set; } = Array.Empty<string>();

    private string _name = "";
    private ModelFormat _format;

    /// <summary>
    /// Compares the trimmed name case-insensitively, so with "Sales" already present, " sales "
    /// counts as a collision; a blank name is never a collision here because Save rejects it on its
    /// own.
    /// </summary>
    private bool HasCollision =>
        !string.IsNullOrWhiteSpace(_name)
        && ExistingNames.Any(n => string.Equals(n, _name.Trim(), StringComparison.OrdinalIgnoreCase));

    protected override void OnInitialized()
    {
        _name = CurrentName;
        _format = CurrentFormat;
    }

    private void Cancel() => MudDialog!.Cancel();

    private void Save()
    {
        if (string.IsNullOrWhiteSpace(_name) || HasCollision) return;
        MudDialog!.Close(DialogResult.Ok(new DuplicateModelResult(_name.Trim(), _format)));
    }

    public record DuplicateModelResult(string Name, ModelFormat Format);
}
