using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// The service only generates; nothing is applied to the model until the caller does so.
/// </summary>
public interface IAiDocumentationService
{
    /// <summary>Runs the documentation pipeline against the model. The caller
    /// applies the result.</summary>
    Task<AiDocumentationResult> GenerateAsync(
        Model model,
        string userContext,
        IProgress<AiDocProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
