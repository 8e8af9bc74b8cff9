/*
 * Renders editor panels inside the App's providers on a copy of the sample TMDL folder. The tests
 * check both what reaches the files and what the editors show. They press buttons by their text,
 * or push new text through SemanticEditor's ValueChanged callback on the renderer's dispatcher,
 * then read the TMDL back from disk or from the model service's serializer. The two measure TMDL
 * tests share TotalSalesInTmdlView.
 */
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
/// refused TMDL edit that leaves the measure as it was. Also the editors' TMDL view, a moved level and the
/// perspective choices keep what the user sees. The sample TMDL folder is open on the
/// program's composition.
/// </summary>
public sealed class EditsReachDiskTests : WorkspaceContext
{
    /// <summary>
    /// Single throws unless exactly one button has this trimmed text, so a label shown twice fails
    /// the test.
    /// </summary>
    private static void Click(IRenderedComponent<ContainerFragment> cut, string text) =>
        cut.FindAll("button").Single(x => x.TextContent.Trim() == text).Click();

    [Fact]
    public void A_perspective_added_in_its_panel_is_autosaved_while_the_tab_stays_open()
    {
        // A one-second interval, set before the panel renders and before autosave starts.
        Services.GetRequiredService<ISettingsService>().Settings.AutoSaveIntervalSeconds = 1;
        var cut = RenderInApp(b => { b.OpenComponent<PerspectivesPanel>(0); b.CloseComponent(); });
        cut.Find(".add-tab").Click();
        // Autosave starts only after the add; the test then waits up to ten seconds for the model
        // to stop being dirty, and the perspective's own file must exist.
        Services.GetRequiredService<ModelEditPersistence>().StartAutoSave();

        var file = Path.Combine(_model.FilePath!, "perspectives", "New Perspective.tmdl");
        Assert.True(SpinWait.SpinUntil(() => !_model.IsDirty, TimeSpan.FromSeconds(10)));
        Assert.True(File.Exists(file));
    }

    [Fact]
    public async Task A_new_partition_takes_an_M_expression_that_is_saved()
    {
        // Points the panel at Sales' partitions before it renders.
        _model.ActiveObjectPath = "Tables/Sales/Partitions";
        var cut = RenderInApp(b => { b.OpenComponent<PartitionsPanel>(0); b.CloseComponent(); });
        cut.Find(".add-tab").Click();
        var editor = cut.FindComponent<SemanticEditor>();
        // Feeds the editor a one-row M table literal, as typing would.
        await cut.InvokeAsync(() => editor.Instance.ValueChanged.InvokeAsync("#table({\"SaleId\"}, {{3}})"));
        Click(cut, "Save");

        // Sales' partitions are saved in tables/Sales.tmdl, which must hold the new partition's
        // name and its expression.
        var saved = File.ReadAllText(Path.Combine(_model.FilePath!, "tables", "Sales.tmdl"));
        Assert.Contains("New Partition", saved);
        Assert.Contains("#table({\"SaleId\"}, {{3}})", saved);
    }

    /// <summary>The measure editor on Sales' Total Sales, switched to its TMDL view, which <paramref name="tmdl"/> holds.</summary>
    private IRenderedComponent<ContainerFragment> TotalSalesInTmdlView(out Microsoft.AnalysisServices.Tabular.Measure measure, out string tmdl)
    {
        var sales = _model.TomModel!.Model.Tables["Sales"];
        // shown copies the out parameter because a lambda can't capture an out parameter.
        var shown = measure = sales.Measures["Total Sales"];
        // The measure's TMDL before any edit, returned to the caller for comparison.
        tmdl = Services.GetRequiredService<IModelService>().SerializeObjectToTmdl(measure);
        var cut = RenderInApp(b =>
        {
            b.OpenComponent<MeasureEditor>(0);
            b.AddComponentParameter(1, nameof(MeasureEditor.Measure), shown);
            b.AddComponentParameter(2, nameof(MeasureEditor.Table), sales);
            b.CloseComponent();
        });
        // Switches the measure editor to its TMDL view.
        Click(cut, "TMDL");
        return cut;
    }

    [Fact]
    public async Task A_refused_TMDL_edit_leaves_the_measure_TMDL_unchanged()
    {
        var cut = TotalSalesInTmdlView(out var measure, out var before);
        // The description goes before the format string, where the program does not write it.
        var edited = before.Replace("\tformatString", "\tdescription: 'Net'\n\tformatString");
        // Save must refuse the moved description, so serializing the measure again gives the same
        // text as before.
        await cut.InvokeAsync(() => cut.FindComponent<SemanticEditor>().Instance.ValueChanged.InvokeAsync(edited));
        Click(cut, "Save");

        Assert.Equal(before, Services.GetRequiredService<IModelService>().SerializeObjectToTmdl(measure));
    }

    [Fact]
    public void A_column_editor_switched_in_TMDL_view_shows_the_new_column()
    {
        var sales = _model.TomModel!.Model.Tables["Sales"];
        var cut = RenderInApp(b =>
        {
            b.OpenComponent<ColumnEditor>(0);
            b.AddComponentParameter(1, nameof(ColumnEditor.Column), sales.Columns["Amount"]);
            b.AddComponentParameter(2, nameof(ColumnEditor.Table), sales);
            b.CloseComponent();
        });

        Click(cut, "TMDL");
        // Re-renders the same editor with another column while the TMDL view is on; the view must
        // show SaleId and nothing of Amount.
        cut.FindComponent<ColumnEditor>().Render(p => p.Add(x => x.Column, sales.Columns["SaleId"]));

        var tmdl = cut.FindComponent<SemanticEditor>().Instance.Value;
        Assert.Contains("SaleId", tmdl);
        Assert.DoesNotContain("Amount", tmdl);
    }

    [Fact]
    public async Task A_TMDL_measure_expression_keeps_a_line_with_a_colon_in_a_string()
    {
        var cut = TotalSalesInTmdlView(out var measure, out var before);
        // Replaces the first line of the serialized measure with a multi-line expression and keeps
        // everything after the first newline. Its VAR line holds "hh:mm", a colon inside a string
        // literal.
        var edited = "measure 'Total Sales' =\n\t\tVAR t = FORMAT(NOW(), \"hh:mm\")\n\t\tRETURN SUM(Sales[Amount])\n"
            + before[(before.IndexOf('\n') + 1)..];
        await cut.InvokeAsync(() => cut.FindComponent<SemanticEditor>().Instance.ValueChanged.InvokeAsync(edited));
        Click(cut, "Save");

        // Both lines must reach the expression, including the one with the colon.
        cut.WaitForAssertion(() => Assert.Contains("RETURN SUM(Sales[Amount])", measure.Expression));
        Assert.Contains("VAR t = FORMAT(NOW(), \"hh:mm\")", measure.Expression);
    }

    [Fact]
    public void A_level_moved_in_the_hierarchy_editor_keeps_its_lineage_tag()
    {
        var product = _model.TomModel!.Model.Tables["Product"];
        var hierarchy = product.Hierarchies["Products"];
        // Sets a known tag on Category to look for after the move.
        hierarchy.Levels["Category"].LineageTag = "category-tag";
        var cut = RenderInApp(b =>
        {
            b.OpenComponent<HierarchyEditor>(0);
            b.AddComponentParameter(1, nameof(HierarchyEditor.Hierarchy), hierarchy);
            b.AddComponentParameter(2, nameof(HierarchyEditor.Table), product);
            b.CloseComponent();
        });

        // The first level's Down button; its Up button is disabled.
        cut.FindAll(".hierarchy-levels-table button").First(b => !b.HasAttribute("disabled")).Click();

        // Ordered by ordinal, Name now comes before Category, and Category must still carry its
        // tag.
        cut.WaitForAssertion(() => Assert.Equal(["Name", "Category"], hierarchy.Levels.OrderBy(l => l.Ordinal).Select(l => l.Name)));
        Assert.Equal("category-tag", hierarchy.Levels["Category"].LineageTag);
    }

    [Fact]
    public async Task An_unsaved_perspective_choice_survives_a_session_change()
    {
        // Adds the perspective through the model service so the panel has one to show.
        Services.GetRequiredService<IModelService>().AddPerspective(_model.TomModel!, "Sales View");
        var cut = RenderInApp(b => { b.OpenComponent<PerspectivesPanel>(0); b.CloseComponent(); });
        // Looks the checkbox up again on each call, since a re-render can replace the element.
        AngleSharp.Dom.IElement Sales() => cut.FindAll(".table-node").Single(n => n.TextContent.Contains("Sales")).QuerySelector("input")!;

        // Checks Sales without saving; a session-change notification must not reset the choice.
        Sales().Change(true);
        Assert.True(Sales().HasAttribute("checked"));
        await cut.InvokeAsync(() => Services.GetRequiredService<ModelSessionService>().NotifySessionChanged());

        Assert.True(Sales().HasAttribute("checked"));
    }
}
