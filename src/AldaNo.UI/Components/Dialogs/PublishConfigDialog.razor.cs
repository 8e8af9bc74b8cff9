/*
 * Backs a MudBlazor dialog that edits a private copy of a publish target configuration, so the
 * caller's object is unchanged until Save returns the copy as the dialog result. Every change of
 * workspace type re-runs auth coercion so the auth type matches the workspace type. Testing sends
 * Power BI targets to the deployment service and all others to the processing service, then shows
 * a status line. Remove closes with an Ok result holding null, which the caller can tell apart
 * from Cancel.
 */
using MudBlazor;
using Microsoft.AspNetCore.Components;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components.Dialogs;

public partial class PublishConfigDialog
{
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IAuthService AuthService { get; set; } = null!;
    [Inject] private IProcessingService ProcessingService { get; set; } = null!;
    [Inject] private IDeploymentService DeploymentService { get; set; } = null!;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public PublishTargetConfig? Config { get; set; }

    private PublishTargetConfig _config = new();
    private bool _isTesting = false;
    private string? _testResult;
    private bool _testSuccess;
    private bool _isSwitching = false;

    protected override void OnInitialized()
    {
        // The JSON round-trip makes a deep copy so edits never touch Config before Save; a null
        // Config or a null deserialization gives a default object.
        _config = Config != null
            ? System.Text.Json.JsonSerializer.Deserialize<PublishTargetConfig>(
                System.Text.Json.JsonSerializer.Serialize(Config)) ?? new()
            : new();
        // Coercing on load corrects a stored auth type before it is shown.
        CoerceAuthForWorkspaceType();
    }

    private void OnWorkspaceTypeChanged(WorkspaceType type)
    {
        _config.WorkspaceType = type;
        CoerceAuthForWorkspaceType();
    }

    private void CoerceAuthForWorkspaceType()
    {
        _config.AuthType = WorkspaceAuthRules.Coerce(_config.WorkspaceType, _config.AuthType);
    }

    private async Task SwitchAccountAsync()
    {
        _isSwitching = true;
        _testResult = null;
        // Rendering before the await shows the busy state while sign-in runs.
        StateHasChanged();
        try
        {
            await AuthService.SwitchAccountAsync();
            // CurrentAccount may be null, which leaves the name blank in the message.
            Notifications.Add($"Signed in as {AuthService.CurrentAccount?.Username}", Severity.Success);
        }
        catch (Exception ex)
        {
            Notifications.Add($"Sign-in failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on success and failure alike, so the busy flag is always cleared.
            _isSwitching = false;
            StateHasChanged();
        }
    }

    private void Save()
    {
        MudDialog.Close(DialogResult.Ok(_config));
    }

    private void Cancel()
    {
        MudDialog.Cancel();
    }

    private async Task Remove()
    {
        var confirm = await DialogService.ShowMessageBoxAsync(
            "Remove Publish Server / Workspace",
            "Are you sure you want to remove this publish server configuration?",
            yesText: "Remove",
            cancelText: "Cancel");

        // confirm is nullable, so only an explicit Remove closes the dialog; dismissing the box
        // does nothing.
        if (confirm == true)
        {
            // A null payload signals removal; callers must check the data for null before using
            // it.
            MudDialog.Close(DialogResult.Ok<PublishTargetConfig?>(null));
        }
    }

    private async Task TestConnection()
    {
        _isTesting = true;
        _testResult = null;
        StateHasChanged();

        try
        {
            var result = _config.WorkspaceType == WorkspaceType.PowerBI
                ? await DeploymentService.TestConnectionAsync(_config)
                : await ProcessingService.TestConnectionAsync(_config.ToProcessWorkspaceConfig());
            _testSuccess = result.Success;
            // A successful result prefers the server version, then the message, then a plain
            // "Connected".
            _testResult = result.Success
                ? (!string.IsNullOrEmpty(result.ServerVersion)
                    ? $"Connected — server version: {result.ServerVersion}"
                    : string.IsNullOrEmpty(result.Message) ? "Connected" : $"Connected — {result.Message}")
                : $"Failed: {result.Message}";
        }
        catch (Exception ex)
        {
            // Exceptions are shown in the same "Failed:" form as a failed result.
            _testSuccess = false;
            _testResult = $"Failed: {ex.Message}";
        }
        finally
        {
            _isTesting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Any type not listed gets an empty hint.
    /// </summary>
    private static string GetServerUrlHint(WorkspaceType type) => type switch
    {
        WorkspaceType.PowerBI => "powerbi://api.powerbi.com/v1.0/myorg/WorkspaceName",
        WorkspaceType.AzureAS => "asazure://region.asazure.windows.net/servername",
        WorkspaceType.SSAS => @"localhost\instance or servername",
        _ => ""
    };
}
