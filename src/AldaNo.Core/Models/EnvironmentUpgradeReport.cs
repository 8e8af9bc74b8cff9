namespace AldaNo.Core.Models;

/// <summary>
/// What bringing a model's environments up to date did when the model was opened.
/// </summary>
/// <param name="Created">Environments created.</param>
/// <param name="Skipped">Environments left as they were.</param>
/// <param name="AlreadyPaired">Environments that already carried their ids.</param>
/// <param name="SchemaVersion">Schema version of the stored environments.</param>
/// <param name="Migrated">True when settings of the older layout were moved into environments.</param>
public sealed record EnvironmentUpgradeReport(
    int Created,
    int Skipped,
    int AlreadyPaired,
    int SchemaVersion,
    bool Migrated);
