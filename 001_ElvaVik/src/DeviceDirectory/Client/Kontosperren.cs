using System.Text.Json;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>
/// Auf diesem Gerät gesperrte Konten, gespeichert als <c>kontosperren.json</c> (nur für den Besitzer).
/// Zu jedem Betrachterschlüssel wird gemerkt, mit welchen Konten er kam: ein Schlüssel eines
/// gesperrten Kontos bleibt auch ohne Kontoangabe gesperrt. Die Aufrufer halten ihre eigene Sperre.
/// </summary>
public sealed class Kontosperren(string ordner)
{
    private sealed record Stand(HashSet<string> Gesperrt, Dictionary<string, HashSet<string>> Schluessel);

    private readonly string _pfad = Path.Combine(ordner, "kontosperren.json");
    private Stand? _stand;

    /// <summary>Sperrt ein Konto und speichert die Sperre.</summary>
    public void Sperre(string konto)
    {
        if (Geladen().Gesperrt.Add(konto)) Speichere();
    }

    /// <summary>true = erlaubt. Merkt sich dabei, dass dieser Schlüssel mit diesem Konto kam.</summary>
    /// <exception cref="IOException">Die Datei ist nicht les- oder schreibbar.</exception>
    public bool PruefeUndMerke(string? konto, string schluessel)
    {
        if (Gesperrt(konto, schluessel)) return false;
        if (konto is null) return true;
        var stand = Geladen();
        if (!stand.Schluessel.TryGetValue(schluessel, out var konten))
            stand.Schluessel[schluessel] = konten = new(StringComparer.OrdinalIgnoreCase);
        if (konten.Add(konto)) Speichere();
        return true;
    }

    /// <summary>Das Konto ist gesperrt, oder der Schlüssel kam schon einmal mit einem gesperrten Konto.</summary>
    public bool Gesperrt(string? konto, string schluessel)
    {
        var stand = Geladen();
        return (konto is not null && stand.Gesperrt.Contains(konto))
            || (stand.Schluessel.TryGetValue(schluessel, out var konten) && konten.Overlaps(stand.Gesperrt));
    }

    private Stand Geladen()
    {
        if (_stand is not null) return _stand;
        Stand? gelesen = null;
        try
        {
            if (File.Exists(_pfad)) gelesen = JsonSerializer.Deserialize<Stand>(File.ReadAllText(_pfad));
        }
        catch (JsonException ex) { throw new IOException("Kontosperren nicht lesbar", ex); }
        // Kontonamen (E-Mail) ohne Rücksicht auf Groß- und Kleinschreibung, wie bei der Kontozuordnung.
        return _stand = new(new(gelesen?.Gesperrt ?? [], StringComparer.OrdinalIgnoreCase),
            (gelesen?.Schluessel ?? []).ToDictionary(p => p.Key, p => new HashSet<string>(p.Value, StringComparer.OrdinalIgnoreCase)));
    }

    private void Speichere()
    {
        var zwischen = _pfad + ".neu";
        using (var strom = new FileStream(zwischen, new FileStreamOptions
               { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            JsonSerializer.Serialize(strom, _stand);
        File.Move(zwischen, _pfad, overwrite: true);
    }
}
