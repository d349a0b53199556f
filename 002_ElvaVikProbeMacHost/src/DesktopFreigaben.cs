using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Die ablaufenden Freigaben, dateibasiert, damit sie einen Neustart überdauern.
/// Sie gelten nie unbefristet: beim Laden zählen nur Freigaben, die höchstens
/// zwölf Stunden in die Zukunft reichen.
/// </summary>
internal sealed class DesktopFreigaben
{
    private readonly object _schloss = new();
    private Dictionary<string, DesktopFreigabe> _werte = new(StringComparer.Ordinal);
    private string _pfad;
    private readonly Func<DateTime>? _uhr;

    public DesktopFreigaben(string pfad, Func<DateTime>? uhr = null)
    {
        _pfad = pfad; _uhr = uhr;
    }

    private DateTime Jetzt => _uhr?.Invoke() ?? DateTime.UtcNow;

    internal void Lade()
    {
        lock (_schloss)
        {
            try
            {
                if (!File.Exists(_pfad) || new FileInfo(_pfad).Length > 2_000_000)
                    throw new IOException();
                var knoten = JsonNode.Parse(File.ReadAllText(_pfad))?["Freigaben"];
                var liste = knoten is null
                    ? Array.Empty<DesktopFreigabe>()
                    : JsonSerializer.Deserialize<DesktopFreigabe[]>(knoten) ?? Array.Empty<DesktopFreigabe>();
                // Ungültige oder abgelaufene Zeilen fliegen beim Laden heraus — eine kaputte
                // Datei leert nur den Speicher und verhindert nicht, dass neu abgelegt wird.
                _werte = liste
                    .Where(f => f is { Schluessel.Length: > 0 and <= 4096, Betrachter.Length: > 0 and <= 256,
                                       Name: null or { Length: <= 120 }, Rechte: not null } && f.Bis > Jetzt
                                && f.Bis <= Jetzt.AddHours(12))
                    .Take(512).DistinctBy(f => f.Schluessel).ToDictionary(f => f.Schluessel, StringComparer.Ordinal);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                _werte.Clear();
            }
        }
    }

    /// <summary>Gelten­de Freigaben — ablaufende fallen hier heraus.</summary>
    internal DesktopFreigabe[] Liste()
    {
        lock (_schloss) return _werte.Values.Where(f => f.Bis > Jetzt).ToArray();
    }

    internal DesktopFreigabe? Fuer(string schluessel)
    {
        lock (_schloss) return _werte.TryGetValue(schluessel, out var f) && f.Bis > Jetzt ? f : null;
    }

    internal bool Setze(DesktopFreigabe freigabe)
    {
        lock (_schloss)
        {
            var kandidat = Liste().ToDictionary(f => f.Schluessel, StringComparer.Ordinal);
            if (kandidat.Count >= 512 && !kandidat.ContainsKey(freigabe.Schluessel))
                return false;
            kandidat[freigabe.Schluessel] = freigabe;
            if (!Schreibe(kandidat)) return false;
            _werte = kandidat;
            return true;
        }
    }

    internal bool Entferne(string? schluessel = null)
    {
        lock (_schloss)
        {
            if (schluessel is null) _werte.Clear(); else _werte.Remove(schluessel);
            return Schreibe(_werte);
        }
    }

    private bool Schreibe(Dictionary<string, DesktopFreigabe> werte)
    {
        try
        {
            // Atomar, dauerhaft und nur für den Eigentümer lesbar: Freigaben kennen
            // die Sitzungsschlüssel laufender Zugriffe.
            DesktopEinstellungen.Schreibe(_pfad, new JsonObject { ["Freigaben"] = JsonSerializer.SerializeToNode(werte.Values) });
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
