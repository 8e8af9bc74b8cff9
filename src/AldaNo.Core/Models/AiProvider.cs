namespace AldaNo.Core.Models;

/// <summary>
/// AI completion providers. Hosted is retired and has the zero value, so settings that carry it
/// or no provider at all are moved to Anthropic by MigrateRetiredAiProviders.
/// </summary>
public enum AiProvider
{
    Hosted,
    OpenAI,
    AzureOpenAI,
    AzureFoundry,
    AzureFoundryInference,
    Anthropic
}
