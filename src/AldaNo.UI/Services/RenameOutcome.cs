namespace AldaNo.UI.Services;

/// <summary>How a rename through <see cref="ObjectRenameService"/> ended.</summary>
public enum RenameOutcome
{
    /// <summary>The object now has the new name.</summary>
    Renamed,
    /// <summary>The new name was blank or equal to the old one; nothing was done.</summary>
    Unchanged,
    /// <summary>The name was not valid or the rename failed; the old name stays.</summary>
    Refused,
    /// <summary>The user closed the reference prompt; the old name stays.</summary>
    Cancelled
}
