/*
 * Describes one place a DAX query can run, including whether it is queryable and, if not, why.
 */
namespace AldaNo.Core.Models;

public class DaxQueryTarget
{
    public required string Label { get; init; }
    public DaxTargetKind Kind { get; init; }
    public string? IconColor { get; init; }
    public ProcessWorkspaceConfig? Config { get; init; }
    public string? DeployedModelName { get; init; }
    public bool IsQueryable { get; init; }
    public string? UnavailableReason { get; init; }
}
