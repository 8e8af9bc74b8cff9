using System.IO;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// Clones a remote repository into a folder of the user's choice and returns where it landed, so
/// the caller can open it as a project and keep the token the user typed.
/// </summary>
public partial class CloneRepositoryDialog : ComponentBase, IDisposable
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject] private IGitService GitService { get; set; } = null!;
    [Inject] private GitCredentialsResolver CredentialsResolver { get; set; } = null!;
    [Inject] private INativeDialogService NativeDialogs { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;

    /// <summary>The cloned working folder, the URL it came from and the token typed for it (or null).</summary>
    public record CloneRepositoryResult(string Path, string RemoteUrl, string? Pat);

    private string _url = "";
    private string _parentFolder = "";
    private string _pat = "";
    private bool _cloning;
    private string _progress = "";
    private string? _error;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// The folder the clone goes to: the repository's name (the URL's last segment without
    /// ".git") under the chosen folder; null until both are given.
    /// </summary>
    private string? Destination
    {
        get
        {
            var name = _url.Trim().TrimEnd('/', '\\').Split('/', '\\', ':').LastOrDefault() ?? "";
            if (name.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
            return string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(_parentFolder)
                ? null
                : Path.Combine(_parentFolder.Trim(), name);
        }
    }

    private async Task Browse()
    {
        var folder = await NativeDialogs.ShowFolderPickerAsync("Clone into folder");
        if (folder != null) _parentFolder = folder;
    }

    private async Task Clone()
    {
        var destination = Destination;
        if (destination == null) return;
        var url = _url.Trim();
        var pat = string.IsNullOrWhiteSpace(_pat) ? null : _pat.Trim();
        var credentials = pat != null
            ? new GitCredentials(GitAuthType.Pat, Pat: pat, Username: "git")
            : CredentialsResolver.Resolve(url);

        _cloning = true;
        _error = null;
        _progress = "Cloning…";
        var progress = new Progress<string>(text => InvokeAsync(() => { _progress = text; StateHasChanged(); }));
        try
        {
            var path = await GitService.CloneAsync(url, destination, credentials, progress, _cts.Token);
            MudDialog.Close(DialogResult.Ok(new CloneRepositoryResult(path, url, pat)));
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("CloneRepositoryDialog", $"Clone failed: {ex.Message}", ex.ToString());
            _error = ex.Message;
        }
        finally
        {
            _cloning = false;
        }
    }

    private void Cancel()
    {
        _cts.Cancel();
        MudDialog.Cancel();
    }

    public void Dispose() => _cts.Dispose();
}
