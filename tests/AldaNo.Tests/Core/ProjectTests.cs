using AldaNo.Core.Services;

namespace AldaNo.Tests.Core;

/// <summary>Creating a project, adding a model to it and opening it again (B1, B2).</summary>
public sealed class ProjectTests : IDisposable
{
    private readonly CoreHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task ProjectKeepsItsModelAcrossCloseAndReopen()
    {
        var projects = _host.Get<ProjectService>();
        var session = _host.Get<ModelSessionService>();
        await projects.LoadAsync();
        var folder = Path.Combine(_host.Root, "Demo");
        Directory.CreateDirectory(folder);

        // As the launcher opens a new project, then the files explorer adds a model to it.
        var project = await projects.CreateProjectAsync("Demo", folder);
        await projects.RestoreProjectAsync(project);
        var bim = _host.CopySample("Demo").Bim;
        session.AddModel(await _host.Models.OpenBimAsync(bim));
        await projects.AddModelToManifestAsync(folder, bim);
        await projects.SaveAndCloseCurrentProjectAsync();
        Assert.Empty(session.OpenModels);

        await projects.LoadAsync();
        var entry = Assert.Single(projects.Projects);
        await projects.RestoreProjectAsync((await projects.LoadProjectByIdAsync(entry.Id))!);

        Assert.Equal("Demo", projects.ActiveProject!.Name);
        Assert.Equal(bim, Assert.Single(session.OpenModels).FilePath);
        var manifest = await _host.Get<ProjectFileService>().ReadAsync(folder);
        Assert.Equal("Sample.bim", Assert.Single(manifest!.Models).Path);
    }
}
