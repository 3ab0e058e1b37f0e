/*
 * Shared JSON settings, plus resize and alignment enums serialized by member name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melvanor.MediaProcessing;

public static class MediaProcessingJson
{
    /// <summary>
    /// Compact, camelCase output; Never keeps null properties instead of omitting them.
    /// </summary>
    public static JsonSerializerOptions CanonicalOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>
    /// Indented variant of the same Web defaults.
    /// </summary>
    public static JsonSerializerOptions DocumentOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
}

/// <summary>
/// Renaming a member changes the JSON written and accepted.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MediaResizeFilter>))]
public enum MediaResizeFilter
{
    Lanczos3,
    Bilinear,
    NearestNeighbor
}

[JsonConverter(typeof(JsonStringEnumConverter<MediaHorizontalAlignment>))]
public enum MediaHorizontalAlignment
{
    Left,
    Center,
    Right
}

[JsonConverter(typeof(JsonStringEnumConverter<MediaVerticalAlignment>))]
public enum MediaVerticalAlignment
{
    Top,
    Center,
    Bottom
}
