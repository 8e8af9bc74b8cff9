namespace AldaNo.Core.Services.Ai;

/// <summary>
/// Which features ask the provider for a JSON reply (response_format json_object) where the
/// provider offers it: the model health scan and the documentation generator, whose prompts ask
/// for one JSON object.
/// </summary>
public static class AiJsonMode
{
    private static readonly HashSet<string> JsonFeatures = new(StringComparer.OrdinalIgnoreCase) { "HealthScan", "Documentation" };

    public static bool Wants(string? feature) => feature != null && JsonFeatures.Contains(feature);
}
