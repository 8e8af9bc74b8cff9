using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Components;

public partial class ProcessRemoteDialog
{
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private IEnvironmentService EnvironmentService { get; set; } = null!;
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    private List<EnvironmentProfile> _environments = new();
    private Guid? _selectedEnvironmentId;
    private Guid? _activeEnvironmentId;
    private EnvironmentProfile? _selectedEnvironment;
    private ProcessingMode _selectedMode = ProcessingMode.Full;

    protected override void OnInitialized()
    {
        if (SessionService.ActiveModel == null) return;

        var set = EnvironmentService.GetEnvironments(SessionService.ActiveModel);
        if (set == null) return;

        // The point of processing is to refresh a model already published to the environment.
        _environments = set.Profiles.Where(e => e.PublishTarget != null).ToList();
        _activeEnvironmentId = set.ActiveProfileId;

        var defaultEnv =
            _environments.FirstOrDefault(e => e.Id == _activeEnvironmentId && HasPublishedModel(e))
            ?? _environments.FirstOrDefault(HasPublishedModel);

        if (defaultEnv != null)
        {
            _selectedEnvironmentId = defaultEnv.Id;
            _selectedEnvironment = defaultEnv;
        }
    }

    private void SelectEnvironment(EnvironmentProfile env)
    {
        if (!HasPublishedModel(env)) return;
        _selectedEnvironmentId = env.Id;
        _selectedEnvironment = env;
    }

    /// <summary>
    /// An environment can only be processed once the model has been published to it.
    /// </summary>
    private static bool HasPublishedModel(EnvironmentProfile env) =>
        env.PublishTarget != null && !string.IsNullOrWhiteSpace(env.PublishTarget.TargetDatabaseName);

    /// <summary>
    /// The model name used when processing on the remote: the name the model was published under.
    /// </summary>
    private string RemoteModelName(EnvironmentProfile env) =>
        env.PublishTarget?.TargetDatabaseName ?? SessionService.ActiveModel?.TomModel?.Model?.Name ?? "";

    private static string GetColorClass(string color) => color switch
    {
        "Blue" => "env-blue",
        "Green" => "env-green",
        "Orange" => "env-orange",
        "Red" => "env-red",
        "Purple" => "env-purple",
        _ => "env-blue"
    };

    private void Cancel() => MudDialog.Cancel();

    private void Submit()
    {
        if (_selectedEnvironment == null)
            return;

        MudDialog.Close(DialogResult.Ok(new ProcessRemoteRequest(_selectedEnvironment.Id, _selectedMode)));
    }

    /// <summary>
    /// The environment and processing mode to run against.
    /// </summary>
    public record ProcessRemoteRequest(Guid EnvironmentId, ProcessingMode Mode);
}
