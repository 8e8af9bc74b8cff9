using MudBlazor;

namespace AldaNo.UI.Services;

/// <summary>
/// In-app notification event from any service to the UI layer.
/// </summary>
public record NotificationMessage(string Text, Severity Severity, DateTime Timestamp);
