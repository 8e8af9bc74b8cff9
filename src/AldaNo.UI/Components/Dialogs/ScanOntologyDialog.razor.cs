using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace AldaNo.UI.Components.Dialogs;

/// <summary>
/// Scan Project Models dialog: required model-selection form that returns the checked models
/// for scanning. Nothing is added without approval — suggestions land in the inbox.
/// </summary>
public partial class ScanOntologyDialog : ComponentBase
{
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>Every project model the user can check (picker scope).</summary>
    [Parameter]
    public IReadOnlyList<string> ProjectModelNames { get; set; } = Array.Empty<string>();

    /// <summary>Ontology's current member models, pre-checked.</summary>
    [Parameter]
    public IReadOnlyList<string> CurrentMembers { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Case-insensitive, so members whose case differs from a project name still pre-check its box.
    /// Members missing from ProjectModelNames still count toward the button's total, but Confirm
    /// drops them.
    /// </summary>
    private readonly HashSet<string> _selection = new(StringComparer.OrdinalIgnoreCase);

    protected override void OnInitialized()
    {
        foreach (var name in CurrentMembers)
            _selection.Add(name);
    }

    private void Toggle(string name, bool selected)
    {
        if (selected)
            _selection.Add(name);
        else
            _selection.Remove(name);
    }

    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// Filtering ProjectModelNames keeps project order and spelling and never returns duplicates.
    /// </summary>
    private void Confirm()
    {
        // Return models in project order.
        var selected = ProjectModelNames.Where(_selection.Contains).ToList();
        MudDialog.Close(DialogResult.Ok(selected));
    }
}
