using System.Text.Json;

namespace AldaNo.Core.Services.Ai;

/// <summary>Work role a model assignment may be invoked for.</summary>
public enum AiTaskRole
{
    /// <summary>
    /// Each model assignment is tied to one of these roles.
    /// </summary>
    AnalysisDocs,
    Dax
}
