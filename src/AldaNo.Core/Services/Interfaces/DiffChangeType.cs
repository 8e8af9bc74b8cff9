/*
 * Describes how an item differs between two sides of a diff; Deleted is an alias of Removed.
 */
namespace AldaNo.Core.Services.Interfaces;

public enum DiffChangeType
{
    Unchanged,
    Modified,
    Added,
    Removed,
    Deleted = Removed
}
