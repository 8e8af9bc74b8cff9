/*
 * Describes one command's identity, display and search text, plus the optional delegates that
 * CommandService checks and runs.
 */
namespace AldaNo.Core.Services;

public class CommandDefinition
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public string? Description { get; init; }
    public string Category { get; init; } = "General";
    public string? Icon { get; init; }
    public string? KeyboardShortcut { get; init; }
    public IReadOnlyList<string>? Keywords { get; init; }
    public bool IsHidden { get; init; }
    public Func<bool>? CanExecute { get; init; }
    public Action? Execute { get; init; }
    /// <summary>
    /// CommandService runs this instead of Execute when both are set.
    /// </summary>
    public Func<Task>? ExecuteAsync { get; init; }
}
