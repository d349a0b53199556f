/*
 * Describes one tool offer in JSON with fixed lowercase property names; path acceptance, output
 * capture and description are optional, defaulting to false or empty.
 */
using System.Text.Json.Serialization;

namespace ElvaVik.Shell.Windows;

public sealed record Werkzeugangebot(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("acceptsPath")] bool AcceptsPath = false,
    [property: JsonPropertyName("capturesOutput")] bool CapturesOutput = false,
    [property: JsonPropertyName("description")] string Description = "");
