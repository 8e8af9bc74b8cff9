/*
 * Drives UI components with bUnit on top of the program's own service composition, checking branch
 * display, the staged diff view, the DAX query target, publishing and processing. The constructor
 * hands this context to StartTests.Compose before any test runs, while a separate CoreHost only
 * provides sample copies under its Root. OpenAsync and Show copy the way the program opens a model
 * and a dialog, so most tests register a model with ModelSessionService, render a component or
 * dialog provider, and click buttons found by their trimmed text. Results that arrive
 * asynchronously are checked with WaitForAssertion, which retries until the markup matches or
 * times out.
 */
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.Tests.Core;
using AldaNo.Tests.Start;
using AldaNo.UI.Components;
using AldaNo.UI.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace AldaNo.Tests.UI;

/// <summary>
/// Branches pane, DAX query target, publish and processing on the program's composition, with the
/// sample model open and the in-process server as the working server (G7, E1, H5, H6).
/// </summary>
public sealed class MendsTests : BunitContext, IAsyncLifetime
{
    /// <summary>
    /// Only supplies sample files and a scratch Root; the services under test come from the bUnit
    /// container, not from this host.
    /// </summary>
    private readonly CoreHost _files = new();

    public MendsTests() => StartTests.Compose(this);

    /// <summary>
    /// Nothing to prepare; the interface is implemented so xUnit's async cleanup can run
    /// DisposeAsync.
    /// </summary>
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Deletes the sample copies, then disposes the bUnit context with its services.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync()
    {
        _files.Dispose();
        return DisposeAsync().AsTask();
    }

    /// <summary>
    /// GetRequiredService throws when the composition lacks T, so a missing registration fails the
    /// test at once.
    /// </summary>
    private T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Builds a new config on each call, so a change made to one instance cannot carry into the
    /// next use.
    /// </summary>
    private static ProcessWorkspaceConfig Local() =>
        new() { WorkspaceType = WorkspaceType.SSAS, ServerUrl = "localhost", AuthType = ProcessWorkspaceAuthType.Windows };

    /// <summary>The sample model opened as the Files explorer opens a TMDL folder, named <paramref name="name"/>.</summary>
    private async Task<OpenModelState> OpenAsync(string name)
    {
        // Only the TMDL copy is used, and the model is added to the session so components reading
        // the open models see it.
        var model = await Get<IModelService>().OpenTmdlFolderAsync(_files.CopySample().Tmdl);
        // Renaming lets a test give the model its own display name, such as Api.
        model.DisplayName = name;
        Get<ModelSessionService>().AddModel(model);
        return model;
    }

    /// <summary>Opens <typeparamref name="T"/> as the program's dialogs open.</summary>
    private IRenderedComponent<MudDialogProvider> Show<T>(DialogParameters? parameters = null) where T : IComponent
    {
        // Dialogs render inside MudDialogProvider, so the provider is rendered first and returned
        // for finding the dialog's buttons.
        var cut = Render<MudDialogProvider>();
        // ShowAsync runs on the renderer's dispatcher, and Wait blocks until it is shown, titled
        // with the type name and given empty parameters when none are passed.
        cut.InvokeAsync(() => Get<IDialogService>().ShowAsync<T>(typeof(T).Name, parameters ?? [])).Wait();
        return cut;
    }

    [Fact]
    public async Task The_branches_pane_shows_the_current_branch_after_a_create_or_a_switch_here_or_elsewhere()
    {
        await OpenAsync("Sample");
        var (git, repo) = (Get<IGitService>(), Path.Combine(_files.Root, "models"));
        git.InitRepo(repo);
        // Every change is staged one file at a time and committed, so a first branch exists to
        // switch back to.
        foreach (var change in git.GetStatus(repo).ToList()) git.StageFile(repo, change.RelativePath);
        git.CreateCommit(repo, "Add the sample model");
        // After the first commit the new repository has exactly one local branch; its name is read
        // rather than assumed.
        var first = Assert.Single(git.GetLocalBranches(repo)).FriendlyName;
        var cut = Render<BranchesPanel>();
        // Reads the name in the row marked current, so each step checks what the pane highlights.
        string Current() => cut.Find(".branch-row.current .branch-name").TextContent;

        cut.FindAll("button").Single(b => b.TextContent.Trim() == "New Branch").Click();
        cut.Find(".create-branch-form input").Change("feature");
        cut.FindAll("button").Single(b => b.TextContent.Trim() == "Create").Click();
        Assert.Equal("feature", Current());

        // Clicking the first branch's row switches back to it from the pane itself.
        cut.FindAll(".branch-row").Single(r => r.TextContent.Contains(first)).Click();
        Assert.Equal(first, Current());

        // A switch made elsewhere (the Git panel) reaches the pane too.
        git.SwitchBranch(repo, "feature");
        // The switch goes straight through IGitService with no click, so the pane must pick it up
        // on its own, which WaitForAssertion allows time for.
        cut.WaitForAssertion(() => Assert.Equal("feature", Current()));
    }

    [Fact]
    public void The_staged_diff_shows_the_staged_version_and_the_working_toggle_the_later_edit()
    {
        var (git, repo) = (Get<IGitService>(), Path.Combine(_files.Root, "repo"));
        git.InitRepo(repo);
        // One file in three states: committed text, a staged edit, then an unstaged working edit,
        // so the staged and working views differ.
        File.WriteAllText(Path.Combine(repo, "notes.txt"), "first\n");
        git.StageFile(repo, "notes.txt");
        git.CreateCommit(repo, "Add notes");
        File.WriteAllText(Path.Combine(repo, "notes.txt"), "staged\n");
        git.StageFile(repo, "notes.txt");
        File.WriteAllText(Path.Combine(repo, "notes.txt"), "working\n");

        // ShowStaged set to true starts the viewer on the staged version.
        var cut = Render<DiffViewerTab>(p => p.Add(t => t.DiffState, new DiffViewState { RepoPath = repo, FilePath = "notes.txt", ShowStaged = true }));
        cut.WaitForAssertion(() => Assert.Contains("staged", cut.Find(".diff-panes").TextContent));
        // Checked after the wait, so the working text is truly absent from the staged render
        // rather than not loaded yet.
        Assert.DoesNotContain("working", cut.Find(".diff-panes").TextContent);

        // The Working toggle switches to the unstaged edit without re-rendering the component from
        // outside.
        cut.FindAll("button").Single(b => b.TextContent.Trim() == "Working").Click();
        cut.WaitForAssertion(() => Assert.Contains("working", cut.Find(".diff-panes").TextContent));
    }

    [Fact]
    public async Task The_dax_query_names_the_database_the_working_deploy_made_whether_or_not_the_model_is_open()
    {
        var tmdl = _files.CopySample().Tmdl;
        // A .platform file is written beside the TMDL folder with a display name that differs from
        // the model's.
        File.WriteAllText(Path.Combine(tmdl, "..", ".platform"), """{ "metadata": { "displayName": "Shop" } }""");
        var model = await Get<IModelService>().OpenTmdlFolderAsync(tmdl);
        Get<ModelSessionService>().AddModel(model);
        model.ProcessWorkspace = Local();
        // The workspace is set on the open state and as an annotation in the model, then saved, so
        // the files on disk name the same server after the model is closed.
        ProcessWorkspaceAnnotation.Write(model.TomModel!.Model, Local());
        await Get<IModelService>().SaveAsync(model);
        // Once deployed, model.DeployedModelName holds the database name the query pane is
        // expected to target.
        Assert.True(await Get<IProcessingService>().EnsureDeployedAsync(model, Local()));
        var query = Get<DaxQuerySessionState>();

        // The DAX query pane names a project model after its folder, open or not.
        await query.SelectModelAsync(tmdl, "Sample", isTmdl: true);
        Assert.Equal(model.DeployedModelName, query.SelectedTarget?.DeployedModelName);
        // With the model closed, the second selection can only work from the files, and it has to
        // give the same name.
        Get<ModelSessionService>().CloseModel(model.Id);
        await query.SelectModelAsync(tmdl, "Sample", isTmdl: true);
        Assert.Equal(model.DeployedModelName, query.SelectedTarget?.DeployedModelName);
    }

    [Fact]
    public async Task Processing_and_publishing_take_the_web_api_address_of_the_environment()
    {
        var (model, environments, processing) = (await OpenAsync("Api"), Get<IEnvironmentService>(), Get<IProcessingService>());
        // The base URL role marks the property that holds the data source's web API address.
        var basic = new Dictionary<string, string> { [WebSourceParameters.BaseUrlRole] = "http://127.0.0.1:18138/basic" };
        environments.AddDataSource(model, "Api", WebSourceParameters.ConnectorType, basic);
        // Ensure returns the name of the model expression that holds the address parameter, used
        // below to read the deployed value and to match the error text.
        var (baseUrl, _) = WebSourceParameters.Ensure(model.TomModel!.Model, "Api", basic);
        var prod = environments.AddEnvironment(model, "Prod");
        // Prod overrides the address; once Prod is active, the deploy must carry its value, not
        // the one given when the source was added.
        prod.DataSources["Api"].Properties[WebSourceParameters.BaseUrlRole] = "http://127.0.0.1:18138/basic-prod";
        environments.UpdateEnvironment(model, prod);
        environments.SetActiveEnvironment(model, prod.Id);

        Assert.True(await processing.EnsureDeployedAsync(model, Local()));
        var deployed = await processing.GetRemoteModelStructureAsync(model.DeployedModelName!, Local());
        // Reads the expression back from the server to confirm that the active environment's
        // address was written into it.
        Assert.Equal("http://127.0.0.1:18138/basic-prod", WebSourceParameters.ReadParameterValue(deployed.Model.Expressions[baseUrl].Expression));

        // A new environment holds the connection without an address, which stops the publish.
        var test = environments.AddEnvironment(model, "Test");
        // A separate target database keeps this publish apart from the processing deploy above.
        test.PublishTarget = new PublishTargetConfig
            { WorkspaceType = WorkspaceType.SSAS, ServerUrl = "localhost", AuthType = ProcessWorkspaceAuthType.Windows, TargetDatabaseName = "Api Test" };
        environments.UpdateEnvironment(model, test);
        environments.SetActiveEnvironment(model, test.Id);
        var cut = Show<PublishDialog>();
        cut.FindAll("button").Single(b => b.TextContent.Trim() == "Publish").Click();

        // The dialog is expected to name the missing value as the expression name followed by
        // (parameter).
        cut.WaitForAssertion(() => Assert.Contains($"{baseUrl} (parameter)", cut.Markup));

        // Removing the connection takes its parameters with it, so the publish, opened again, goes through.
        cut.FindAll("button").Single(b => b.TextContent.Trim() == "OK").Click();
        cut.WaitForAssertion(() => cut.FindAll("button").Single(b => b.TextContent.Trim() == "Cancel").Click());
        environments.RemoveDataSource(model, "Api");
        // Removing the source leaves no parameters owned by Api in the model.
        Assert.Empty(WebSourceParameters.OwnedBy(model.TomModel.Model, "Api"));
        // A new dialog in the same provider makes the second publish start from fresh state.
        await cut.InvokeAsync(() => Get<IDialogService>().ShowAsync<PublishDialog>("Publish"));
        cut.WaitForAssertion(() => cut.FindAll("button").Single(b => b.TextContent.Trim() == "Publish").Click());
        // Success is read from the latest notification rather than from the dialog markup.
        cut.WaitForAssertion(() => Assert.Contains("published successfully", Get<NotificationService>().Latest?.Text));
    }

    [Fact]
    public async Task Publish_with_overwrite_unticked_refuses_an_existing_database()
    {
        var (model, environments) = (await OpenAsync("Sample"), Get<IEnvironmentService>());
        var env = environments.AddEnvironment(model, "Test");
        env.PublishTarget = new PublishTargetConfig
        {
            WorkspaceType = WorkspaceType.SSAS, ServerUrl = "localhost", AuthType = ProcessWorkspaceAuthType.Windows,
            TargetDatabaseName = "Sample Kept"
        };
        environments.UpdateEnvironment(model, env);
        environments.SetActiveEnvironment(model, env.Id);
        // Publishes once outside the dialog, so the target database already exists when the dialog
        // opens.
        Assert.True((await Get<IProcessingService>().PublishXmlaAsync(model.TomModel!, env.PublishTarget, false)).Success);
        var cut = Show<PublishDialog>();

        // The checkbox is unticked by invoking its ValueChanged on the renderer's dispatcher, as a
        // user toggle would.
        await cut.InvokeAsync(() => cut.FindComponents<MudCheckBox<bool>>()
            .Single(c => c.Instance.Label == "Overwrite if database exists").Instance.ValueChanged.InvokeAsync(false));
        cut.FindAll("button").Single(b => b.TextContent.Trim() == "Publish").Click();

        // The refusal reaches the user as a notification rather than a dialog message.
        cut.WaitForAssertion(() => Assert.Contains("already exists", Get<NotificationService>().Latest?.Text));
    }

    [Fact]
    public async Task A_model_reading_a_lakehouse_opened_from_disk_processes_to_100_percent()
    {
        var (tmdl, processing) = (_files.CopySample().Tmdl, Get<IProcessingService>());
        // Saved once, so the folder holds its environments before the lakehouse is added.
        await Get<IModelService>().SaveAsync(await Get<IModelService>().OpenTmdlFolderAsync(tmdl));
        // Adds a lakehouse expression and a table partition that reads it by writing TMDL straight
        // to disk, outside the model service.
        File.WriteAllText(Path.Combine(tmdl, "expressions.tmdl"),
            "expression 'DL Lake' = AzureStorage.DataLake(\"https://onelake.dfs.fabric.microsoft.com/ws-1/lake-1\")\n");
        File.WriteAllText(Path.Combine(tmdl, "tables", "Lake.tmdl"), "table Lake\n\tlineageTag: lake\n\n\tpartition Lake = m\n\t\tmode: import\n\t\tsource = #\"DL Lake\"\n");
        // Reopened from disk, so the open itself has to find the new lakehouse source.
        var model = await Get<IModelService>().OpenTmdlFolderAsync(tmdl);
        Get<ModelSessionService>().AddModel(model);

        // The open registers the lakehouse where the expression reads it, and marks the model changed.
        var lake = Get<IEnvironmentService>().GetActiveEnvironment(model).DataSources["DL Lake"].Properties;
        // The workspace and item ids come from the last two path segments of the lake address,
        // here ws-1 and lake-1.
        Assert.Equal(("ws-1", "lake-1"), (lake[OneLakeSource.WorkspaceIdProperty], lake[OneLakeSource.ItemIdProperty]));
        Assert.True(model.IsDirty);
        Assert.True(await processing.EnsureDeployedAsync(model, Local()));
        // The modal receives the processing work as a delegate and runs it with its own progress
        // reporter and cancellation token.
        var cut = Show<ProcessingProgressModal>(new DialogParameters
        {
            { "ProcessingTask", new Func<IProgress<ProcessingProgress>, CancellationToken, Task>((progress, ct) =>
                processing.ProcessTablesAsync(model.DeployedModelName!, ["Sales", "Product", "Lake"], Local(), ProcessingMode.Full, progress, ct)) }
        });

        // The Close button appears once processing ends, so it serves as the completion signal.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), b => b.TextContent.Trim() == "Close"));
        // Full processing of all three tables, Lake included, has to end at 100 percent.
        Assert.Equal(100, cut.FindComponent<ProcessingProgressIndicator>().Instance.Progress.PercentComplete);
    }
}
