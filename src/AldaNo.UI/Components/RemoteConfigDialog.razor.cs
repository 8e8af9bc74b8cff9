/*
 * Edits the repository's origin URL and its credentials for the repository at RepoPath.
 * OnInitialized reads the current URL and pre-fills the auth type, username and SSH key path from
 * what the resolver returns for that URL and the active project; the stored token itself is never
 * loaded into the form. Test writes the typed URL to the repository and then tests it with
 * TypedCredentials. Save writes the URL, stores new PAT or SSH credentials and closes the dialog
 * with the trimmed URL as its result.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// Sets the repository's "origin" URL and the credentials used for it (stored for the active
/// project when there is one, else for the remote's host), and tests the connection.
/// </summary>
public partial class RemoteConfigDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject] private IGitService GitService { get; set; } = null!;
    [Inject] private GitCredentialsResolver CredentialsResolver { get; set; } = null!;
    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private ISettingsService SettingsService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;

    [Parameter] public string RepoPath { get; set; } = "";

    private string _url = "";
    private GitAuthType _authType;
    private string _username = "git";
    private string _pat = "";
    private string _sshKeyPath = "";
    private string _sshPassphrase = "";
    private bool _testing;
    private GitConnectionTestResult? _testResult;

    /// <summary>
    /// Null when no project is open; the resolver and store calls receive it as it is.
    /// </summary>
    private Guid? ProjectId => ProjectService.ActiveProject?.Id;

    protected override void OnInitialized()
    {
        // A missing remote becomes an empty string so the later Trim calls have a value to work
        // on.
        _url = GitService.GetRemoteUrl(RepoPath) ?? "";
        // _pat stays empty here on purpose, so an unchanged token field makes TypedCredentials and
        // Save fall back to the stored token.
        var stored = CredentialsResolver.Resolve(_url, ProjectId);
        _authType = stored.AuthType;
        _username = stored.Username ?? "git";
        // Key path falls back from the stored credentials to the global SSH key setting, then to
        // an empty string.
        _sshKeyPath = stored.SshKeyPath ?? SettingsService.Settings.SshKeyPath ?? "";
    }

    /// <summary>The credentials typed in the dialog; an empty token falls back to the stored one.</summary>
    private GitCredentials TypedCredentials() => _authType switch
    {
        GitAuthType.Pat when string.IsNullOrWhiteSpace(_pat) => CredentialsResolver.Resolve(_url.Trim(), ProjectId),
        GitAuthType.Pat => new GitCredentials(GitAuthType.Pat, Pat: _pat.Trim(), Username: _username),
        GitAuthType.Ssh => new GitCredentials(GitAuthType.Ssh, SshKeyPath: _sshKeyPath.Trim(),
            SshPassphrase: string.IsNullOrEmpty(_sshPassphrase) ? null : _sshPassphrase),
        _ => new GitCredentials(GitAuthType.None),
    };

    /// <summary>The test reaches the URL typed here, so it is written to the repository first.</summary>
    private async Task Test()
    {
        _testing = true;
        // Clearing the old result stops a previous outcome from showing while the new test runs.
        _testResult = null;
        try
        {
            // This changes origin in the repository before any Save, and Cancel does not restore
            // the previous URL.
            GitService.SetRemoteUrl(RepoPath, "origin", _url.Trim());
            _testResult = await GitService.TestRemoteConnectionAsync(RepoPath, TypedCredentials());
        }
        catch (Exception ex)
        {
            // Any exception becomes an Unknown status carrying its message, which TestMessage
            // shows through its default branch.
            _testResult = new GitConnectionTestResult(GitConnectionStatus.Unknown, ex.Message);
        }
        finally
        {
            _testing = false;
        }
    }

    /// <summary>
    /// For the prefixed cases, a null Message adds nothing to the string: AuthenticationFailed with
    /// no message reads "The remote refused the credentials. ".
    /// </summary>
    private static string TestMessage(GitConnectionTestResult result) => result.Status switch
    {
        GitConnectionStatus.Ok => "Connected.",
        GitConnectionStatus.AuthenticationFailed => "The remote refused the credentials. " + result.Message,
        GitConnectionStatus.NoRemote => result.Message ?? "No remote is configured.",
        GitConnectionStatus.NetworkUnreachable => "The remote can't be reached. " + result.Message,
        _ => result.Message ?? "The connection failed.",
    };

    private void Save()
    {
        var url = _url.Trim();
        try
        {
            GitService.SetRemoteUrl(RepoPath, "origin", url);
            // A token is stored only when one was typed, and an SSH key only when a path is set.
            // Auth type None writes the URL and stores nothing.
            if (_authType == GitAuthType.Pat && !string.IsNullOrWhiteSpace(_pat))
                CredentialsResolver.StorePat(url, _pat.Trim(), _username, ProjectId);
            else if (_authType == GitAuthType.Ssh && !string.IsNullOrWhiteSpace(_sshKeyPath))
                CredentialsResolver.StoreSsh(url, _sshKeyPath.Trim(), string.IsNullOrEmpty(_sshPassphrase) ? null : _sshPassphrase, ProjectId);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("RemoteConfigDialog", $"Saving the remote failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Couldn't save the remote: {ex.Message}", Severity.Error);
            // On failure the dialog stays open with the typed values, so the user can correct them
            // and retry.
            return;
        }
        Notifications.Add("Remote saved", Severity.Success);
        // The dialog result is the trimmed URL that was written to origin.
        MudDialog.Close(DialogResult.Ok(url));
    }

    private void Cancel() => MudDialog.Cancel();
}
