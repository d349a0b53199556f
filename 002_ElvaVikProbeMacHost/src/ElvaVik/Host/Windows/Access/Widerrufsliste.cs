using System.Text.Json;

namespace ElvaVik.Host.Windows.Access;

/// <summary>
/// Die vom Besitzer getrennten Betrachter: Kennung und Schlüssel bleiben zwölf Stunden gesperrt,
/// so lange wie eine Freigabe gilt. Die Liste steht als JSON in einer Datei nur für den Besitzer.
/// Der Aufrufer (<c>DesktopSitzungen</c>) hält dabei seine eigene Sperre.
/// </summary>
internal sealed class Widerrufsliste
{
    /// <summary>So lange bleibt ein getrennter Betrachter draußen.</summary>
    internal static readonly TimeSpan Sperrdauer = TimeSpan.FromHours(12);

    internal sealed record Eintrag(string ViewerId, string Schluessel, string? Name, string? Rueckruf, DateTime BisUtc);
    internal sealed record Urteil(bool Gesperrt, DateTime? GesperrtBisUtc);

    private readonly string _pfad;
    private readonly Func<DateTime> _uhr;
    private readonly List<Eintrag> _eintraege = new();

    public Widerrufsliste(string pfad, Func<DateTime> uhr)
    {
        _pfad = pfad;
        _uhr = uhr;
        try
        {
            // Eine unlesbare Liste zählt als leer; die nächste Trennung schreibt sie neu.
            if (File.Exists(pfad) && new FileInfo(pfad).Length <= 1_048_576)
                _eintraege.AddRange(JsonSerializer.Deserialize<Eintrag[]>(File.ReadAllText(pfad)) ?? []);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>Die noch gesperrten Einträge.</summary>
    internal IEnumerable<Eintrag> Alle()
    {
        _eintraege.RemoveAll(e => e.BisUtc <= _uhr());
        return _eintraege.ToArray();
    }

    /// <summary>Hebt die Sperre eines Betrachters auf, mit null die aller.</summary>
    internal void HebeAuf(string? viewerId)
    {
        _eintraege.RemoveAll(e => viewerId is null || e.ViewerId == viewerId);
        Speichere();
    }

    /// <summary>Gesperrt, wenn die Kennung oder der Schlüssel getrennt wurde und die Frist noch läuft.</summary>
    internal Urteil Pruefe(string betrachter, string schluessel)
    {
        var bis = Alle().Where(e => e.ViewerId == betrachter || e.Schluessel == schluessel)
            .Select(e => (DateTime?)e.BisUtc).Max();
        return new Urteil(bis is not null, bis);
    }

    /// <summary>Merkt den Betrachter als getrennt und gibt das Ende der Sperre zurück.</summary>
    internal DateTime? Merke(string betrachter, string schluessel, string name, string? rueckruf)
    {
        var bis = _uhr() + Sperrdauer;
        _eintraege.RemoveAll(e => e.ViewerId == betrachter && e.Schluessel == schluessel);
        _eintraege.Add(new Eintrag(betrachter, schluessel, name, rueckruf, bis));
        Speichere();
        return bis;
    }

    private void Speichere()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_pfad)!);
            var neu = _pfad + ".neu";
            File.WriteAllText(neu, JsonSerializer.Serialize(_eintraege));
            File.SetUnixFileMode(neu, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(neu, _pfad, overwrite: true);
        }
        // Nicht gespeichert gilt die Sperre im Speicher bis zum Neustart.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
