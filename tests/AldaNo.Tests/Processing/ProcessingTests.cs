/*
 * Exercises the processing service against a local Analysis Services instance. The tests deploy a
 * working copy of the sample model and read its structure back. They publish it over XMLA with
 * overwrite on and then off, process two of its tables while collecting progress, and check the
 * error a DAX query gives when its server can't be reached. The service comes from a small service
 * collection that reuses the environment service of the shared CoreHost. Each test builds its own
 * config and its own deserialized sample database.
 */
using System.Runtime.CompilerServices;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.Tests.Core;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.DependencyInjection;

namespace AldaNo.Tests.Processing;

/// <summary>
/// Working server, XMLA publish and processing against a local data source, where the TOM server
/// keeps what was deployed in this process. No call leaves this machine.
/// </summary>
public sealed class ProcessingTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so _core exists when the constructor
    /// asks it for IEnvironmentService; Dispose releases it.
    /// </summary>
    private readonly CoreHost _core = new();
    private readonly IProcessingService _processing;

    /// <summary>
    /// Registers the processing service's collaborators, reuses the environment service instance
    /// held by _core, and resolves IProcessingService once for all tests of this instance.
    /// </summary>
    public ProcessingTests() => _processing = new ServiceCollection()
        .AddLogging()
        .AddHttpClient()
        .AddSingleton<DebugLogService>()
        .AddSingleton<IAuthService, AuthService>()
        .AddSingleton(_core.Get<IEnvironmentService>())
        .AddSingleton<IProcessingService, ProcessingService>()
        .BuildServiceProvider()
        .GetRequiredService<IProcessingService>();

    public void Dispose() => _core.Dispose();

    /// <summary>
    /// Builds a new Windows-authenticated SSAS config for localhost on every call, so a change one
    /// test makes to its config never reaches another.
    /// </summary>
    private static ProcessWorkspaceConfig Local() =>
        new() { WorkspaceType = WorkspaceType.SSAS, ServerUrl = "localhost", AuthType = ProcessWorkspaceAuthType.Windows };

    /// <summary>
    /// CallerFilePath fills here with this source file's path at compile time, so Sample.bim is
    /// found relative to the source tree (Processing/../Data) and not the working directory; each
    /// call deserializes a separate Database.
    /// </summary>
    private static Database Sample([CallerFilePath] string here = "") =>
        Microsoft.AnalysisServices.Tabular.JsonSerializer.DeserializeDatabase(
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(here)!, "..", "Data", "Sample.bim")));

    /// <summary>
    /// Keeps every progress report in arrival order so a test can inspect the last one.
    /// </summary>
    private sealed class Recorder : IProgress<ProcessingProgress>
    {
        public List<ProcessingProgress> Reports { get; } = [];
        public void Report(ProcessingProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task WorkingCopyIsDeployedAndItsStructureReadBack()
    {
        var model = new OpenModelState { DisplayName = "Sample", TomModel = Sample() };

        // A successful EnsureDeployedAsync returns true and sets model.DeployedModelName, which
        // must equal the name the service derives from the display name for the same config.
        Assert.True(await _processing.EnsureDeployedAsync(model, Local()));

        Assert.Equal(_processing.GetDeployedModelName("Sample", Local()), model.DeployedModelName);
        var remote = await _processing.GetRemoteModelStructureAsync(model.DeployedModelName!, Local());
        // Table names must match in the same order, so the remote model is compared to the local
        // TOM model name by name, not just by count.
        Assert.Equal(model.TomModel.Model.Tables.Select(t => t.Name), remote.Model.Tables.Select(t => t.Name));
    }

    [Fact]
    public async Task XmlaPublishLandsOnTheServerAndRefusesToOverwriteWhenTurnedOff()
    {
        var target = new PublishTargetConfig
        {
            WorkspaceType = WorkspaceType.SSAS, ServerUrl = "localhost", AuthType = ProcessWorkspaceAuthType.Windows,
            TargetDatabaseName = "Sample Published"
        };

        var result = await _processing.PublishXmlaAsync(Sample(), target, processAfterDeploy: false);

        // The joined error list is the assertion message, so a failed publish shows why it failed.
        Assert.True(result.Success, string.Join("; ", result.Errors ?? []));
        Assert.NotNull(await _processing.GetRemoteModelStructureAsync("Sample Published", target.ToProcessWorkspaceConfig()));

        // Publishing the same database name again with overwrite off must fail with exactly one
        // error that mentions the existing database.
        target.OverwriteExisting = false;
        var again = await _processing.PublishXmlaAsync(Sample(), target, processAfterDeploy: false);
        Assert.False(again.Success);
        Assert.Contains("already exists", Assert.Single(again.Errors));
    }

    [Fact]
    public async Task TablesOfTheDeployedModelAreProcessed()
    {
        var model = new OpenModelState { DisplayName = "Sample", TomModel = Sample() };
        Assert.True(await _processing.EnsureDeployedAsync(model, Local()));
        var progress = new Recorder();

        // Processes two named tables in Full mode; Recorder keeps each progress report.
        await _processing.ProcessTablesAsync(model.DeployedModelName!, ["Sales", "Product"], Local(), ProcessingMode.Full, progress);

        // The last report must show 100 percent and one completed step per requested table, here
        // 2.
        var last = progress.Reports[^1];
        Assert.Equal(100, last.PercentComplete);
        Assert.Equal(2, last.Steps.Count);
        Assert.All(last.Steps, s => Assert.Equal(ProcessingStepStatus.Completed, s.Status));
    }

    [Fact]
    public async Task UnreachableQueryTargetGivesTheTranslatedError()
    {
        // Port 1 on localhost is used as a server address with nothing listening, so the
        // connection fails.
        var config = new ProcessWorkspaceConfig { WorkspaceType = WorkspaceType.SSAS, ServerUrl = "localhost:1", AuthType = ProcessWorkspaceAuthType.Windows };

        var result = await _processing.ExecuteDaxAsync("Sample", "EVALUATE Sales", config);

        Assert.False(result.IsSuccess);
        // The message must start with the translated wording, quoting the server address as
        // configured.
        Assert.StartsWith("Couldn't connect to 'localhost:1'", result.ErrorMessage);
    }
}
