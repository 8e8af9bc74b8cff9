/*
 * Drives the Files explorer and the project launcher on the program's composition, with the sample
 * folder open. The first test writes a solution whose only project file sits in the solution's
 * folder next to the model, asks to delete that project, and checks that no file is removed and a
 * notification gives the reason. The second starts a new project while the current model is dirty,
 * cancels the unsaved-changes prompt, and checks that the active project and its listed entry are
 * unchanged.
 */
using AldaNo.Core.Services;
using AldaNo.UI.Components;
using AldaNo.UI.Services;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace AldaNo.Tests.UI;

/// <summary>
/// A solution's projects in the Files explorer and the launcher's new project, with the sample TMDL
/// folder open on the program's composition.
/// </summary>
public sealed class ProjectFilesTests : WorkspaceContext
{
    /// <summary>
    /// Shorthand for resolving a required service from this context.
    /// </summary>
    private T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    [Fact]
    public void A_project_whose_model_folder_is_the_solution_folder_is_not_deleted()
    {
        // The folder of the copied .bim serves as the solution folder.
        var folder = Path.GetDirectoryName(_files.CopySample("solution").Bim)!;
        var sln = Path.Combine(folder, "Shop.sln");
        File.WriteAllText(Path.Combine(folder, "Model.smproj"), "<Project />");
        // The project entry's path is just Model.smproj, which puts the project in the solution's
        // own folder.
        File.WriteAllText(sln, """
            Project("{F5ED8C9E-3A12-4C5B-9A8B-1D2E3F4A5B6C}") = "Model", "Model.smproj", "{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}"
            EndProject
            """);
        Get<UIStateService>().SolutionPath = sln;
        var cut = RenderInApp(b => { b.OpenComponent<FilesExplorer>(0); b.CloseComponent(); });

        // Retries until the solution has loaded and a project node named Model exists, then
        // right-clicks it to open its context menu.
        cut.WaitForAssertion(() => cut.FindAll(".project-node").Single(n => n.QuerySelector(".node-name")!.TextContent == "Model").ContextMenu());
        cut.FindAll(".context-menu-item").Single(i => i.TextContent.Trim() == "Delete").Click();

        // Had the delete been offered, its confirmation is accepted here; either way the solution
        // load is no longer the latest notification.
        cut.WaitForAssertion(() =>
        {
            foreach (var delete in cut.FindAll(".mud-dialog button").Where(b => b.TextContent.Trim() == "Delete")) delete.Click();
            Assert.DoesNotContain("Loaded solution", Get<NotificationService>().Latest?.Text);
        });
        // The solution and the model file must both remain, and the latest notification must give
        // the reason.
        Assert.True(File.Exists(sln));
        Assert.True(File.Exists(Path.Combine(folder, "Sample.bim")));
        Assert.Contains("lives in the solution folder itself", Get<NotificationService>().Latest?.Text);
    }

    [Fact]
    public async Task A_new_project_cancelled_at_the_unsaved_changes_prompt_leaves_the_current_project_as_it_was()
    {
        var projects = Get<ProjectService>();
        var current = Path.Combine(_files.Root, "Current");
        var next = Path.Combine(_files.Root, "Next");
        Directory.CreateDirectory(current);
        await projects.RestoreProjectAsync(await projects.CreateProjectAsync("Current", current));
        Get<ModelSessionService>().MarkDirty(_model.Id);
        var cut = Render<MudDialogProvider>();

        // Not awaited yet, because NewProjectAsync waits on dialogs that the test answers below.
        var launch = cut.InvokeAsync(() => Get<ProjectLauncher>().NewProjectAsync());
        // The dialog returns what its Create button returns for a typed name and a picked folder.
        cut.WaitForAssertion(() => cut.FindComponent<NewProjectDialog>());
        await cut.InvokeAsync(() => ((IMudDialogInstance)cut.FindComponent<MudDialogContainer>().Instance)
            .Close(DialogResult.Ok(new NewProjectResult { Name = "Next", FolderPath = next })));
        // The prompt appears because the model was marked dirty; cancelling it must end the
        // launch.
        cut.WaitForAssertion(() => Assert.Contains("Unsaved Changes", cut.Markup));
        cut.FindAll("button").Single(b => b.TextContent.Trim() == "Cancel").Click();
        await launch;

        Assert.Equal("Current", projects.ActiveProject?.Name);
        Assert.Equal("Current", Assert.Single(projects.Projects, p => p.FolderPath == current).Name);
    }
}
