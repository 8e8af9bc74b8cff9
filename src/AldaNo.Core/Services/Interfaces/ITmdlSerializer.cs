using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Result of applying TMDL through ApplyTmdlToConnectionAsync.
/// </summary>
public record TmdlApplyResult(
    bool Success,
    string? Error = null,
    /// <summary>
    /// The TMDL that was ACTUALLY applied to the AS model (re-serialised from what
    /// AMO now holds) — matches AS's filenames and indentation.
    /// Null on failure.
    /// </summary>
    string? VerifiedTmdl = null);

/// <summary>
/// Options controlling TMDL application to a live session.
/// </summary>
public sealed record TmdlApplyOptions
{
    /// <summary>
    /// When true, include push-only description fields during TMDL parse so the
    /// subsequent push to Fabric has full content. Leave false (the default) for
    /// pull / compare paths, where the original TMDL was produced by Fabric and
    /// using post-rename-compatible parser semantics avoids apply-time quoting
    /// errors on entities whose original names contain reserved chars (e.g. '-').
    /// </summary>
    public bool IncludePushOnlyPropertiesInParse { get; init; }
}
