namespace AldaNo.Core.Services.Ai;

public partial class AzureOpenAiCompletionClient
{
    /// <summary>Configured exactly when <see cref="NotConfiguredReason"/> has nothing to ask for.</summary>
    public bool IsConfigured => NotConfiguredReason == null;
}
