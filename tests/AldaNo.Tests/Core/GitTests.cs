/*
 * Runs one repository life cycle with the Git service on a copy of the sample placed in a folder
 * named repo. The repo is initialised, every file shows as untracked, staging turns every file to
 * added, and the commit leaves a clean status with one commit. A measure edit saved through the
 * model service then shows Sales.tmdl as modified, and discarding it brings the original
 * expression back.
 */
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Tests.Core;

/// <summary>A model kept in a new local repository: init, stage, commit, discard (G1, G3, G4).</summary>
public sealed class GitTests : IDisposable
{
    private readonly CoreHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task SavedModelIsStagedCommittedAndAnEditDiscarded()
    {
        var git = _host.Get<IGitService>();
        var repo = Path.Combine(_host.Root, "repo");
        var tmdl = _host.CopySample("repo").Tmdl;

        git.InitRepo(repo);
        // The root that comes back may end with a directory separator, so it is trimmed before it
        // is compared with the plain path.
        Assert.Equal(repo, git.FindRepoRoot(tmdl)?.TrimEnd(Path.DirectorySeparatorChar));
        var changes = git.GetStatus(repo).ToList();
        Assert.All(changes, c => Assert.Equal(GitFileState.Untracked, c.State));
        foreach (var change in changes) git.StageFile(repo, change.RelativePath);
        Assert.All(git.GetStatus(repo), c => Assert.Equal(GitFileState.Added, c.State));
        git.CreateCommit(repo, "Add the sample model");

        Assert.Empty(git.GetStatus(repo));
        Assert.Equal("Add the sample model", Assert.Single(git.GetRecentCommits(repo)).Message.Trim());

        var model = await _host.Models.OpenTmdlFolderAsync(tmdl);
        model.TomModel!.Model.Tables["Sales"].Measures["Total Sales"].Expression = "0";
        await _host.Models.SaveAsync(model);
        var modified = Assert.Single(git.GetStatus(repo), c => c.RelativePath.EndsWith("Sales.tmdl"));
        Assert.Equal(GitFileState.Modified, modified.State);
        git.DiscardChanges(repo, modified.RelativePath);
        // SUM(Sales[Amount]) is the sample's own expression for Total Sales. Seeing it again shows
        // that the saved "0" was replaced on disk.
        Assert.Contains("SUM(Sales[Amount])", File.ReadAllText(Path.Combine(tmdl, "tables", "Sales.tmdl")));
    }
}
