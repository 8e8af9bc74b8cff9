#nullable enable

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Minimal projection of an Entra ID group for a group picker.
/// </summary>
public record GroupSearchResult(string Id, string DisplayName, string? Mail);
