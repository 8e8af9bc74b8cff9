namespace AldaNo.Core.Services.Ai;

public partial class AzureFoundryInferenceCompletionClient
{
    /// <summary>Configured exactly when <see cref="NotConfiguredReason"/> has nothing to ask for.</summary>
    public bool IsConfigured => NotConfiguredReason == null;
}
