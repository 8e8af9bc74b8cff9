namespace AldaNo.UI.Components.Dialogs;

/// <summary>
/// Values the edit-project dialog returns; the tenant fields are null when no domain is given.
/// </summary>
public class EditProjectResult
{
    public string Name { get; set; } = "";
    public string? TenantDomain { get; set; }
    public string? TenantId { get; set; }
}
