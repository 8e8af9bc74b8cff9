/*
 * Edits a fresh copy of the sample TMDL model the way the form editors do, saves it through the
 * model service and opens the saved folder again. Each assertion then checks what reached disk,
 * not the in-memory objects. SaveAndReopen joins the two halves: it saves the open state, then
 * opens the state's FilePath as a new model. Each test uses its own CoreHost, which is disposed
 * after the test.
 */
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Tests.Core;

/// <summary>Form-editor edits saved through IModelService and read back from disk (C3–C15).</summary>
public sealed class ModelEditTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own host and
    /// its own copied sample files.
    /// </summary>
    private readonly CoreHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Opens the TMDL folder of a sample copy. The returned state carries both the file path and
    /// the TOM database that the tests then change.
    /// </summary>
    private async Task<OpenModelState> OpenTmdl() => await _host.Models.OpenTmdlFolderAsync(_host.CopySample().Tmdl);

    private async Task<Model> SaveAndReopen(OpenModelState model)
    {
        await _host.Models.SaveAsync(model);
        // It reads back from FilePath with a fresh open instead of returning the state's own
        // model. The old objects would still show the edits even if the save had dropped them.
        return (await _host.Models.OpenTmdlFolderAsync(model.FilePath!)).TomModel!.Model;
    }

    /// <summary>
    /// Builds a many-to-one, single-direction definition. Tests pass only the columns and the
    /// active flag, and change any other property with a with expression on the returned record.
    /// </summary>
    private static RelationshipDefinition Def(string fromTable, string fromColumn, string toTable, string toColumn, bool active) =>
        new(fromTable, fromColumn, toTable, toColumn, RelationshipEndCardinality.Many, RelationshipEndCardinality.One,
            CrossFilteringBehavior.OneDirection, active, SecurityFilteringBehavior.OneDirection);

    [Fact]
    public async Task MeasureCalculatedColumnAndRelationshipsSurviveSave()
    {
        var model = await OpenTmdl();
        var db = model.TomModel!;
        var sales = db.Model.Tables["Sales"];
        sales.Measures["Total Sales"].Expression = "SUMX(Sales, Sales[Amount])";
        sales.Measures.Add(new Measure { Name = "Sale Count", Expression = "COUNTROWS(Sales)", FormatString = "0" });
        sales.Columns.Add(new CalculatedColumn { Name = "Double Amount", Expression = "Sales[Amount] * 2", DataType = DataType.Double });
        // The sample has exactly one relationship, since Single throws otherwise. Its name is the
        // key used to find the same relationship after the reload.
        var existing = db.Model.Relationships.Single().Name;
        // The update is addressed by the existing relationship's name and switches it to both
        // directions. A later assertion finds it under that same name.
        _host.Models.UpdateRelationship(db, existing, Def("Sales", "ProductId", "Product", "ProductId", active: true) with
        {
            CrossFilteringBehavior = CrossFilteringBehavior.BothDirections
        });
        // The new relationship is added inactive because Sales to Product already has an active
        // path. The refusal test shows that a second active path throws.
        var added = _host.Models.AddRelationship(db, Def("Sales", "SaleId", "Product", "ProductId", active: false));

        var reopened = await SaveAndReopen(model);

        var table = reopened.Tables["Sales"];
        Assert.Equal("SUMX(Sales, Sales[Amount])", table.Measures["Total Sales"].Expression);
        Assert.Equal("COUNTROWS(Sales)", table.Measures["Sale Count"].Expression);
        var column = Assert.IsType<CalculatedColumn>(table.Columns["Double Amount"]);
        Assert.Equal("Sales[Amount] * 2", column.Expression);
        Assert.Equal(DataType.Double, column.DataType);
        // Relationships are keyed by name so each one can be looked up by the name captured before
        // the save. ToDictionary would throw on a duplicate name.
        var relationships = reopened.Relationships.Cast<SingleColumnRelationship>().ToDictionary(r => r.Name);
        Assert.Equal(CrossFilteringBehavior.BothDirections, relationships[existing].CrossFilteringBehavior);
        Assert.False(relationships[added.Name].IsActive);
        // This checks that the new relationship really starts from SaleId and is not a copy of the
        // existing ProductId one.
        Assert.Equal("SaleId", relationships[added.Name].FromColumn!.Name);
    }

    [Fact]
    public async Task ColumnRenameRewritesItsReferencesAndNotTheSameNamedColumnOfAnotherTable()
    {
        var model = await OpenTmdl();
        var tom = model.TomModel!.Model;
        // The measure references a ProductId column in two tables. Only the Product one should
        // change when Product's column is renamed.
        tom.Tables["Sales"].Measures.Add(new Measure
        {
            Name = "Products Sold",
            Expression = "COUNTROWS(FILTER(Product, Product[ProductId] > 0)) + DISTINCTCOUNT(Sales[ProductId])"
        });

        // As the column editor does: scan, rename, propagate, save.
        Assert.Equal(1, DaxRenamePropagator.AnalyzeColumnRename(tom, "Product", "ProductId", "ProductKey").TotalRewritten);
        // The column object is renamed before propagation, in the editor's order. TOM
        // relationships hold the column object rather than its name, so the relationship needs no
        // text rewrite to show ProductKey.
        tom.Tables["Product"].Columns["ProductId"].Name = "ProductKey";
        // This rewrites DAX that references Product[ProductId]. Sales[ProductId] in the same
        // expression must stay untouched, as the assertion below checks.
        DaxRenamePropagator.PropagateColumnRename(tom, "Product", "ProductId", "ProductKey");

        var reopened = await SaveAndReopen(model);

        Assert.Equal("COUNTROWS(FILTER(Product, Product[ProductKey] > 0)) + DISTINCTCOUNT(Sales[ProductId])",
            reopened.Tables["Sales"].Measures["Products Sold"].Expression);
        // A measure without the renamed reference comes back unchanged, so propagation edits only
        // expressions that contain a match.
        Assert.Equal("SUM(Sales[Amount])", reopened.Tables["Sales"].Measures["Total Sales"].Expression);
        var relationship = (SingleColumnRelationship)reopened.Relationships.Single();
        // FromColumn keeps the Sales column's old name, while ToColumn reports the renamed Product
        // column.
        Assert.Equal(("ProductId", "ProductKey"), (relationship.FromColumn!.Name, relationship.ToColumn!.Name));
    }

    [Fact]
    public async Task RelationshipToAMissingColumnOrASecondActivePathIsRefused()
    {
        var db = (await OpenTmdl()).TomModel!;

        // A target column that the table lacks throws ArgumentException.
        Assert.Throws<ArgumentException>(() => _host.Models.AddRelationship(db, Def("Sales", "ProductId", "Product", "Missing", active: false)));
        // Sales to Product already has an active relationship in the sample, so a second active
        // path between them throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => _host.Models.AddRelationship(db, Def("Sales", "SaleId", "Product", "ProductId", active: true)));
        // Neither refused call left a relationship behind.
        Assert.Single(db.Model.Relationships);
    }

    [Fact]
    public async Task WhatIfParameterQuotesItsNameInTheMeasureAndRefusesAFractionalWholeNumberStep()
    {
        var tom = (await OpenTmdl()).TomModel!.Model;

        // A step of 0.5 cannot apply to whole numbers and is rejected. The Find at the end shows
        // the failed call added no table.
        Assert.Throws<ArgumentException>(() =>
            WhatIfParameterBuilder.Create(tom, "Step", 0, 10, 0.5m, WhatIfParameterBuilder.NumericDataType.WholeNumber));
        var created = WhatIfParameterBuilder.Create(tom, "Bob's Rate", 0, 10, 1, WhatIfParameterBuilder.NumericDataType.WholeNumber);

        // The table name is wrapped in single quotes, and its apostrophe is doubled, as DAX
        // escapes a quote inside a quoted name.
        Assert.Equal("SELECTEDVALUE('Bob''s Rate'[Parameter])", created.Measure.Expression);
        Assert.Null(tom.Tables.Find("Step"));
    }

    [Fact]
    public async Task RoleFilterPerspectiveTranslationAndCalculationItemSurviveSave()
    {
        var model = await OpenTmdl();
        var db = model.TomModel!;
        // The role, perspective and culture are built through the model service. The calculation
        // group below is built from raw TOM objects instead.
        var role = _host.Models.AddRole(db, "Sport Readers");
        _host.Models.SetTableFilter(role, "Product", "Product[Category] = \"Sport\"");
        _host.Models.AddRoleMember(role, "ana@contoso.com", "AzureAD", ModelRoleMemberType.External);
        var perspective = _host.Models.AddPerspective(db, "Sales View");
        // The selection lists whole tables, table–column pairs and table–measure pairs, with the
        // fourth list empty. Product enters the perspective through its Name column alone.
        _host.Models.UpdatePerspective(db, perspective, new PerspectiveSelection(
            ["Sales"], [("Product", "Name")], [("Sales", "Total Sales")], []));
        var french = _host.Models.AddCulture(db, "fr-FR");
        _host.Models.SetTranslation(french, db.Model.Tables["Sales"], TranslatedProperty.Caption, "Ventes");
        // As the calculation-group panel builds a group.
        var group = new Table { Name = "Time Intelligence", CalculationGroup = new CalculationGroup() };
        // The calculation group table gets a Name column and a partition whose source is a
        // calculation-group source, as the panel builds them.
        group.Columns.Add(new DataColumn { Name = "Name", DataType = DataType.String, SourceColumn = "Name" });
        group.Partitions.Add(new Partition { Name = "Time Intelligence", Source = new CalculationGroupSource() });
        group.CalculationGroup.CalculationItems.Add(new CalculationItem { Name = "Doubled", Expression = "SELECTEDMEASURE() * 2" });
        db.Model.Tables.Add(group);

        var reopened = await SaveAndReopen(model);

        var readRole = reopened.Roles["Sport Readers"];
        // The permission is matched by table name because the reopened model holds new object
        // instances.
        Assert.Equal("Product[Category] = \"Sport\"", readRole.TablePermissions.Single(p => p.Table?.Name == "Product").FilterExpression);
        Assert.Equal("ana@contoso.com", Assert.IsType<ExternalModelRoleMember>(readRole.Members.Single()).MemberName);
        var readPerspective = reopened.Perspectives["Sales View"];
        // Order sorts the names, so the check does not depend on the order in which the file lists
        // perspective tables.
        Assert.Equal(["Product", "Sales"], readPerspective.PerspectiveTables.Select(t => t.Name).Order());
        Assert.Equal("Name", readPerspective.PerspectiveTables["Product"].PerspectiveColumns.Single().Name);
        // The translation indexer is keyed by the object, so the lookup passes the reopened Sales
        // table rather than the one edited before the save.
        Assert.Equal("Ventes", reopened.Cultures["fr-FR"].ObjectTranslations[reopened.Tables["Sales"], TranslatedProperty.Caption]?.Value);
        Assert.Equal("SELECTEDMEASURE() * 2",
            reopened.Tables["Time Intelligence"].CalculationGroup!.CalculationItems["Doubled"].Expression);
    }
}
