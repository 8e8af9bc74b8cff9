using AldaNo.Core.Models;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Imports a .pbix file into a AldaNo project.
/// </summary>
public interface IPbixImportService
{
    /// <summary>
    /// Imports the .pbix file as an open project.
    /// </summary>
    Task<OpenModelState> ImportAsync(string pbixPath);
}
