namespace AldaNo.UI.Services;

/// <summary>Where the in-app updater stands (see <see cref="AppUpdateService"/>).</summary>
public enum AppUpdateState
{
    Idle,
    Downloading,
    ReadyToRestart
}
