namespace AldaNo.Core.Models;

/// <summary>
/// Findings sort in declared order, most severe first.
/// </summary>
public enum BpaSeverity
{
    Error,
    Warning,
    Info,
    Suggestion
}

public enum BpaCategory
{
    Performance,
    DaxExpressions,
    ErrorPrevention,
    Maintenance,
    Formatting,
    ModelStructure,
    AiReadiness
}

/// <summary>
/// AutoFix is the callers' other name for AutoFixable.
/// </summary>
public enum BpaFixType
{
    None,
    AutoFixable,
    ManualRequired,

    AutoFix = AutoFixable
}

/// <summary>
/// Score tiers from lowest to highest. Good and Excellent are the names the quality score is read
/// under for MostlyReady and AiReady.
/// </summary>
public enum AiReadinessTier
{
    NotReady,
    NeedsWork,
    MostlyReady,
    AiReady,

    Good = MostlyReady,
    Excellent = AiReady
}

/// <summary>
/// Which side of a schema comparison holds an object the other lacks.
/// </summary>
public enum DriftDirection
{
    LocalOnly,
    EnvironmentOnly
}

public enum FieldType
{
    Column,
    CalculatedColumn,
    Measure
}
