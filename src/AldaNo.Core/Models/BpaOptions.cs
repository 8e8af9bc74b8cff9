namespace AldaNo.Core.Models;

/// <summary>
/// The defaults leave AI checks off and suppress no severity.
/// </summary>
public record BpaOptions(
    bool IncludeAiChecks = false,
    bool SkipInfo = false,              // suppress Info-severity findings in report output
    bool SkipSuggestions = false,       // suppress Suggestion-severity findings in report output
    IEnumerable<string>? DisabledRuleIds = null);
