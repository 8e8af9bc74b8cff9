namespace AldaNo.UI.Components.Diagram;

/// <summary>The direction a relationship link filters in: one arrow towards the target, or both ways.</summary>
public enum CrossFilterDirection
{
    Single,
    Both
}
