/*
 * Holds the TMDL vocabulary as static read-only fields: the keywords that open a block line, a
 * flat list of property keys, a case-insensitive set of those keys, and a map from a property key
 * to the value strings it allows. The object-type and value lists are plain arrays with no derived
 * set, so a bare Contains on them matches case exactly. The key set and the map's keys ignore
 * case, so "DataType" finds the dataType entry. The lists overlap: "expression" is both an object
 * keyword and a property key, and "source" appears twice among the properties. The map covers only
 * enum-like keys, so TryGetValue on a free-form key such as "name" or "isHidden" returns false.
 * Related keys keep separate lists: mode allows "m" and "calculated" besides the three values it
 * shares with defaultMode.
 */
using System;
using System.Collections.Generic;

namespace SemanticScript.Core.Catalog
{
    /// <summary>
    /// Single source of truth for TMDL keyword validation.
    ///
    /// Sourced from Microsoft TOM (Tabular Object Model) specification:
    ///   https://learn.microsoft.com/en-us/analysis-services/tmdl/tmdl-overview?view=power-bi-premium-current
    /// </summary>
    public static class TmdlKeywordCatalog
    {
        // ── Top-level object type keywords ────────────────────────────────
        // These appear at the start of a TMDL block line, e.g. "table Sales"
        public static readonly IReadOnlyList<string> ObjectTypes = new[]
        {
            "table", "column", "measure", "partition", "relationship",
            "role", "model", "database", "hierarchy", "level",
            "annotation", "perspective", "culture", "expression",
            "ref", "functions", "kpi"
        };

        // ── Property key names ─────────────────────────────────────────────
        // Properties are context-sensitive: a given key is valid only in
        // certain parent contexts, but we use a flat set here for keyword
        // detection.
        public static readonly IReadOnlyList<string> PropertyNames = new[]
        {
            // Common metadata (all object types)
            "name", "description", "isHidden", "displayFolder",
            "formatString", "dataType", "sourceColumn", "expression",
            "dataCategory", "lineageTag", "schema", "source",

            // Column-specific
            "summarizeBy", "sortByColumn", "encodingHint",
            "isKey", "isNullable", "isAvailableInMdx",
            "keepUniqueRows", "isDefaultLabel",

            // Measure/calculated column
            "kpiDescription", "kpiTargetExpression", "kpiTargetFormatString",
            "kpiStatusGraphic", "kpiTrendGraphic",

            // Partition
            "mode", "source", "queryGroup",

            // Relationship
            "fromTable", "fromColumn", "toTable", "toColumn",
            "fromCardinality", "toCardinality",
            "crossFilteringBehavior", "isActive",
            "securityFilteringBehavior", "joinOnDateBehavior",
            "relyOnReferentialIntegrity",

            // Role
            "modelPermission",

            // Hierarchy / Level
            "hideMembers",

            // Model
            "defaultPowerBIDataSourceVersion", "defaultMode",
            "discourageImplicitMeasures",

            // Annotation
            "value",

            // Culture
            "linguisticMetadata",

            // Caption (localisation)
            "caption",

            // Database
            "compatibilityLevel",
        };

        /// <summary>
        /// Built from PropertyNames, so it must stay declared after that field, because static
        /// initializers run in text order. Moved above it, it would hand a null collection to the
        /// HashSet constructor and make the whole class fail to initialize. The duplicate "source"
        /// collapses to one entry, so the set holds one item fewer than the list. Matching is
        /// ordinal and ignores case, so "ISHIDDEN" and "ishidden" both match "isHidden".
        /// </summary>
        public static readonly HashSet<string> PropertyNameSet = new(PropertyNames, StringComparer.OrdinalIgnoreCase);

        // ── Property value enums ───────────────────────────────────────────
        // Property key → permitted value strings
        public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> EnumValuesByProperty =
            new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["dataType"] = new[]
                {
                    "string", "int64", "double", "dateTime",
                    "decimal", "boolean", "binary", "unknown"
                },

                ["summarizeBy"] = new[]
                {
                    "default", "none", "sum", "min", "max",
                    "count", "countRows", "distinctCount", "average"
                },

                ["dataCategory"] = new[]
                {
                    "Uncategorized", "Address", "City", "Continent",
                    "Country", "County", "Image", "ImageUrl",
                    "Latitude", "Longitude", "Organization",
                    "Place", "PostalCode", "StateOrProvince",
                    "WebUrl", "Years", "Quarters", "Months",
                    "Weeks", "Days", "Hours", "Minutes",
                    "Seconds", "DateDuration"
                },

                ["mode"] = new[]
                {
                    "import", "directQuery", "dual", "m", "calculated"
                },

                ["fromCardinality"] = new[] { "one", "many" },
                ["toCardinality"] = new[] { "one", "many" },

                ["crossFilteringBehavior"] = new[]
                {
                    "oneDirection", "bothDirections", "automaticBothDirections"
                },

                ["securityFilteringBehavior"] = new[]
                {
                    "oneDirection", "bothDirections"
                },

                ["joinOnDateBehavior"] = new[]
                {
                    "dateAndTime", "datePartOnly"
                },

                ["modelPermission"] = new[]
                {
                    "none", "read", "readRefresh", "refresh", "administrator"
                },

                ["defaultMode"] = new[]
                {
                    "import", "directQuery", "dual"
                },

                ["encodingHint"] = new[]
                {
                    "default", "hash", "value"
                },

                ["hideMembers"] = new[]
                {
                    "noHidesMembers", "hideBlankMembers"
                },
            };
    }
}
