/*
 * Exercises the model service on copies of a sample model kept both as one .bim file and as a TMDL
 * folder, covering open, save in place, Save As conversion, on-disk conversion and creating a new
 * model. xUnit makes a fresh class instance per test, so each test gets its own CoreHost, disposed
 * afterwards, and files written under its Root stay within that test. Most checks reopen what was
 * written rather than trusting the in-memory state, so the round trip through disk is what gets
 * verified.
 */
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Tests.Core;

/// <summary>Opening, saving, converting by Save As, and creating models (B4–B6).</summary>
public sealed class ModelFileTests : IDisposable
{
    /// <summary>
    /// Supplies the services, the sample copies and a scratch Root; one per test instance.
    /// </summary>
    private readonly CoreHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task BimAndTmdlFolderOpenToTheSameModel()
    {
        // Both paths are copies of the same sample, so the two loaders must yield equal tables,
        // measures and relationships.
        var (bim, tmdl) = _host.CopySample();

        var fromBim = await _host.Models.OpenBimAsync(bim);
        var fromTmdl = await _host.Models.OpenTmdlFolderAsync(tmdl);

        Assert.Equal("Sample", fromBim.DisplayName);
        Assert.Equal("Sample", fromTmdl.DisplayName);
        Assert.Equal(ModelFormat.Tmdl, fromTmdl.Format);
        foreach (var model in new[] { fromBim, fromTmdl })
        {
            // Assert.Equal on sequences compares element by element, so both loaders must keep the
            // declaration order Sales then Product.
            Assert.Equal(["Sales", "Product"], model.TomModel!.Model.Tables.Select(t => t.Name));
            Assert.Equal("SUM(Sales[Amount])", model.TomModel.Model.Tables["Sales"].Measures["Total Sales"].Expression);
            Assert.Single(model.TomModel.Model.Relationships);
            // A model without environments gets its default one on open.
            Assert.Single(_host.Get<IEnvironmentService>().GetEnvironments(model).Profiles);
        }
        // Opening is expected to record the opened path in settings; only the .bim path is checked
        // here.
        Assert.Contains(bim, _host.Get<ISettingsService>().Settings.RecentPaths);
    }

    [Fact]
    public async Task SaveWritesInPlaceAndSaveAsConvertsBothWays()
    {
        var (bim, tmdl) = _host.CopySample();
        var saved = new List<OpenModelState>();
        // Each save raises ModelSaved, so the count of three at the end covers SaveAsync and both
        // SaveAsAsync calls.
        _host.Models.ModelSaved += saved.Add;

        var model = await _host.Models.OpenBimAsync(bim);
        model.TomModel!.Model.Tables["Sales"].Description = "Order lines";
        await _host.Models.SaveAsync(model);
        // Reopening from disk shows that SaveAsync wrote to the model's own file, not just that
        // the edit is held in memory.
        Assert.Equal("Order lines", (await _host.Models.OpenBimAsync(bim)).TomModel!.Model.Tables["Sales"].Description);

        var asTmdl = Path.Combine(_host.Root, "out", "Converted");
        // The workspace setting is set just before converting so the reopened folder can show that
        // it travels with the saved model.
        model.ProcessWorkspace = new ProcessWorkspaceConfig { WorkspaceType = WorkspaceType.SSAS, ServerUrl = "localhost" };
        await _host.Models.SaveAsAsync(model, asTmdl, ModelFormat.Tmdl);
        Assert.False(model.IsDirty);
        // After Save As, the open model points at the new folder and is clean, so later saves go
        // there.
        Assert.Equal(asTmdl, model.FilePath);
        var reopened = await _host.Models.OpenTmdlFolderAsync(asTmdl);
        Assert.Equal("Order lines", reopened.TomModel!.Model.Tables["Sales"].Description);
        Assert.Equal("localhost", reopened.ProcessWorkspace?.ServerUrl);

        var tmdlModel = await _host.Models.OpenTmdlFolderAsync(tmdl);
        var asBim = Path.Combine(_host.Root, "out", "FromTmdl.bim");
        await _host.Models.SaveAsAsync(tmdlModel, asBim, ModelFormat.Bim);
        var fromBim = await _host.Models.OpenBimAsync(asBim);
        // The display name follows the new file name without its extension, here FromTmdl from
        // FromTmdl.bim.
        Assert.Equal("FromTmdl", tmdlModel.DisplayName);
        // Checks that nested objects, a hierarchy's levels in their order, survive the TMDL to
        // .bim conversion.
        Assert.Equal(["Category", "Name"], fromBim.TomModel!.Model.Tables["Product"].Hierarchies["Products"].Levels.Select(l => l.Name));
        Assert.Equal(3, saved.Count);
    }

    [Fact]
    public async Task ConvertOnDiskTurnsAModelFolderIntoModelBimAndBack()
    {
        var (bim, _) = _host.CopySample();
        // ModelLayout gives the place of a Tmsl model file under a project folder; the sample .bim
        // is moved there to act as that file.
        var modelBim = ModelLayout.PathFor(Path.Combine(_host.Root, "project"), "Sales", ModelFormat.Tmsl);
        Directory.CreateDirectory(Path.GetDirectoryName(modelBim)!);
        File.Move(bim, modelBim);

        // The format argument names what is on disk now; converting from Bim replaces the file
        // with a TMDL folder and returns its directory.
        var folder = await _host.Models.ConvertModelOnDiskAsync(modelBim, ModelFormat.Bim, "Sales");
        Assert.Equal(Path.GetDirectoryName(modelBim), folder);
        Assert.False(File.Exists(modelBim));
        Assert.Equal(2, (await _host.Models.OpenTmdlFolderAsync(folder)).TomModel!.Model.Tables.Count);

        Assert.Equal(modelBim, await _host.Models.ConvertModelOnDiskAsync(folder, ModelFormat.Tmdl, "Sales"));
        // No .tmdl file remains after converting back, while the model file reappears at its old
        // path.
        Assert.Empty(Directory.GetFiles(folder, "*.tmdl", SearchOption.AllDirectories));
        Assert.Equal(["Sales", "Product"], (await _host.Models.OpenBimAsync(modelBim)).TomModel!.Model.Tables.Select(t => t.Name));
    }

    [Fact]
    public async Task ConvertOnDiskPutsATmdlFolderAsBimInPlaceOfTheFolder()
    {
        var tmdl = _host.CopySample().Tmdl;
        // The cast reaches OpenBimFileAsync on the concrete service, used to read the .bim that
        // now sits at the old folder path.
        var models = (ModelService)_host.Models;

        // For a standalone TMDL folder the returned path equals the input: the folder is replaced
        // by a .bim file of the same name.
        Assert.Equal(tmdl, await models.ConvertModelOnDiskAsync(tmdl, ModelFormat.Tmdl, "Sales"));
        Assert.False(Directory.Exists(tmdl));
        Assert.Equal(2, (await models.OpenBimFileAsync(tmdl)).TomModel!.Model.Tables.Count);
    }

    [Fact]
    public async Task NewModelIsCreatedSavedAndReopened()
    {
        // The culture given at creation has to survive the save and reopen, checked on the
        // reopened model.
        var model = await _host.Models.CreateNewModelAsync("Finance", ModelFormat.Tmdl, culture: "de-DE");
        Assert.True(model.IsNewlyCreated);
        var path = ModelLayout.PathFor(_host.Root, "Finance", ModelFormat.Tmdl);

        await _host.Models.SaveAsAsync(model, path, ModelFormat.Tmdl);

        var reopened = await _host.Models.OpenTmdlFolderAsync(path);
        Assert.Equal("Finance", reopened.DisplayName);
        Assert.Equal("de-DE", reopened.TomModel!.Model.Culture);
        var environment = Assert.Single(_host.Get<IEnvironmentService>().GetEnvironments(reopened).Profiles);
        // A new model has no environments of its own, so the reopened one carries only the
        // automatically created default.
        Assert.Equal(EnvironmentService.AutoCreatedEnvironmentId, environment.Id);
    }
}
