/*
 * Converts between the format strings shown in the UI and the FormatString values stored on
 * Tabular model measures and columns, and also builds, parses and previews them. Static category
 * tables supply keys and base formats. BuildFormatString turns a category plus decimals, separator
 * and negative style into a string, and ParseFormatString recovers those options, returning a null
 * key for anything it cannot place. The one-argument FormatSampleValue parses first and previews
 * only recognized strings against fixed sample values. "General" exists only in the UI:
 * ToTomFormatString maps it to null, FromTomFormatString maps null or blank back to it, and
 * NormalizeGeneralFormatStrings clears it from every measure and column of a model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

public static class FormatStringHelper
{
    /// <summary>
    /// Key is what BuildFormatString and ParseFormatString match on. SupportsDecimals decides
    /// whether the decimals, separator and negative options are used at all. IsPercent selects the
    /// % suffix when building and the percent sample value in previews.
    /// </summary>
    public record FormatCategory(string Key, string Description, string BaseFormat,
                                bool SupportsDecimals, bool IsPercent = false);

    /// <summary>
    /// BuildFormatString returns BaseFormat directly only for scientific here. The other numeric
    /// strings are assembled from the decimals, separator and negative options.
    /// </summary>
    public static readonly List<FormatCategory> NumericCategories = new()
    {
        new("whole_number",  "Whole Number", "#,##0",        false, false),
        new("decimal",       "Decimal",      "0",            true,  false),
        new("currency",      "Currency",     "$#,##0",       true,  false),
        new("percentage",    "Percentage",   "0",            true,  true),
        new("scientific",    "Scientific",   "0.00E+00",     false, false),
    };

    /// <summary>
    /// The locale entries ("Short Date" and the like) are names, not .NET patterns; ApplyDateFormat
    /// and FormatSampleValue map them to the standard d, D, t and T specifiers. The rest are custom
    /// .NET patterns that ParseFormatString matches exactly.
    /// </summary>
    public static readonly List<FormatCategory> DateCategories = new()
    {
        new("date_iso",         "Date (ISO)",                  "yyyy-MM-dd",          false),
        new("date_short_iso",   "Date (Short ISO)",            "yy-MM-dd",            false),
        new("date_us_dash",     "Date (US dashes)",            "MM-dd-yyyy",          false),
        new("date_us_slash",    "Date (US slashes)",           "MM/dd/yyyy",          false),
        new("date_uk",          "Date (UK)",                   "dd/MM/yyyy",          false),
        new("date_abbrev",      "Date (Day-Month-Year abbrev)","dd-MMM-yyyy",         false),
        new("date_full",        "Date (Full Month)",           "MMMM dd, yyyy",       false),
        new("date_month",       "Date (Month Name)",           "MMM dd, yyyy",        false),
        new("date_short",       "Short Date (locale)",         "Short Date",          false),
        new("date_long",        "Long Date (locale)",          "Long Date",           false),
        new("time_24",          "Time (24-hour)",              "HH:mm:ss",            false),
        new("time_24_short",    "Time (24-hour, no seconds)",  "HH:mm",               false),
        new("time_12",          "Time (12-hour)",              "hh:mm tt",            false),
        new("time_short",       "Short Time (locale)",         "Short Time",          false),
        new("time_long",        "Long Time (locale)",          "Long Time",           false),
        new("datetime_iso",     "DateTime (ISO)",              "yyyy-MM-dd HH:mm:ss", false),
        new("datetime_us",      "DateTime (US)",               "MM/dd/yyyy hh:mm tt", false),
    };

    /// <summary>
    /// Each is a three-section positive;negative;zero format with quoted literals, so a nonzero
    /// value shows the first word and zero shows the last.
    /// </summary>
    public static readonly List<FormatCategory> BoolCategories = new()
    {
        new("bool_yesno",    "Yes/No",    "\"Yes\";\"Yes\";\"No\"",    false),
        new("bool_truefalse","True/False","\"True\";\"True\";\"False\"", false),
        new("bool_onoff",    "On/Off",    "\"On\";\"On\";\"Off\"",     false),
    };

    /// <summary>
    /// General is stored as a null FormatString, and @ is the text format.
    /// </summary>
    public static readonly List<FormatCategory> OtherCategories = new()
    {
        new("general", "General", "General", false),
        new("text",    "Text",    "@",       false),
    };

    /// <summary>
    /// Builds a new list on each call, in the order other, numeric, date, boolean. Lookups take the
    /// first match in this order, and callers can modify the result without touching the static
    /// tables.
    /// </summary>
    public static List<FormatCategory> GetAllCategories()
    {
        var all = new List<FormatCategory>();
        all.AddRange(OtherCategories);
        all.AddRange(NumericCategories);
        all.AddRange(DateCategories);
        all.AddRange(BoolCategories);
        return all;
    }

    public static string? DefaultFormatString(DataType dataType) =>
        DefaultFormatString(dataType, null);

    /// <summary>
    /// Returns the default TOM FormatString for a column of the given <see cref="DataType"/>,
    /// or <c>null</c> when no default applies. <paramref name="dateDefault"/> is the UI-form
    /// value to use for a <c>DateTime</c> column, supplied by the caller. Pass <c>null</c> to
    /// get a null result for DateTime columns.
    /// </summary>
    public static string? DefaultFormatString(DataType dataType, string? dateDefault) => dataType switch
    {
        DataType.String   => "@",
        DataType.Boolean  => "\"True\";\"True\";\"False\"",
        DataType.DateTime => ToTomFormatString(dateDefault),
        _                 => null
    };

    /// <summary>
    /// Converts a UI format string to TOM representation.
    /// Returns null if the UI value is null, empty, or "General" (General is UI-only).
    /// </summary>
    public static string? ToTomFormatString(string? uiValue)
    {
        // Whitespace-only input counts as empty, and the General match ignores case, so "general"
        // also becomes null.
        if (string.IsNullOrWhiteSpace(uiValue) || 
            string.Equals(uiValue, "General", StringComparison.OrdinalIgnoreCase))
            return null;
        return uiValue;
    }

    /// <summary>
    /// Converts a TOM format string to UI representation.
    /// Returns "General" if the TOM value is null or empty.
    /// </summary>
    public static string FromTomFormatString(string? tomValue)
    {
        // This is the inverse for the UI, so General → null → General round-trips and every other
        // string passes through unchanged.
        if (string.IsNullOrWhiteSpace(tomValue))
            return "General";
        return tomValue;
    }

    public static string ApplyDateFormat(DateTime dt, string? formatString)
    {
        // Null, empty and General (in any case) fall back to a year-month-day, 24-hour pattern.
        if (string.IsNullOrEmpty(formatString) ||
            string.Equals(formatString, "General", StringComparison.OrdinalIgnoreCase))
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        // Locale names are translated to .NET standard specifiers, and any other string is treated
        // as a custom pattern.
        return formatString switch
        {
            "Short Date" => dt.ToString("d"),
            "Long Date"  => dt.ToString("D"),
            "Short Time" => dt.ToString("t"),
            "Long Time"  => dt.ToString("T"),
            var custom  => SafeFormat(dt, custom)
        };
    }

    /// <summary>
    /// An invalid custom pattern throws; the catch turns any exception into the same fallback
    /// pattern used for General, so callers always get a string.
    /// </summary>
    private static string SafeFormat(DateTime dt, string format)
    {
        try
        {
            return dt.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
        }
        catch
        {
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    /// <summary>
    /// Walks all measures and columns in the model and clears any non-null
    /// <c>FormatString</c> that doesn't pass <see cref="ToTomFormatString"/>.
    /// Returns the number of properties that were normalized.
    /// </summary>
    public static int NormalizeGeneralFormatStrings(Model? model)
    {
        // A null model has nothing to normalize.
        if (model is null) return 0;
        int fixedCount = 0;
        foreach (var t in model.Tables)
        {
            foreach (var m in t.Measures)
            {
                // ToTomFormatString returns null for non-blank input only when it equals General
                // ignoring case, so only those values are cleared and counted. Blank values are
                // left as they are.
                if (!string.IsNullOrWhiteSpace(m.FormatString) && ToTomFormatString(m.FormatString) is null)
                {
                    m.FormatString = null;
                    fixedCount++;
                }
            }
            foreach (var c in t.Columns)
            {
                if (!string.IsNullOrWhiteSpace(c.FormatString) && ToTomFormatString(c.FormatString) is null)
                {
                    c.FormatString = null;
                    fixedCount++;
                }
            }
        }
        return fixedCount;
    }

    /// <summary>
    /// Only the currency branch of BuildFormatString reads this.
    /// </summary>
    public enum NegativeFormat { Minus, Parentheses }

    public static string BuildFormatString(string categoryKey, int decimals,
        bool thousandsSeparator = false, NegativeFormat negativeFormat = NegativeFormat.Minus)
    {
        // An unknown key yields an empty string rather than an exception.
        var category = GetAllCategories().FirstOrDefault(c => c.Key == categoryKey);
        if (category is null) return "";
        return BuildFormatString(category, decimals, thousandsSeparator, negativeFormat);
    }

    /// <summary>
    /// Builds a Power BI compatible format string from category + options.
    /// </summary>
    public static string BuildFormatString(FormatCategory category, int decimals,
        bool thousandsSeparator = false, NegativeFormat negativeFormat = NegativeFormat.Minus)
    {
        // Whole Number: uses #,##0 with separator on, 0 with separator off
        if (category.Key == "whole_number")
            return thousandsSeparator ? "#,##0" : "0";

        // For categories that ignore decimals, all the options have no effect; scientific, for
        // example, always returns 0.00E+00.
        if (!category.SupportsDecimals)
        {
            // Percentage without decimals still needs % suffix
            if (category.IsPercent) return category.BaseFormat + "%";
            // Other no-decimals categories use their bare base format
            return category.BaseFormat;
        }

        // Zero or negative decimals give no decimal point; 3 gives ".000".
        string decimalPart = decimals > 0
            ? "." + new string('0', decimals)
            : "";

        // Example: 1 decimal with no separator gives 0.0%. .NET multiplies by 100 when the % sign
        // is present, so 0.4567 shows as 45.7%.
        if (category.IsPercent)
        {
            string baseInt = thousandsSeparator ? "#,##0" : "0";
            return baseInt + decimalPart + "%";
        }

        // Example: 2 decimals, separator on and Parentheses give "$"#,##0.00;("$"#,##0.00), with
        // the dollar sign quoted as a literal in both sections. Minus gives $#,##0.00 and leaves
        // negatives to the default minus sign.
        if (category.Key == "currency")
        {
            string baseInt = thousandsSeparator ? "#,##0" : "0";
            return negativeFormat == NegativeFormat.Parentheses
                ? $"\"$\"{baseInt}{decimalPart};(\"$\"{baseInt}{decimalPart})"
                : $"${baseInt}{decimalPart}";
        }

        // Here the decimal category gets plain digits; with the separator on and 2 decimals it
        // gives #,##0.00.
        string numBase = thousandsSeparator ? "#,##0" : "0";
        return numBase + decimalPart;
    }

    /// <summary>
    /// A null CategoryKey means the string fits no category, and Decimals is then 0.
    /// </summary>
    public record ParseResult(string? CategoryKey, int Decimals,
        bool ThousandsSeparator = false, NegativeFormat NegativeFormat = NegativeFormat.Minus);

    /// <summary>
    /// Parses a format string into category + extracted options.
    /// Returns null CategoryKey when the string is not recognized (requires Custom).
    /// </summary>
    public static ParseResult ParseFormatString(string? formatString)
    {
        // Null or empty input is unrecognized rather than General. The replace after this lets the
        // #,##0 and #,0 spellings reach the same branches, so later checks test only #,0.
        if (string.IsNullOrEmpty(formatString))
            return new ParseResult(null, 0);

        // Replace #,##0 style with #,0
        formatString = formatString.Replace("#,##0", "#,0");

        // --- Percentage (check BEFORE plain decimal since 0.00% starts with 0) ---
        if (formatString.EndsWith("%"))
        {
            // Example: #,##0.00% becomes #,0.00%. numberPart is then #,0.00, the separator flag is
            // set, digitsOnly is 0.00, and the two digits after the point give 2 decimals.
            var numberPart = formatString[..^1];
            bool tSep = numberPart.Contains("#,");
            var digitsOnly = tSep ? numberPart.Replace("#,", "") : numberPart;
            // A string ending in % with anything else before it falls through to the later checks.
            if (digitsOnly == "0" || digitsOnly.StartsWith("0."))
            {
                int dec = digitsOnly.Contains('.') ? digitsOnly.Length - digitsOnly.IndexOf('.') - 1 : 0;
                return new ParseResult("percentage", dec, tSep);
            }
        }

        // --- Currency ---
        if (formatString.Contains(";(") && formatString.Contains("$"))
        {
            // Only the first, positive section is read, with its quotes removed, so "$"#,0.00
            // becomes $#,0.00.
            var neg = formatString.Split(';')[0].Replace("\"", "");
            if (neg.StartsWith("$"))
            {
                bool tSep = neg[1..].StartsWith("#,");
                // Skips the #,0 or the single 0 after the dollar sign. Every character in a
                // remainder such as .00, apart from the point, counts as a decimal place.
                var numberPart = tSep ? neg[1..]["#,0".Length..] : neg[1..]["0".Length..];
                int dec = numberPart.StartsWith('.') ? numberPart.Length - 1 : 0;
                return new ParseResult("currency", dec, tSep, NegativeFormat.Parentheses);
            }
        }
        // This handles unsectioned currency such as $0.0 or $#,0.00. A string with a semicolon
        // that did not match above skips this branch.
        if (formatString.StartsWith("$") && !formatString.Contains(';'))
        {
            bool tSep = formatString[1..].StartsWith("#,");
            var numberPart = tSep ? formatString[1..]["#,0".Length..] : formatString[1..];
            // Without a separator, the integer part must start with a 0, or else after is null and
            // the string is not currency. With a separator, the #,0 has already been skipped.
            var after = tSep ? numberPart : (numberPart.StartsWith("0") ? numberPart["0".Length..] : null);
            // Accepts either nothing after the integer part (0 decimals) or a point followed only
            // by zeros. Example: $0.0 leaves .0 and gives 1 decimal.
            if (after is not null && after.Length == 0 || (after is not null && after.StartsWith('.') && after.All(c => c == '.' || c == '0')))
            {
                int dec = after?.StartsWith('.') == true ? after.Length - 1 : 0;
                return new ParseResult("currency", dec, tSep);
            }
        }

        // --- Whole Number: #,0 (thousands separator, no decimals) ---
        if (formatString == "#,0")
            return new ParseResult("whole_number", 0, true);

        // --- Decimal variants with thousands separator: "#,0.000" ---
        if (formatString.StartsWith("#,0") && !formatString.Contains('E') && !formatString.Contains('%'))
        {
            // Example: #,0.000 leaves .000 and gives 3 decimals. A remainder with any other
            // character fails the all-zeros test and falls through.
            var rest = formatString["#,0".Length..];
            if (rest.StartsWith('.') && rest.All(c => c == '.' || c == '0'))
            {
                int dec = rest.Length - 1;
                return new ParseResult("decimal", dec, ThousandsSeparator: true);
            }
        }

        // --- Plain decimal: "0" or "0.000" ---
        if (formatString == "0" || (formatString.StartsWith("0.") && formatString.All(c => c == '0' || c == '.')))
        {
            // A bare 0 lands here, so the whole-number output built without a separator parses
            // back as decimal with 0 decimals. 0.000 gives 3 decimals.
            int dec = formatString.Contains('.') ? formatString.Length - formatString.IndexOf('.') - 1 : 0;
            return new ParseResult("decimal", dec, ThousandsSeparator: false);
        }

        // --- Scientific ---
        if (string.Equals(formatString, "0.00E+00", StringComparison.OrdinalIgnoreCase))
            return new ParseResult("scientific", 0);

        // --- Fixed-format categories (exact match) ---
        foreach (var cat in GetAllCategories().Where(c => !c.SupportsDecimals))
        {
            // This is an exact, case-sensitive match against the fixed formats (dates, booleans,
            // text, General), and the first category in GetAllCategories order wins.
            if (string.Equals(formatString, cat.BaseFormat, StringComparison.Ordinal))
                return new ParseResult(cat.Key, 0);
        }

        // Anything else, including date patterns that are not in the tables, returns a null key.
        return new ParseResult(null, 0);
    }

    private static readonly double SampleNumber = 1234567.89123456;
    private static readonly double SamplePercent = 0.4567;

    /// <summary>
    /// Formats a sample value using the given format string and returns the result.
    /// </summary>
    public static string? FormatSampleValue(string? formatString)
    {
        // A string that ParseFormatString cannot place gets no preview (null). A recognized one
        // goes to the two-argument overload with its category's percent flag.
        if (string.IsNullOrEmpty(formatString)) return null;
        var parsed = ParseFormatString(formatString);
        if (parsed.CategoryKey is null) return null;
        var cat = GetAllCategories().FirstOrDefault(c => c.Key == parsed.CategoryKey);
        return FormatSampleValue(formatString, cat?.IsPercent ?? false);
    }

    /// <summary>
    /// Formats a date/time label: "FormattedValue — Description"
    /// </summary>
    public static string DateSampleLabel(string baseFormat, string description)
    {
        // The two-argument overload returns an em dash on failure, so a failed preview leaves the
        // label as the description alone.
        var sample = FormatSampleValue(baseFormat, false);
        return !string.IsNullOrEmpty(sample) && sample != "—"
            ? $"{sample} — {description}" : description;
    }

    public static string FormatSampleValue(string format, bool isPercent)
    {
        // A formatting exception in any branch below is caught and returned as an em dash.
        try
        {
            // Checks run in a fixed order (General, text, boolean words, locale date names, date
            // tokens, then numbers), and the first match wins.
            if (string.Equals(format, "General", StringComparison.OrdinalIgnoreCase))
                return SampleNumber.ToString("G");
            if (format == "@") return "Sample Text";
            if (format.Contains("Yes") || format.Contains("True"))
            {
                // Example: "Yes";"Yes";"No" loses its quotes and splits into three parts, and the
                // first, Yes, is the preview. With fewer than three parts the format is returned
                // unchanged.
                var parts = format.Replace("\"", "").Split(';');
                return parts.Length >= 3 ? parts[0] : format;
            }
            var dt = new DateTime(2026, 3, 15, 14, 30, 45);
            switch (format)
            {
                case "Short Date": return dt.ToString("d");
                case "Long Date":  return dt.ToString("D");
                case "Short Time": return dt.ToString("t");
                case "Long Time":  return dt.ToString("T");
            }
            // Any of these substrings marks a custom date/time pattern, which is formatted with
            // the current culture.
            if (format.Contains("yy") || format.Contains("MM") || format.Contains("dd") ||
                format.Contains("HH") || format.Contains("hh") || format.Contains("mm"))
                return dt.ToString(format);
            // Percent formats use 0.4567, so 0.0% shows 45.7% in a culture whose decimal separator
            // is a point.
            double value = isPercent ? SamplePercent : SampleNumber;
            if (format.Contains(';'))
            {
                // A sectioned format, such as the parenthesized currency, is previewed from its
                // positive section with quotes removed, since the sample value is positive.
                var posFormat = format.Split(';')[0].Replace("\"", "");
                return value.ToString(posFormat);
            }
            return value.ToString(format);
        }
        catch { return "—"; }
    }
}
