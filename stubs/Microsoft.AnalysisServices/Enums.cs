// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
namespace Microsoft.AnalysisServices
{
    /// <summary>The engine a database is meant for; Unknown until a serializer or server sets it.</summary>
    public enum CompatibilityMode { Unknown, AnalysisServices, PowerBI }

    /// <summary>How much of a database an update sends.</summary>
    public enum UpdateOptions { Default, ExpandFull }
}

namespace Microsoft.AnalysisServices.Tabular
{
    public enum DataType { Automatic = 1, String = 2, Int64 = 6, Double = 8, DateTime = 9, Decimal = 10, Boolean = 11, Binary = 17, Unknown = 19, Variant = 20 }
    public enum ColumnType { Data = 1, Calculated = 2, RowNumber = 3, CalculatedTableColumn = 4 }
    public enum AggregateFunction { Default = 1, None = 2, Sum = 3, Min = 4, Max = 5, Count = 6, Average = 7, DistinctCount = 8 }
    public enum EncodingHintType { Default, Hash, Value }
    public enum ModeType { Import, DirectQuery, Default, Push, Dual, DirectLake }
    public enum RelationshipEndCardinality { One = 1, Many = 2 }
    public enum CrossFilteringBehavior { OneDirection = 1, BothDirections = 2 }
    public enum SecurityFilteringBehavior { OneDirection = 1, BothDirections = 2 }
    public enum ExpressionKind { M }
    public enum ContentType { Json = 1 }
    public enum TranslatedProperty { Caption = 1, Description = 2, DisplayFolder = 3 }
    public enum ModelPermission { None = 1, Read = 2, ReadRefresh = 3, Refresh = 4, Administrator = 5 }
    public enum MetadataPermission { Default, None }

    /// <summary>The kinds of refresh the processing modes map to.</summary>
    public enum RefreshType { Full = 1, ClearValues = 2, Calculate = 3, DataOnly = 4, Automatic = 5 }
}
