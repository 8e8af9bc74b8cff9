using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// One tab per open model. A click makes the model active; the close mark asks through
/// <see cref="CloseModelDialog"/> when the model has unsaved changes, saves on "Save", and closes.
/// </summary>
public partial class TabBar : ComponentBase, IDisposable
{
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private DebugLogService DebugLog { get; set; } = null!;

    protected override void OnInitialized() => SessionService.SessionChanged += OnSessionChanged;

    private void OnSessionChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Cancel keeps the tab open; a failed save keeps it open too, so no edit is lost.
    /// </summary>
    private async Task CloseAsync(OpenModelState model)
    {
        if (model.IsDirty)
        {
            var parameters = new DialogParameters<CloseModelDialog> { { x => x.ModelName, model.DisplayName } };
            var dialog = await DialogService.ShowAsync<CloseModelDialog>("Close Model", parameters);
            var result = await dialog.Result;
            if (result == null || result.Canceled) return;
            if (result.Data as string == "Save")
            {
                try
                {
                    await ModelService.SaveAsync(model);
                }
                catch (Exception ex)
                {
                    DebugLog.LogError("TabBar", $"Save before close failed: {ex.Message}", ex.ToString());
                    Notifications.Add($"Couldn't save '{model.DisplayName}': {ex.Message}", Severity.Error);
                    return;
                }
            }
        }
        SessionService.CloseModel(model.Id);
    }

    public void Dispose() => SessionService.SessionChanged -= OnSessionChanged;
}
