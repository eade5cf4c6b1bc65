using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalsaRel.Core;

/// <summary>How settings.json is written and read.</summary>
public static class Json
{
    /// <summary>
    /// camelCase names (the installer reads "language" by hand), enums as strings, indented.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
