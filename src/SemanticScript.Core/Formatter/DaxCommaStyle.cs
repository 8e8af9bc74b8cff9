/*
 * Two comma placements for formatted DAX: ending a line, or starting the next.
 */
namespace SemanticScript.Core.Formatter
{
    public enum DaxCommaStyle { Trailing, Leading }
}
