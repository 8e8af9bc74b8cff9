using Microsoft.AnalysisServices.Core;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Tabular 1x00 compatibility-level floors. Several features were added in specific levels;
/// opening a model below the floor and using one produces a .bim that won't deploy or (for
/// connectors) won't even load back correctly, because the deploy target reads the
/// compatibility level from the model file, not from anything AldaNo declared.
/// </summary>
public static class CompatibilityLevelGate
{
    /// <summary>
    /// The oldest compatibility level AldaNo supports — the modern Tabular metadata
    /// era; <see cref="IsLegacyXmlBim"/> exists for callers that want a specific message for
    /// older XML content.
    /// </summary>
    public const int Floor = 1200;

    /// <summary>M-partition connectors (SQL, ODBC, Redshift, Google BigQuery) — new to 1400.</summary>
    public const int MinConnectorImport = 1400;

    /// <summary>Calculation groups — compatibility 1470.</summary>
    public const int MinCalculationGroups = 1470;

    /// <summary>What-If parameters — new to 1400.</summary>
    public const int MinWhatIfParameter = 1400;

    public const string LegacyXmlBimError =
        "This .bim file is in the pre-2016 XML format (compatibility level 1103 or older — SSAS 2012/2014), " +
        "which predates the modern tabular metadata model. Upgrade the model to compatibility level " +
        "1200 or higher in Visual Studio (SSDT) first, then open it here.";

    /// <summary>
    /// Human-readable version of a raw Compatibility Level number. Keeps error messages from
    /// being a bare `1600` the user has to look up.
    /// </summary>
    public static string DescribeLevel(int level) => level switch
    {
        < Floor => $"{level} (SSAS 2012/2014 — pre-modern format)",
        < MinConnectorImport => $"{level} (SSAS 2016)",
        < MinCalculationGroups => $"{level} (SSAS 2017)",
        < 1500 => $"{level} (Azure AS era)",
        < 1600 => $"{level} (SSAS 2019)",
        < 1700 => $"{level} (SSAS 2022 / Fabric / Power BI)",
        _ => $"{level} (SSAS 2025 / Fabric / Power BI)",
    };

    /// <returns>A user-facing error string, or null when this feature is allowed at <paramref name="modelLevel"/>.</returns>
    public static string? GateMessage(int modelLevel, int requiredLevel, string featureName)
    {
        // An equal level passes, so a 1470 model gets null for a 1470 feature.
        if (modelLevel >= requiredLevel) return null;
        return $"{featureName} requires compatibility level {requiredLevel}+. This model is " +
               $"{DescribeLevel(modelLevel)} — raise the Compatibility Level in Model Settings to use it.";
    }

    /// <summary>
    /// Proactive counterpart to the reactive TOM-rejection translation below: an explicit
    /// pre-deploy check of whether the connected server even supports the model's compatibility
    /// level at all, rather than waiting for TOM to fail mid-deploy. Reads
    /// <c>Server.SupportedCompatibilityLevels</c> for the live connection; if the model's level
    /// is <i>above</i> every level the server lists, the right fix is a newer target server.
    /// Returns null if the level is supported or the server can't be asked.
    /// </summary>
    public static string? ServerSupportError(Server? server, int modelLevel)
    {
        if (server == null) return null;

        string supported;
        // Any failure reading the levels is treated as "can't be asked", which leaves the outcome
        // to TOM.
        try { supported = server.SupportedCompatibilityLevels; }
        catch { return null; }

        if (string.IsNullOrWhiteSpace(supported)) return null;

        // Comma-separated list. Entries that don't parse are dropped rather than failing, so
        // "1200, 1400,x" gives [1200, 1400].
        var levels = supported
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var v) ? v : (int?)null)
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .ToList();

        // Returns null when no level parsed, since there is nothing to judge against.
        if (levels.Count == 0 || levels.Contains(modelLevel)) return null;

        int supportedMax = levels.Max();
        // Only a level above the server's maximum is reported. 1450 against 1200, 1400, 1500 is
        // unlisted but still returns null.
        if (modelLevel <= supportedMax) return null;

        return $"This model is compatibility level {DescribeLevel(modelLevel)}, but the target " +
               $"server only supports up to {DescribeLevel(supportedMax)}. Deploy to a newer server " +
               $"(SQL Server 2022 AS, Azure AS, or a Fabric workspace), or lower the model's " +
               $"Compatibility Level in Model Settings.";
    }

    /// <summary>
    /// True when a deploy failure is the target server rejecting the model's own Compatibility
    /// Level — TOM's generic `"CompatibilityLevel" is not a valid value` / "failed validation"
    /// wording is all the raw exception says.
    /// </summary>
    public static bool IsServerLevelRejection(Exception ex) =>
        ex.Message.Contains("CompatibilityLevel", StringComparison.OrdinalIgnoreCase) &&
        ex.Message.Contains("not a valid value", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Actionable message for a deploy failure that <see cref="IsServerLevelRejection"/>
    /// recognized, instead of the raw TOM validation dump.
    /// </summary>
    public static string TranslateServerLevelRejection(int modelLevel) =>
        $"The target server rejected this model's compatibility level ({DescribeLevel(modelLevel)}) — " +
        $"the server is too old for it. Deploy to a newer server (SQL Server 2022 AS, Azure AS, or a " +
        $"Fabric workspace), or lower the model's Compatibility Level in Model Settings.";

    /// <summary>
    /// True when the content looks like a pre-2016-era XML-format .bim (SSAS 2012/2014) rather
    /// than the JSON format AldaNo reads: its first non-whitespace character, after
    /// any byte-order mark, is '&lt;'.
    /// </summary>
    public static bool IsLegacyXmlBim(string fileContent)
    {
        foreach (char c in fileContent)
        {
            // U+FEFF is not whitespace to char.IsWhiteSpace, hence the separate check.
            if (!char.IsWhiteSpace(c) && c != '\uFEFF') return c == '<';
        }
        return false;
    }
}
