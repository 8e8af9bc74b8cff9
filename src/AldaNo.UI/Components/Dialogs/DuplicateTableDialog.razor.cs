/*
 * Asks for the name of a copy of a tabular-model table, prefilled with a suggested name, and
 * closes with the trimmed name as the OK result; Confirm ignores blank names and taken names.
 */
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Helpers;

namespace AldaNo.UI.Components.Dialogs;

public partial class DuplicateTableDialog
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    [Parameter] public string SourceTableName { get; set; } = "";
    [Parameter] public Model? Model { get; set; }

    private string _name = "";

    private bool HasCollision =>
        Model is not null && !string.IsNullOrWhiteSpace(_name)
        && !TableDuplicator.IsNameAvailable(Model, _name);

    protected override void OnInitialized()
    {
        // With no model there is nothing to check, so the name falls back to the source name plus
        // " Copy" (e.g. "Sales Copy") and HasCollision stays false.
        _name = Model is null ? SourceTableName + " Copy" : TableDuplicator.SuggestCopyName(Model, SourceTableName);
    }

    private void Cancel() => MudDialog!.Cancel();

    private void Confirm()
    {
        if (string.IsNullOrWhiteSpace(_name) || HasCollision) return;
        MudDialog!.Close(DialogResult.Ok(_name.Trim()));
    }
}
