/*
 * Builds a ServiceProvider of the Core services in which settings, credentials and project
 * configuration all point at an appdata folder inside a new temporary root. Every service is a
 * singleton, so each Get on one host returns the same instance. CopySample copies the test Data
 * folder, which it finds next to this source file through CallerFilePath, into a subfolder of that
 * root, and returns the .bim path and the TMDL definition folder. Dispose releases the services
 * before it deletes the root.
 */
using System.Runtime.CompilerServices;
using AldaNo.Core.Connectors;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AldaNo.Tests.Core;

/// <summary>
/// The Core services wired as the program wires them, with app data, settings, credentials and
/// projects kept in a temporary folder that holds copies of the sample model.
/// </summary>
internal sealed class CoreHost : IDisposable
{
    /// <summary>
    /// Each host creates its own new folder under the system temp path with the "aldano-tests-"
    /// prefix, so tests running side by side get separate files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("aldano-tests-").FullName;
    public ServiceProvider Services { get; }

    public CoreHost()
    {
        var appData = Path.Combine(Root, "appdata");
        // Services that need paths are built by factory lambdas so the override arguments can be
        // passed in. Settings go to appdata/settings.json, and credentials and project
        // configuration go to appdata itself.
        Services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<DebugLogService>()
            .AddSingleton<ISettingsService>(sp => new SettingsService(
                sp.GetRequiredService<ILogger<SettingsService>>(), sp.GetRequiredService<DebugLogService>(),
                Path.Combine(appData, "settings.json")))
            .AddSingleton<ICredentialService>(sp => new FileCredentialService(
                sp.GetRequiredService<ILogger<FileCredentialService>>(), sp.GetRequiredService<DebugLogService>(),
                appDataPathOverride: appData))
            .AddSingleton<IEnvironmentService, EnvironmentService>()
            .AddSingleton<IModelService, ModelService>()
            .AddSingleton<ModelSessionService>()
            .AddSingleton<IGitService, GitService>()
            .AddSingleton<UIStateService>()
            .AddSingleton<GitCredentialsResolver>()
            .AddSingleton<ProjectFileService>()
            .AddSingleton<IOntologyService, OntologyService>()
            .AddSingleton(sp => new ProjectService(
                sp.GetRequiredService<DebugLogService>(), sp.GetRequiredService<ModelSessionService>(),
                sp.GetRequiredService<IModelService>(), sp.GetRequiredService<UIStateService>(),
                sp.GetRequiredService<GitCredentialsResolver>(), sp.GetRequiredService<ProjectFileService>(),
                configRootOverride: appData))
            .AddSingleton<ModelHealthService>()
            .AddSingleton<BestPracticeAnalyzerService>()
            .BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public IModelService Models => Get<IModelService>();

    /// <summary>A fresh copy of the sample .bim and TMDL folder in <paramref name="folder"/> under the root.</summary>
    public (string Bim, string Tmdl) CopySample(string folder = "models", [CallerFilePath] string here = "")
    {
        // The compiler fills in here with the path of this source file at build time. The Data
        // folder is therefore looked up beside the source tree, not the build output, and that
        // tree must exist where the tests run.
        var data = Path.Combine(Path.GetDirectoryName(here)!, "..", "Data");
        var target = Path.Combine(Root, folder);
        foreach (var file in Directory.EnumerateFiles(data, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(data, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            // File.Copy without overwrite throws when the target already exists, so calling
            // CopySample twice with the same folder on one host fails.
            File.Copy(file, copy);
        }
        return (Path.Combine(target, "Sample.bim"), Path.Combine(target, "Sample.SemanticModel", "definition"));
    }

    public void Dispose()
    {
        Services.Dispose();
        // Deletion can fail while a file in the root is still open. Those two errors are
        // swallowed, so cleanup does not change a test's result.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
