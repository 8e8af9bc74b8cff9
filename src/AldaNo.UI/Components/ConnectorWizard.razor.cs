using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Connectors;
using AldaNo.Core.Helpers;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// Adds a data source in two steps: pick a tile of the data-source catalog, then fill in and test
/// its connector's properties. Closes with the <see cref="ConnectorConfig"/>; naming and saving
/// the connection is the caller's.
/// </summary>
public partial class ConnectorWizard : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject] private ConnectorRegistry ConnectorRegistry { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;

    private DataSourceCatalogEntry? _entry;
    private IConnector? _connector;
    private Dictionary<string, string> _propertyValues = new();
    private bool _isTesting;
    private ConnectorTestResult? _testResult;

    /// <summary>A "coming soon" tile, or one whose connector isn't registered, can't be chosen.</summary>
    private IConnector? Connector(DataSourceCatalogEntry entry) =>
        entry.Status == DataSourceStatus.ComingSoon || entry.ConnectorType == null ? null : ConnectorRegistry.Get(entry.ConnectorType);

    private void Choose(DataSourceCatalogEntry entry)
    {
        _entry = entry;
        _connector = Connector(entry);
        _testResult = null;
        // The tile's own properties first, then the connector's defaults for what is still unset.
        _propertyValues = entry.ConnectorProperties?.ToDictionary(p => p.Key, p => p.Value) ?? new();
        foreach (var prop in _connector?.GetProperties() ?? [])
            if (!_propertyValues.ContainsKey(prop.Name) && !string.IsNullOrEmpty(prop.DefaultValue))
                _propertyValues[prop.Name] = prop.DefaultValue;
    }

    private void Back()
    {
        _entry = null;
        _connector = null;
        _testResult = null;
    }

    /// <summary>Shown when it depends on nothing, or the property it depends on holds the value it names.</summary>
    private bool ShouldShowProperty(ConnectorProperty prop) =>
        string.IsNullOrEmpty(prop.DependsOn) || _propertyValues.GetValueOrDefault(prop.DependsOn) == prop.DependsOnValue;

    private string GetPropertyValue(ConnectorProperty prop) =>
        _propertyValues.GetValueOrDefault(prop.Name) ?? prop.DefaultValue ?? "";

    private void SetPropertyValue(string name, string? value)
    {
        _propertyValues[name] = ConnectionStringHelper.TrimConnectionValue(value ?? "");
        _testResult = null;
    }

    private ConnectorConfig Config() => new(_connector!.ConnectorType, new Dictionary<string, string>(_propertyValues));

    private async Task TestConnection()
    {
        if (_connector == null) return;
        _isTesting = true;
        _testResult = null;
        StateHasChanged();
        try
        {
            _testResult = await _connector.TestConnectionAsync(Config());
        }
        catch (Exception ex)
        {
            _testResult = new ConnectorTestResult(false, ex.Message, ex);
        }
        finally
        {
            _isTesting = false;
            StateHasChanged();
        }
    }

    private void Finish()
    {
        if (_connector == null) return;
        var missing = _connector.GetProperties().FirstOrDefault(p =>
            p.IsRequired && ShouldShowProperty(p) && string.IsNullOrWhiteSpace(_propertyValues.GetValueOrDefault(p.Name)));
        if (missing != null)
        {
            Notifications.Add($"'{missing.DisplayName}' is required", Severity.Warning);
            return;
        }
        MudDialog.Close(DialogResult.Ok(Config()));
    }

    private void Cancel() => MudDialog.Cancel();
}
