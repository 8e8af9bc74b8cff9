namespace AldaNo.Core.Services.Ai;

/// <summary>
/// Picks the model for a request from the feature it is tagged with: DAX work may run on its own
/// model (Settings → AI, <c>AiDaxModel</c>), everything else on the provider's model.
/// </summary>
public static class AiTaskRouting
{
    /// <summary>The features that are DAX work: the DAX assistant's chat.</summary>
    private static readonly HashSet<string> DaxFeatures = new(StringComparer.OrdinalIgnoreCase) { "Chat" };

    /// <summary>
    /// The DAX model for a DAX feature when one is set, else <paramref name="baseModel"/>.
    /// </summary>
    public static string ModelFor(string? feature, string? daxModel, string baseModel) =>
        feature != null && DaxFeatures.Contains(feature) && !string.IsNullOrWhiteSpace(daxModel)
            ? daxModel.Trim()
            : baseModel;
}
