/*
 * Kinds of model object that AI documentation can target: tables, columns or measures.
 */
namespace AldaNo.Core.Services.Ai;

public enum AiDocTargetKind
{
    Table,
    Column,
    Measure
}
