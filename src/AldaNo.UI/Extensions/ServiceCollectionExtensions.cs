using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using BelveFen.TelemetryForge.Desktop;
using SemanticScript.Blazor.Extensions;
using SemanticScript.Core.Completion;
using AldaNo.Core.Connectors;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Ai;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Extensions;

/// <summary>
/// The app's service composition, shared by every host. The host adds what only it can give: the
/// install key store, the native dialogs and app actions, and logging.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers every service the components and their services ask for. One window, one user: the
    /// app-wide state lives in singletons, which the host also resolves from the root provider (save on
    /// close, sign-in). Only what needs a scoped service (MudBlazor's dialogs, the JS runtime) is scoped.
    /// </summary>
    public static IServiceCollection AddAldaNoServices(this IServiceCollection services)
    {
        services.AddMudServices();
        services.AddSemanticScriptEditor();

        // Named clients, by the names the services ask for. The connectors' clients carry no base address:
        // they call full URLs (Microsoft Graph, or the address the user enters with the connection).
        services.AddHttpClient("Fabric", c => c.BaseAddress = new Uri("https://api.fabric.microsoft.com/v1/"));
        services.AddHttpClient("DaxFormatter", c => c.BaseAddress = new Uri("https://www.daxformatter.com/"));
        services.AddHttpClient("DebugLogUpload", c => c.BaseAddress = BelveFenServer.BaseAddress);
        services.AddHttpClient(LicensingService.HttpClientName, c => c.BaseAddress = BelveFenServer.BaseAddress);
        services.AddHttpClient(nameof(SharePointConnector));
        services.AddHttpClient(nameof(RestApiConnector));

        // Logging, settings and licensing.
        services.AddSingleton<DebugLogService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<ThemeService>();
        services.AddSingleton<NotificationService>();
        services.AddSingleton<IAppHandshakeService, AppHandshakeService>();
        services.AddSingleton<ILicensingService, LicensingService>();
        services.AddSingleton<IClerkAuthService, ClerkSignInService>();
        services.AddSingleton<IDebugLogUploadService, DebugLogUploadService>();
        services.AddSingleton<DebugLogUploadPreparer>();
        services.AddSingleton<FileSaveService>();
        services.AddSingleton<UpdateNotificationService>();

        // Telemetry: the gate decides, on every event, whether the tracker hears of it.
        services.AddSingleton<NoOpFeatureTracker>();
        services.AddSingleton<IFeatureTracker>(sp => new GatedFeatureTracker(
            sp.GetRequiredService<NoOpFeatureTracker>(),
            sp.GetRequiredService<ISettingsService>(),
            sp.GetRequiredService<ILicensingService>()));
        services.AddSingleton<IErrorTelemetrySink, FeatureTrackerErrorSink>();

        // Sign-in and the remote services (AuthService keeps its own client id and authority).
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<ITenantDiscoveryService, TenantDiscoveryService>();
        services.AddSingleton<IGroupDirectoryService, GroupDirectoryService>();
        services.AddSingleton<ProjectTenantContext>();
        services.AddSingleton<ProjectTenantAutoBinder>();
        services.AddSingleton<FabricRestClient>();
        services.AddSingleton<IOneLakeItemService, OneLakeItemService>();
        services.AddSingleton<IFabricLakehouseService, FabricLakehouseService>();
        services.AddSingleton<IFabricOntologyService, FabricOntologyService>();
        services.AddSingleton<IDeploymentService, DeploymentService>();
        services.AddSingleton<IProcessingService, ProcessingService>();
        services.AddSingleton<IProfilerService, ProfilerService>();
        services.AddSingleton<IImportService, ImportService>();
        services.AddSingleton<IPbixImportService, PbixImportService>();
        services.AddSingleton<WorkingModelAutoDeployService>();
        services.AddSingleton<DaxQueryTargetService>();

        // Credentials, environments and connectors.
        services.AddSingleton<ICredentialService, FileCredentialService>();
        services.AddSingleton<IEnvironmentService, EnvironmentService>();
        services.AddSingleton<ConnectorRegistry>();
        services.AddSingleton<ISourceSchemaService, SourceSchemaService>();
        services.AddSingleton<PreviewService>();
        services.AddSingleton<ProjectSchemaCache>();

        // The model, its session and its editors.
        services.AddSingleton<IModelService, ModelService>();
        services.AddSingleton<ModelSessionService>();
        services.AddSingleton<SessionService>();
        services.AddSingleton<IModelDiffService, ModelDiffService>();
        services.AddSingleton<IModelSecurityService, ModelSecurityService>();
        services.AddSingleton<ModelRenameService>();
        services.AddSingleton<ModelEditPersistence>();
        services.AddScoped<DiagramObjectActions>();
        services.AddSingleton<IEditorContext, SemanticModelEditorContext>();
        services.AddSingleton<FieldSelectionService>();
        services.AddSingleton<DaxQuerySessionState>();
        services.AddSingleton<DaxValidationService>();
        services.AddSingleton<SynonymService>();
        services.AddSingleton<RolesSecurityService>();
        services.AddSingleton<MeasureHealthService>();
        services.AddSingleton<ModelHealthService>();
        services.AddSingleton<ModelHealthAiCacheService>();
        services.AddSingleton<ModelHealthXlsxService>();
        services.AddSingleton<ExportService>();
        services.AddSingleton<DaxResultExportService>();

        // Projects, ontologies and Git.
        services.AddSingleton<UIStateService>();
        services.AddSingleton<ProjectFileService>();
        services.AddSingleton<ProjectManifestBuilder>();
        services.AddSingleton<ProjectService>();
        services.AddScoped<ProjectLauncher>();
        services.AddSingleton<IOntologyService, OntologyService>();
        services.AddSingleton<FabricOntologyFileService>();
        services.AddSingleton<FabricOntologyPublisher>();
        services.AddSingleton<OntologyXlsxService>();
        services.AddSingleton<OntologySessionService>();
        services.AddSingleton<OntologyRenameService>();
        services.AddSingleton<IGitService, GitService>();
        services.AddSingleton<GitCredentialsResolver>();
        services.AddSingleton<GitAutoFetchService>();

        // AI: every provider's client; the resolver picks the one the settings name.
        services.AddSingleton<AiActivityLogService>();
        services.AddSingleton<IAiCompletionClient, AnthropicCompletionClient>();
        services.AddSingleton<IAiCompletionClient, OpenAiCompatibleCompletionClient>();
        services.AddSingleton<IAiCompletionClient, AzureOpenAiCompletionClient>();
        services.AddSingleton<IAiCompletionClient, AzureFoundryInferenceCompletionClient>();
        services.AddSingleton<IAiCompletionClient, FoundryCompletionClient>();
        services.AddSingleton<AiCompletionClientResolver>();
        services.AddSingleton<OpenAiModelDiscoveryService>();
        services.AddSingleton<IAiDocumentationService, AiDocumentationService>();
        services.AddSingleton<DaxAssistantService>();
        services.AddSingleton<BestPracticeAnalyzerService>();

        return services;
    }
}
