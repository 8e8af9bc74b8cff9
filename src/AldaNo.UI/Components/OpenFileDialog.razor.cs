/*
 * Code-behind for a dialog that gathers a path, typed or chosen in a native picker, and closes
 * with it as the OK result. When the format selector is shown, TMDL means picking a folder and BIM
 * a *.bim file, overriding IsFolder and Filter.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

public partial class OpenFileDialog
{
    [CascadingParameter]
    IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject]
    private INativeDialogService? NativeDialogs { get; set; }

    [Parameter]
    public string Title { get; set; } = "Select file or folder";

    /// <summary>
    /// File filter used when the format selector is not shown.
    /// </summary>
    [Parameter]
    public string? Filter { get; set; }

    [Parameter]
    public bool IsFolder { get; set; }

    /// <summary>
    /// Enable the TMDL / BIM format selector.
    /// </summary>
    [Parameter]
    public bool ShowFormatSelector { get; set; }

    private string _path = "";
    private bool _isTmdl = true;

    private bool ActiveIsFolder => ShowFormatSelector ? _isTmdl : IsFolder;
    private string? ActiveFilter => ShowFormatSelector ? (_isTmdl ? null : "*.bim") : Filter;

    private void SetFormat(bool isTmdl)
    {
        _isTmdl = isTmdl;
        // Clearing the path drops a value picked for the other format.
        _path = "";
    }

    private void Cancel() => MudDialog?.Cancel();
    private void Open() => MudDialog?.Close(DialogResult.Ok(_path));

    private async Task BrowseAsync()
    {
        string? result = ActiveIsFolder
            ? await NativeDialogs!.ShowFolderPickerAsync(Title)
            : await NativeDialogs!.ShowFilePickerAsync(Title, ActiveFilter);
        // A null or empty result, such as a dismissed picker, keeps the current path.
        if (!string.IsNullOrEmpty(result))
        {
            _path = result;
            // Asks Blazor to re-render so the picked path shows.
            StateHasChanged();
        }
    }
}
