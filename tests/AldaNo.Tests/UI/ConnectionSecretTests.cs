/*
 * Opens a copy of the sample TMDL folder on the program's composition and adds it to the model
 * session before each test. One test walks Get Data through the connector wizard and the name
 * dialog, closing each dialog with a prepared OK result, then traces where the password ends up.
 * The other adds a web connection, makes a partition read it through its base URL parameter,
 * renames the connection and reads the usage count the connection dialog shows. Dialog and popover
 * providers are rendered as separate roots, so menus and dialogs opened by later components appear
 * in them.
 */
using AldaNo.Core.Connectors;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.Tests.Core;
using AldaNo.Tests.Start;
using AldaNo.UI.Components;
using Bunit;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace AldaNo.Tests.UI;

/// <summary>Data-source connections of the sample model on the program's composition: their secrets and their use by tables.</summary>
public sealed class ConnectionSecretTests : BunitContext, IAsyncLifetime
{
    /// <summary>
    /// Holds the temporary copy of the sample files; disposed in DisposeAsync.
    /// </summary>
    private readonly CoreHost _files = new();
    private readonly string _tmdl;
    /// <summary>
    /// Assigned in InitializeAsync, after the constructor has composed the services.
    /// </summary>
    private OpenModelState _model = null!;
    /// <summary>The App's dialog and popover providers, each its own root on the shared renderer.</summary>
    private readonly IRenderedComponent<MudDialogProvider> _dialogs;
    private readonly IRenderedComponent<MudPopoverProvider> _popovers;

    public ConnectionSecretTests()
    {
        StartTests.Compose(this);
        _tmdl = _files.CopySample().Tmdl;
        (_dialogs, _popovers) = (Render<MudDialogProvider>(), Render<MudPopoverProvider>());
    }

    private IEnvironmentService Environments => Services.GetRequiredService<IEnvironmentService>();

    async Task IAsyncLifetime.InitializeAsync() =>
        Services.GetRequiredService<ModelSessionService>().AddModel(_model = await Services.GetRequiredService<IModelService>().OpenTmdlFolderAsync(_tmdl));

    Task IAsyncLifetime.DisposeAsync() { _files.Dispose(); return DisposeAsync().AsTask(); }

    [Fact]
    public async Task Get_data_keeps_a_web_password_in_the_credential_store_and_out_of_the_model_files()
    {
        // Opening the Model menu puts its items into the popover provider, where Get Data is
        // clicked.
        Render<TabBar>().Find("button[aria-label='Model']").Click();
        _popovers.FindAll(".mud-menu-item").Single(i => i.TextContent.Contains("Get Data")).Click();
        // Waits until a dialog of type T is shown, then closes the most recently opened dialog
        // container with data as an OK result, standing in for the user's confirmation.
        async Task Answer<T>(object data) where T : IComponent
        {
            _dialogs.WaitForAssertion(() => _dialogs.FindComponent<T>());
            await _dialogs.InvokeAsync(() => ((IMudDialogInstance)_dialogs.FindComponents<MudDialogContainer>().Last().Instance).Close(DialogResult.Ok(data)));
        }
        // Basic auth to a local address, with a password that the rest of the test traces.
        await Answer<ConnectorWizard>(new ConnectorConfig("RestApi", new()
        {
            ["BaseUrl"] = "http://127.0.0.1:9", ["AuthType"] = "Basic", ["Username"] = "shop", ["Password"] = "s3cret"
        }));
        await Answer<ConnectionNameDialog>("Api");

        // The import dialog must receive the same credential key the active environment stores for
        // Api, and the effective connection still resolves the password.
        _dialogs.WaitForAssertion(() => Assert.Equal(Environments.GetActiveEnvironment(_model).DataSources["Api"].CredentialKey,
            Assert.IsType<string>(_dialogs.FindComponent<ImportTablesDialog>().Instance.CredentialKey)));
        Assert.Equal("s3cret", Environments.GetEffectiveConnection(_model, "Api")!.GetProperty("Password"));
        // After a save, no TMDL file anywhere under the folder may contain the password text.
        await Services.GetRequiredService<IModelService>().SaveAsync(_model);
        Assert.DoesNotContain(Directory.EnumerateFiles(_tmdl, "*.tmdl", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("s3cret"));
    }

    [Fact]
    public void A_web_connection_read_by_a_table_through_its_base_url_counts_as_in_use_after_a_rename()
    {
        var properties = new Dictionary<string, string> { ["BaseUrl"] = "http://127.0.0.1:9" };
        // Ensure returns the connection's parameters; the first is referenced in Product's
        // partition as a quoted M identifier, #"...".
        Environments.AddDataSource(_model, "Api", "RestApi", properties);
        // The import makes the connection's parameters as ImportTablesDialog does, and a table reads them.
        var (baseUrl, _) = WebSourceParameters.Ensure(_model.TomModel!.Model, "Api", properties);
        ((MPartitionSource)_model.TomModel!.Model.Tables["Product"].Partitions[0].Source).Expression = $"Json.Document(Web.Contents(#\"{baseUrl}\"))";
        // The rename comes after the table refers to the parameter, so the count below holds only
        // if the usage is still found after the rename.
        Environments.RenameConnection(_model, "Api", "Shop API");
        // Opens the connection's dialog from the environment editor for the active environment.
        Render<EnvironmentEditor>(p => p.Add(e => e.Environment, Environments.GetActiveEnvironment(_model))).Find(".env-connection button").Click();

        // Exactly one table, Product, must count as using the renamed connection.
        _dialogs.WaitForAssertion(() => Assert.Equal(1, _dialogs.FindComponent<DataSourceConnectionDialog>().Instance.TablesUsingCount));
    }
}
