namespace AldaNo.Core.Services.Ai;

/// <summary>What the user currently has open: model, run target, and query editor content.</summary>
public sealed record DaxAssistantContext(string ModelName, string TargetLabel, string QueryTabName, string QueryText);
