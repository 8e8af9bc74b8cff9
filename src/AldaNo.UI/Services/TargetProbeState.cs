namespace AldaNo.UI.Services;

/// <summary>Whether the DAX query target answered its last reachability probe.</summary>
public enum TargetProbeState
{
    Unknown,
    Checking,
    Reachable,
    Unreachable
}
