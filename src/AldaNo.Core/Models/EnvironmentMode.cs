namespace AldaNo.Core.Models;

/// <summary>
/// What an environment's data comes from.
/// </summary>
public enum EnvironmentMode
{
    Database
}
