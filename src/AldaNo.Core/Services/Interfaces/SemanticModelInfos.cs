namespace AldaNo.Core.Services.Interfaces;

// The objects ISemanticModelService reads and writes.

public record SemanticModelInfo;
public record TableInfo;
public record ColumnInfo;
public record MeasureInfo;
public record RelationshipInfo;
public record PerspectiveInfo;
public record RoleInfo;
public record CalculationItemInfo;
public record NamedExpressionInfo;

/// <summary>
/// The command operations behind ISemanticModelService.
/// </summary>
public interface ITabularModelCommandOperations;
