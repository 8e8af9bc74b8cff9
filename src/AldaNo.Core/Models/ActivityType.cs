namespace AldaNo.Core.Models;

/// <summary>
/// The activity shown in the main area. Editor is the first member and so the default; None,
/// Model and Modeling are the names the callers use for the editor with no other panel open.
/// </summary>
public enum ActivityType
{
    Editor,
    Git,
    DaxQuery,
    Ontology,
    Profiler,
    Projects,
    Settings,

    None = Editor,
    Model = Editor,
    Modeling = Editor
}
