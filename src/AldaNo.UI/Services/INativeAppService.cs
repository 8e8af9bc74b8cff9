namespace AldaNo.UI.Services;

/// <summary>Actions on the running desktop application that only the host can perform.</summary>
public interface INativeAppService
{
    /// <summary>Removes the installed application when it can do so itself; otherwise returns instructions.</summary>
    Task<UninstallResult> UninstallAsync();

    /// <summary>Ends the application at once.</summary>
    void QuitApplication();

    /// <summary>Opens a URL in the system's default browser.</summary>
    Task OpenUrlAsync(string url);
}
