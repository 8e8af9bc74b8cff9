/*
 * Serializes enum T as camelCase strings (a member named Many becomes "many"); integer values are
 * also accepted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelveFen.ModelDiagram.Blazor;

internal sealed class CamelCaseEnumConverter<T> : JsonStringEnumConverter<T> where T : struct, Enum
{
    public CamelCaseEnumConverter() : base(JsonNamingPolicy.CamelCase, allowIntegerValues: true) { }
}
