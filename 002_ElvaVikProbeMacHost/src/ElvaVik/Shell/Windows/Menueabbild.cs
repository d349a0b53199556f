/*
 * Defines the menu item shape and its JSON contract: a recursive item record with sub-items, plus
 * port and path constants and serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElvaVik.Shell.Windows;

public sealed record Menuepunkt
{
    public string Id { get; init; } = "";
    public string Beschriftung { get; init; } = "";
    public bool Aktiviert { get; init; } = true;
    public bool Ankreuzbar { get; init; }
    public bool Angehakt { get; init; }
    public bool Trenner { get; init; }
    public bool Hervorgehoben { get; init; }
    public bool Infozeile { get; init; }
    public string? Hinweis { get; init; }
    /// <summary>
    /// Defaults to an empty array, so leaf items carry no null sub-menu.
    /// </summary>
    public Menuepunkt[] Untermenue { get; init; } = [];
}

public static class Menuevertrag
{
    public const int Port = 5111;
    public const string Pfad = "/menue";

    /// <summary>
    /// Writes camelCase names and reads names case-insensitively.
    /// </summary>
    public static JsonSerializerOptions Format { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
}
