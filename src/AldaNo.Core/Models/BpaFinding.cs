/*
 * Holds one rule finding for a model object: severity, recommendation and fix type. IsAiGenerated
 * defaults to false.
 */
namespace AldaNo.Core.Models;

public record BpaFinding(
    string RuleId,
    BpaCategory Category,
    BpaSeverity Severity,
    string Name,
    string Detail,
    string ObjectType,
    string ObjectPath,
    string Recommendation,
    BpaFixType FixType,
    bool IsAiGenerated = false);
