using System.Text;
using System.Text.Json;

namespace ElvaVik.Console.Wpf;

/// <summary>
/// Wie sich der Helfer beim Rechner vorstellt. Die eigenen Angaben gehen vor; sonst gelten die
/// Vorgaben, die vor jedem Verbindungsaufbau aus der Anmeldung gesetzt werden.
/// </summary>
public static class Helferangaben
{
    /// <summary>Der Name aus der Anmeldung.</summary>
    public static string? Vorgabe { get; set; }

    /// <summary>Die geprüfte Rückrufnummer des Kontos.</summary>
    public static string? VorgabeRueckruf { get; set; }

    /// <summary>Der selbst gewählte Name; leer gilt die <see cref="Vorgabe"/>.</summary>
    public static string? Name { get; set; }

    /// <summary>Die selbst gewählte Rückrufnummer; leer gilt die <see cref="VorgabeRueckruf"/>.</summary>
    public static string? Rueckruf { get; set; }
}

/// <summary>Der Anzeigename des Helfers aus seiner Anmeldung.</summary>
internal static class Helfername
{
    /// <summary>
    /// Aus einem JWT der Anspruch <c>name</c>; sonst das Konto, wenn es nicht leer ist. Wirft nie.
    /// </summary>
    public static string? AusToken(string token, string konto)
    {
        try
        {
            var teile = token.Split('.');
            if (teile.Length == 3)
            {
                var b64 = teile[1].Replace('-', '+').Replace('_', '/');
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(n.GetString()))
                    return n.GetString()!.Trim();
            }
        }
        catch (Exception) { /* kein lesbares JWT: das Konto gilt */ }
        return string.IsNullOrWhiteSpace(konto) ? null : konto.Trim();
    }
}
