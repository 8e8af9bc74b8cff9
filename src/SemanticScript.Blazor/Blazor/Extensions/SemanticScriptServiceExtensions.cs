/*
 * Registers the editor's JavaScript interop service with scoped lifetime, so each
 * dependency-injection scope gets its own instance and module import.
 */
using Microsoft.Extensions.DependencyInjection;
using SemanticScript.Blazor.Services;

namespace SemanticScript.Blazor.Extensions;

public static class SemanticScriptServiceExtensions
{
    public static IServiceCollection AddSemanticScriptEditor(this IServiceCollection services)
    {
        services.AddScoped<EditorJsInterop>();
        return services;
    }
}
