/*
 * Edits a JSON round-trip copy of the passed config, so the caller's object is never modified by
 * this dialog. Save returns the copy through DialogResult.Ok, Cancel returns nothing, and a
 * confirmed Remove returns an Ok result carrying null. Auth type is coerced to fit the workspace
 * type both on init and on every type change. The account switch and connection test each set a
 * busy flag, clear the previous test message and re-render before and after their await.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;
using System.Text.Json;

namespace AldaNo.UI.Components.Dialogs;

/// <summary>
/// Dialog for editing one reusable processing/connection config
/// (a <see cref="ProcessWorkspaceConfig"/>).
/// The edited copy is returned to the caller on save.
/// </summary>
public partial class WorkspaceConfigDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public ProcessWorkspaceConfig? Config { get; set; }

    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IAuthService AuthService { get; set; } = null!;
    [Inject] private IProcessingService ProcessingService { get; set; } = null!;

    private ProcessWorkspaceConfig _config = new();
    private bool _isTesting;
    private string? _testResult;
    private bool _testSuccess;
    private bool _isSwitching;

    protected override void OnInitialized()
    {
        // Serializing and deserializing produces an independent instance, so cancelling discards
        // all edits; a null Config starts from defaults instead.
        _config = Config != null
            ? JsonSerializer.Deserialize<ProcessWorkspaceConfig>(JsonSerializer.Serialize(Config))!
            : new ProcessWorkspaceConfig();

        // A loaded config may carry an auth type that its workspace type does not allow, so it is
        // corrected before the first render.
        CoerceAuthForWorkspaceType();
    }

    private void OnWorkspaceTypeChanged(WorkspaceType type)
    {
        _config.WorkspaceType = type;
        // The type must be assigned before coercing, because Coerce reads the new WorkspaceType.
        CoerceAuthForWorkspaceType();
    }

    private void CoerceAuthForWorkspaceType()
    {
        _config.AuthType = AldaNo.Core.Helpers.WorkspaceAuthRules
            .Coerce(_config.WorkspaceType, _config.AuthType);
    }

    private async Task SwitchAccountAsync()
    {
        _isSwitching = true;
        _testResult = null;
        // Rendering before the await lets the busy state show; the finally block clears it even
        // when sign-in throws.
        StateHasChanged();

        try
        {
            await AuthService.SwitchAccountAsync();
            Notifications.Add($"Signed in as {AuthService.CurrentAccount?.Username}", Severity.Success);
        }
        catch (Exception ex)
        {
            Notifications.Add($"Sign-in failed: {ex.Message}", Severity.Error);
        }
        finally
        {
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
            "Remove Working Server / Workspace",
            "Are you sure you want to remove this working server configuration?",
            yesText: "Remove",
            cancelText: "Cancel");
        // The message box result is nullable, so a dismissed box (null) is treated like Cancel and
        // only an explicit true removes.
        if (confirm == true)
        {
            // Null data in an Ok result marks removal, which the caller must tell apart from a
            // cancelled dialog.
            MudDialog.Close(DialogResult.Ok<ProcessWorkspaceConfig?>(null));
        }
    }

    private async Task TestConnection()
    {
        _isTesting = true;
        _testResult = null;
        StateHasChanged();

        try
        {
            // Add feedback in case of browser login flow.
            if (_config.AuthType == ProcessWorkspaceAuthType.EntraIDMFA)
            {
                Notifications.Add("Signing in to Azure AD...", Severity.Info);
            }

            var result = await ProcessingService.TestConnectionAsync(_config);
            _testSuccess = result.Success;
            // An empty version gives "Connected", version 16.0 gives "Connected — server version:
            // 16.0", and failure shows result.Message.
            _testResult = result.Success
                ? string.IsNullOrEmpty(result.ServerVersion)
                    ? "Connected"
                    : $"Connected — server version: {result.ServerVersion}"
                : $"Failed: {result.Message}";
        }
        catch (Exception ex)
        {
            // A thrown exception is shown in the same "Failed:" form as a reported failure.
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
    /// Any workspace type not listed gets an empty hint.
    /// </summary>
    private static string GetServerUrlHint(WorkspaceType type) => type switch
    {
        WorkspaceType.PowerBI => "powerbi://api.powerbi.com/v1.0/myorg/WorkspaceName",
        WorkspaceType.AzureAS => "asazure://region.asazure.windows.net/servername",
        WorkspaceType.SSAS => "localhost\\instance or servername",
        _ => ""
    };
}
