/*
 * Renders workspace panels inside the App's providers on a copy of the sample model: the model
 * tree with the object editor, the relationship grid, the diagram, the git panel, and three views
 * that only have to render without error. The tests rely on the sample holding the tables Sales
 * and Product, the measure Total Sales and one relationship from Sales.ProductId to
 * Product.ProductId.
 */
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.Tests.Core;
using AldaNo.Tests.Start;
using AldaNo.UI.Components;
using AldaNo.UI.Components.Diagram;
using AldaNo.UI.Components.FormView;
using Blazor.Diagrams.Core.Geometry;
using Bunit;
using Bunit.Rendering;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace AldaNo.Tests.UI;

/// <summary>
/// The workspace's panels on the program's composition, with the sample model opened as the
/// Files explorer opens a TMDL folder (C1, C15, D1, G3, G4).
/// </summary>
public sealed class WorkspaceTests : WorkspaceContext
{
    /// <summary>
    /// Finds the single tree row whose node name equals name, retrying until it shows, then clicks
    /// the row itself or only its chevron.
    /// </summary>
    private static void ClickRow(IRenderedComponent<ContainerFragment> cut, string name, bool chevron = false)
    {
        // A row under the node the previous click expanded shows once that click has rendered.
        AngleSharp.Dom.IElement row = null!;
        // row is assigned inside the lambda, so it holds the row from the last successful try.
        cut.WaitForAssertion(() => row = Assert.Single(cut.FindAll(".model-tree-row"), r => r.QuerySelector(".node-name")?.TextContent == name));
        (chevron ? row.QuerySelector(".model-tree-chevron")! : row).Click();
    }

    [Fact]
    public void The_tree_lists_the_tables_and_a_clicked_measure_opens_in_the_measure_editor()
    {
        var cut = RenderInApp(b =>
        {
            b.OpenComponent<Sidebar>(0);
            b.CloseComponent();
            b.OpenComponent<ObjectEditorPanel>(1);
            b.CloseComponent();
        });

        // Tables (2) is clicked as a row, while Sales and Measures (1) are clicked on their
        // chevrons; the labels include child counts.
        ClickRow(cut, "Tables (2)");
        ClickRow(cut, "Sales", chevron: true);
        Assert.Contains("Product", cut.FindAll(".model-tree-row .node-name").Select(n => n.TextContent));
        ClickRow(cut, "Measures (1)", chevron: true);
        ClickRow(cut, "Total Sales");

        // Clicking the measure sets the active path in Tables/table/Measures/name form, and the
        // editor panel then shows that measure.
        Assert.Equal("Tables/Sales/Measures/Total Sales", _model.ActiveObjectPath);
        cut.WaitForAssertion(() => Assert.Equal("Total Sales", cut.FindComponent<MeasureEditor>().Instance.Measure.Name));
    }

    [Fact]
    public async Task The_relationship_grid_lists_the_relationship_and_creates_a_new_one()
    {
        var cut = RenderInApp(b => { b.OpenComponent<RelationshipManager>(0); b.CloseComponent(); });
        var row = Assert.Single(cut.FindAll("tbody tr")).TextContent;
        Assert.Contains("Sales.ProductId", row);
        Assert.Contains("Product.ProductId", row);

        // The first four selects get Sales, SaleId, Product, ProductId in render order, giving a
        // relationship from SaleId to ProductId.
        cut.FindAll("button").Single(x => x.TextContent.Trim() == "New").Click();
        var pickers = cut.FindComponents<MudSelect<string>>();
        foreach (var (picker, value) in pickers.Take(4).Zip(new[] { "Sales", "SaleId", "Product", "ProductId" }))
            await cut.InvokeAsync(() => picker.Instance.ValueChanged.InvokeAsync(value));
        cut.FindAll("button").Single(x => x.TextContent.Trim() == "Create").Click();

        // The new relationship must be the only one from SaleId, and the grid then shows two rows.
        var added = Assert.Single(_model.TomModel!.Model.Relationships.OfType<SingleColumnRelationship>(), r => r.FromColumn?.Name == "SaleId");
        Assert.Equal("ProductId", added.ToColumn?.Name);
        Assert.Equal(2, cut.FindAll("tbody tr").Count);
    }

    [Fact]
    public void The_diagram_draws_a_card_per_table_and_a_line_per_relationship()
    {
        // The canvas asks the browser for its size; here the browser's answer is a fixed rectangle.
        JSInterop.Setup<Rectangle>("ZBlazorDiagrams.getBoundingClientRect", _ => true).SetResult(new Rectangle(0, 0, 1200, 800));

        var cut = RenderInApp(b => { b.OpenComponent<RelationshipsDiagram>(0); b.CloseComponent(); });

        // Widgets sorted by table name, one per table, and one link widget for the single
        // relationship.
        cut.WaitForAssertion(() => Assert.Equal(["Product", "Sales"],
            cut.FindComponents<TableNodeWidget>().Select(w => w.Instance.Node.TableName).Order()));
        Assert.Single(cut.FindComponents<RelationshipLinkWidget>());
    }

    [Fact]
    public async Task The_git_panel_shows_a_changed_file_stages_it_and_commits_it()
    {
        var (git, models) = (Services.GetRequiredService<IGitService>(), Services.GetRequiredService<IModelService>());
        var repo = Path.Combine(_files.Root, "models");
        await models.SaveAsync(_model); // the first save adds lineage tags and the default environment
        // The first commit holds every file of the first save, so afterwards the only change is
        // the edited measure's table file.
        git.InitRepo(repo);
        foreach (var change in git.GetStatus(repo).ToList()) git.StageFile(repo, change.RelativePath);
        git.CreateCommit(repo, "Add the sample model");
        _model.TomModel!.Model.Tables["Sales"].Measures["Total Sales"].Expression = "SUM(Sales[Amount]) * 2";
        await models.SaveAsync(_model);

        var cut = RenderInApp(b => { b.OpenComponent<GitPanel>(0); b.CloseComponent(); });

        // Each action starts refreshes that show a spinner in place of the lists while they run: an
        // action waits for its element, and finds and fires it in one dispatch.
        async Task Act(string css, Action<AngleSharp.Dom.IElement> act)
        {
            // Retries until the element is found and acted on within one dispatch, since a refresh
            // can replace the lists between the wait and the find.
            while (true)
            {
                cut.WaitForElement(css);
                try { await cut.InvokeAsync(() => act(cut.Find(css))); return; }
                catch (ElementNotFoundException) { }
            }
        }
        // The row's title ends with Sales.tmdl, and its action button stages the file.
        await Act("div[title$='Sales.tmdl'] .file-actions button", e => e.Click());
        Assert.True(Assert.Single(git.GetStatus(repo)).IsStaged);
        await Act("textarea", e => e.Input("Double the sales"));
        await Act(".commit-actions button", e => e.Click());

        // After the commit the status is empty and the newest commit carries the typed message.
        cut.WaitForAssertion(() => Assert.Empty(git.GetStatus(repo)));
        Assert.Equal("Double the sales", git.GetRecentCommits(repo).First().Message.Trim());
    }

    [Theory]
    [InlineData(typeof(SettingsView))]
    [InlineData(typeof(DaxQueryPanel))]
    [InlineData(typeof(ModelHealthDashboard))]
    public void A_view_renders_with_the_model_open(Type view)
    {
        // A view passes if it renders some markup and the renderer has recorded no unhandled
        // exception.
        var cut = RenderInApp(b => { b.OpenComponent(0, view); b.CloseComponent(); });
        Assert.NotEmpty(cut.Markup);
        Assert.False(Renderer.UnhandledException.IsCompleted);
    }
}
