/*
 * Holds fixed lookup tables of model compatibility levels and culture codes, each paired with a
 * display label, and turns a raw level or code into a label for display. Both label methods search
 * their table in order and fall back to the raw input when it is not listed, so listed and
 * unlisted values alike yield a usable string.
 */
using System.Collections.Generic;
using System.Linq;

namespace AldaNo.Core.Helpers;

/// Model-level settings: the known compatibility levels and cultures, with display labels.
public static class ModelOptions
{
    /// <summary>
    /// Equals one of the levels in CompatibilityLevels, so CompatibilityLevelLabel gives it a
    /// descriptive label rather than the bare number.
    /// </summary>
    public const int RecommendedCompatibilityLevel = 1600;

    public static readonly IReadOnlyList<(int Level, string Label)> CompatibilityLevels =
    [
        (1200, "SQL Server 2016"),
        (1400, "SQL Server 2017"),
        (1500, "SQL Server 2019"),
        (1600, "SQL Server 2022, Fabric, Power BI"),
        (1700, "SQL Server 2025, Fabric, Power BI"),
    ];

    public static readonly IReadOnlyList<(string Code, string Name)> Cultures =
    [
        ("en-US", "English (United States)"),
        ("en-GB", "English (United Kingdom)"),
        ("en-AU", "English (Australia)"),
        ("en-CA", "English (Canada)"),
        ("de-DE", "German (Germany)"),
        ("de-AT", "German (Austria)"),
        ("de-CH", "German (Switzerland)"),
        ("fr-FR", "French (France)"),
        ("fr-CA", "French (Canada)"),
        ("fr-BE", "French (Belgium)"),
        ("es-ES", "Spanish (Spain)"),
        ("es-MX", "Spanish (Mexico)"),
        ("it-IT", "Italian (Italy)"),
        ("pt-BR", "Portuguese (Brazil)"),
        ("pt-PT", "Portuguese (Portugal)"),
        ("nl-NL", "Dutch (Netherlands)"),
        ("nl-BE", "Dutch (Belgium)"),
        ("pl-PL", "Polish (Poland)"),
        ("cs-CZ", "Czech (Czechia)"),
        ("hu-HU", "Hungarian (Hungary)"),
        ("sv-SE", "Swedish (Sweden)"),
        ("da-DK", "Danish (Denmark)"),
        ("nb-NO", "Norwegian Bokmal (Norway)"),
        ("fi-FI", "Finnish (Finland)"),
        ("ja-JP", "Japanese (Japan)"),
        ("zh-CN", "Chinese (Simplified, China)"),
        ("zh-TW", "Chinese (Traditional, Taiwan)"),
        ("ko-KR", "Korean (Korea)"),
        ("ru-RU", "Russian (Russia)"),
        ("ar-SA", "Arabic (Saudi Arabia)"),
        ("he-IL", "Hebrew (Israel)"),
        ("tr-TR", "Turkish (Turkey)"),
        ("th-TH", "Thai (Thailand)"),
        ("vi-VN", "Vietnamese (Vietnam)"),
        ("id-ID", "Indonesian (Indonesia)"),
        ("ms-MY", "Malay (Malaysia)"),
        ("hi-IN", "Hindi (India)"),
    ];

    public static string CompatibilityLevelLabel(int level)
    {
        // FirstOrDefault on a value tuple returns (0, null) on a miss, so a null Label is what
        // marks an unlisted level; 1500 gives the number followed by its label in parentheses,
        // while 1300 gives just "1300".
        var match = CompatibilityLevels.FirstOrDefault(l => l.Level == level);
        return match.Label == null ? level.ToString() : $"{level} ({match.Label})";
    }

    public static string CultureLabel(string code)
    {
        // Matching is ordinal and case-sensitive, so "en-us" misses "en-US" and is returned
        // unchanged, while "de-AT" gives "de-AT — German (Austria)".
        var match = Cultures.FirstOrDefault(c => c.Code == code);
        return match.Name == null ? code : $"{code} — {match.Name}";
    }
}
