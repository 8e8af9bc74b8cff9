using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// Asks for a new model's name, format and compatibility level. The model is always created inside the
/// active project: TMDL models are a folder, BIM models are a single .bim file.
/// </summary>
public partial class NewModelDialog : ComponentBase
{
    [Inject] private ProjectService ProjectService { get; set; } = null!;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    private string _name = "New Model";
    private ModelFormat _format = ModelFormat.Tmdl;
    /// <summary>
    /// Defaults to the first and recommended option in the level picker.
    /// </summary>
    private int _compatibilityLevel = 1600;

    /// <summary>The active project's folder, or <c>null</c> when none is open.</summary>
    private string? ProjectRoot
    {
        get
        {
            var path = ProjectService.ActiveProject?.FolderPath;
            // Both a missing path and a folder deleted since the project was opened count as no
            // project, so everything that depends on this root turns the dialog into its warning
            // state.
            return path is { Length: > 0 } && Directory.Exists(path) ? path : null;
        }
    }

    /// <summary>The model name with filesystem-invalid characters removed.</summary>
    private string SafeName =>
        string.Join("_", _name.Trim().Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));

    // The folder the model would occupy inside the project, derived from the sanitised name.
    private string? ModelFolder => ProjectRoot is null || string.IsNullOrWhiteSpace(SafeName)
        ? null
        : ModelLayout.ModelFolderFor(ProjectRoot, SafeName);

    /// <summary>The actual location the model will be created at (read-only preview).</summary>
    private string DestinationPreview => ProjectRoot is null || string.IsNullOrWhiteSpace(SafeName)
        ? ""
        : _format == ModelFormat.Tmdl
            ? ModelLayout.PathFor(ProjectRoot, SafeName, _format) + Path.DirectorySeparatorChar
            : ModelLayout.PathFor(ProjectRoot, SafeName, _format);

    /// <summary>Creating over an existing folder is blocked up front.</summary>
    private bool DestinationExists => ModelFolder is not null && Directory.Exists(ModelFolder);

    /// <summary>
    /// A name made only of invalid characters sanitises to empty, which blocks creation just as a
    /// blank name does.
    /// </summary>
    private bool CanCreate => ProjectRoot is not null && !string.IsNullOrWhiteSpace(SafeName) && !DestinationExists;

    private void Cancel() => MudDialog?.Cancel();

    private void Create()
    {
        // Checked again here because the button's Disabled state can be stale; CanCreate already
        // implies ModelFolder is non-null, so the second test only satisfies the compiler.
        if (!CanCreate || ModelFolder is null) return;

        // Name keeps the typed text (trimmed) while SavePath uses SafeName, so "Sales/2024" is
        // saved as "Sales_2024" but keeps its display name.
        var result = new NewModelResult
        {
            Name = _name.Trim(),
            Format = _format,
            CompatibilityLevel = _compatibilityLevel,
            SavePath = ModelLayout.PathFor(ProjectRoot!, SafeName, _format)
        };
        MudDialog?.Close(DialogResult.Ok(result));
    }
}
