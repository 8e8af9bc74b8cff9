/*
 * Carries out desktop app actions: removing the running AppImage, quitting the process and opening
 * a URL through the shell, logging failures to the debug log instead of throwing them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using AldaNo.UI.Services;

namespace AldaNo.App.Services;

/// <summary>
/// Desktop-native app actions. Uninstall removes the running AppImage when it is safe to do so.
/// </summary>
public sealed class PhotinoNativeAppService : INativeAppService
{
    private readonly DebugLogService _log;

    public PhotinoNativeAppService(DebugLogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Succeeds only when the path in APPIMAGE passes AppImageUninstall.IsSafeToDelete and the
    /// delete works. Otherwise, or when an exception is logged, the result is false with a message
    /// naming the folder to remove by hand.
    /// </summary>
    public Task<UninstallResult> UninstallAsync()
    {
        try
        {
            var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
            if (AppImageUninstall.IsSafeToDelete(appImage, AppContext.BaseDirectory))
            {
                File.Delete(appImage!);
                _log.Log("Uninstall", "Deleted AppImage", appImage);
                return Task.FromResult(new UninstallResult(true, ""));
            }

            _log.Log("Uninstall", "Not running from an AppImage (or $APPIMAGE doesn't point at it); cannot self-remove",
                $"APPIMAGE={appImage}; running from {AppContext.BaseDirectory}");
        }
        catch (Exception ex)
        {
            _log.Log("Uninstall", $"Linux uninstall failed: {ex.Message}", ex.ToString());
        }

        return Task.FromResult(new UninstallResult(false,
            $"Delete the application file or folder at {AppContext.BaseDirectory}."));
    }

    public void QuitApplication()
    {
        // Ends the process at once with exit code 0, so this method never returns.
        Environment.Exit(0);
    }

    public Task OpenUrlAsync(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the OS default handler; a failure is only logged,
            // and the returned task still completes normally.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.Log("OpenUrl", $"Failed to open {url}: {ex.Message}", ex.ToString());
        }
        return Task.CompletedTask;
    }
}
