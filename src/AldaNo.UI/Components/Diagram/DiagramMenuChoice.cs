namespace AldaNo.UI.Components.Diagram;

/// <summary>
/// A command picked from a diagram context menu. <see cref="Hierarchy"/> carries a hierarchy name for
/// commands that need one.
/// </summary>
public readonly record struct DiagramMenuChoice(DiagramMenuCommand Command, string Hierarchy = null);
