using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.Tests.Core;
using AldaNo.Tests.Start;
using AldaNo.UI.Components;
using AldaNo.UI.Components.FormView;
using AldaNo.UI.Services;
using Bunit;
using Bunit.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using SemanticScript.Blazor.Components;

namespace AldaNo.Tests.UI;

/// <summary>
/// Edits reach the model's files: autosave with the tab open, a new partition's source, and a
/// refused TMDL edit that leaves the measure as it was. The sample TMDL folder is open on the
/// program's composition.
/// </summary>
public sealed class EditsReachDiskTests : WorkspaceContext
{
    private static void Click(IRenderedComponent<ContainerFragment> cut, string text) =>
        cut.FindAll("button").Single(x => x.TextContent.Trim() == text).Click();

    [Fact]
    public void A_perspective_added_in_its_panel_is_autosaved_while_the_tab_stays_open()
    {
        Services.GetRequiredService<ISettingsService>().Settings.AutoSaveIntervalSeconds = 1;
        var cut = RenderInApp(b => { b.OpenComponent<PerspectivesPanel>(0); b.CloseComponent(); });
        cut.Find(".add-tab").Click();
        Services.GetRequiredService<ModelEditPersistence>().StartAutoSave();

        var file = Path.Combine(_model.FilePath!, "perspectives", "New Perspective.tmdl");
        Assert.True(SpinWait.SpinUntil(() => !_model.IsDirty, TimeSpan.FromSeconds(10)));
        Assert.True(File.Exists(file));
    }

    [Fact]
    public async Task A_new_partition_takes_an_M_expression_that_is_saved()
    {
        _model.ActiveObjectPath = "Tables/Sales/Partitions";
        var cut = RenderInApp(b => { b.OpenComponent<PartitionsPanel>(0); b.CloseComponent(); });
        cut.Find(".add-tab").Click();
        var editor = cut.FindComponent<SemanticEditor>();
        await cut.InvokeAsync(() => editor.Instance.ValueChanged.InvokeAsync("#table({\"SaleId\"}, {{3}})"));
        Click(cut, "Save");

        var saved = File.ReadAllText(Path.Combine(_model.FilePath!, "tables", "Sales.tmdl"));
        Assert.Contains("New Partition", saved);
        Assert.Contains("#table({\"SaleId\"}, {{3}})", saved);
    }

    [Fact]
    public async Task A_refused_TMDL_edit_leaves_the_measure_TMDL_unchanged()
    {
        var models = Services.GetRequiredService<IModelService>();
        var sales = _model.TomModel!.Model.Tables["Sales"];
        var measure = sales.Measures["Total Sales"];
        var before = models.SerializeObjectToTmdl(measure);
        var cut = RenderInApp(b =>
        {
            b.OpenComponent<MeasureEditor>(0);
            b.AddComponentParameter(1, nameof(MeasureEditor.Measure), measure);
            b.AddComponentParameter(2, nameof(MeasureEditor.Table), sales);
            b.CloseComponent();
        });

        Click(cut, "TMDL");
        // The description goes before the format string, where the program does not write it.
        var edited = before.Replace("\tformatString", "\tdescription: 'Net'\n\tformatString");
        await cut.InvokeAsync(() => cut.FindComponent<SemanticEditor>().Instance.ValueChanged.InvokeAsync(edited));
        Click(cut, "Save");

        Assert.Equal(before, models.SerializeObjectToTmdl(measure));
    }
}
