namespace AldaNo.Core.Helpers;

/// <summary>
/// Shapes the Connections panel's inline rename: validation and M-reference rewriting. A
/// connection's <c>Name</c> is the M expressions' handle on it, so renaming the DataSource
/// alone would orphan every <c>#"OldName"</c> partition.
/// </summary>
public static class ConnectionRenamer
{
    /// <summary>
    /// Checks a proposed connection name: blank, unchanged, or taken by another connection
    /// (case-insensitive — "db" and "DB" must not both exist).
    /// </summary>
    public static ConnectionRenameValidation Validate(string oldName, string newName,
        IReadOnlyCollection<string> existingConnectionNames)
    {
        if (string.IsNullOrWhiteSpace(newName))
            return ConnectionRenameValidation.Invalid("Connection name can't be empty.");

        // The trimmed form is what is compared and what Ok hands back to be written.
        var trimmed = newName.Trim();
        // This comparison is case-sensitive, so "db" to "DB" is a real rename rather than
        // Unchanged.
        if (string.Equals(oldName, trimmed, StringComparison.Ordinal))
            return ConnectionRenameValidation.Unchanged();

        // The connection's own old name is excluded, so a case-only rename does not collide with
        // itself.
        var collision = existingConnectionNames.Any(n =>
            !string.Equals(n, oldName, StringComparison.Ordinal) &&
            string.Equals(n, trimmed, StringComparison.OrdinalIgnoreCase));

        return collision
            ? ConnectionRenameValidation.Invalid($"A connection named '{trimmed}' already exists.")
            : ConnectionRenameValidation.Ok(trimmed);
    }

    /// <summary>
    /// Rewrites the M source-binding token <c>#"OldName"</c> (the only shape connector
    /// expressions bind their source by) to <c>#"New Name"</c>, leaving every other quoted
    /// string in the expression alone.
    /// </summary>
    public static string RewriteMReference(string expression, string oldName, string newName)
    {
        // A null expression comes back as "" rather than null.
        if (string.IsNullOrEmpty(expression)) return expression ?? "";
        // Only the exact, case-sensitive #"OldName" token is replaced. A reference spelled with
        // different case stays as it is.
        return expression.Replace($"#\"{oldName}\"", $"#\"{newName}\"", StringComparison.Ordinal);
    }
}

public enum ConnectionRenameStatus { Ok, Unchanged, Invalid }

/// <summary>Result of validating a proposed connection-name change — see <see cref="ConnectionRenamer.Validate"/>.</summary>
public record ConnectionRenameValidation(ConnectionRenameStatus Status, string? Message, string? NormalizedNewName)
{
    public static ConnectionRenameValidation Ok(string normalizedName) =>
        new(ConnectionRenameStatus.Ok, null, normalizedName);

    public static ConnectionRenameValidation Unchanged() =>
        new(ConnectionRenameStatus.Unchanged, null, null);

    public static ConnectionRenameValidation Invalid(string message) =>
        new(ConnectionRenameStatus.Invalid, message, null);
}
