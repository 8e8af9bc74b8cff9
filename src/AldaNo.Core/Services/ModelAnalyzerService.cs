using AldaNo.Core.Models;

namespace AldaNo.Core.Services;

/// <summary>
/// Model Health statistics for a loaded model, counted the same way as
/// <see cref="ModelHealthService"/> does. Row counts and ontology coverage are not known here.
/// </summary>
public static class ModelAnalyzerService
{
    public static ModelHealthStats Analyze(TabularModelHandler handler)
    {
        var model = handler.Model ?? throw new InvalidOperationException("The model has no TOM model to analyze.");
        var name = string.IsNullOrWhiteSpace(model.Name) ? handler.Database.Name : model.Name;
        return ModelHealthService.Compute(model, name, handler.Source, _ => null, []);
    }
}
