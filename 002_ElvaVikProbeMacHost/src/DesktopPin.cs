/*
 * Keeps pending first-connection requests, each with a four-digit PIN, and per-key failure
 * counters under one lock; every lookup prunes expired entries first. DesktopMenueclient talks to
 * the local host over loopback on a fixed port, adding a 64-character hex secret read from a file
 * when one is present. It uses a 3-second client for ordinary calls and a 25-second client for the
 * guardian calls. It also throttles how often the background picture is read and handed over.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElvaVik.Shell.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Offene Annahmefragen samt PIN-Sperre. Für jede Erstverbindung wird
/// eine zufällige vierstellige PIN erzeugt, die zwei Minuten gilt.
/// Je Gerät gibt es höchstens fünf Fehlversuche in fünf Minuten.
/// </summary>
internal sealed class DesktopPin
{
    /// <summary>
    /// An injected clock replaces DateTime.UtcNow for every expiry check; without one, UTC time is
    /// used.
    /// </summary>
    public DesktopPin(Func<DateTime>? uhr = null) => _uhr = uhr;

    private Func<DateTime>? _uhr;
    private DateTime Jetzt => _uhr?.Invoke() ?? DateTime.UtcNow;
    private readonly object _schloss = new();
    private readonly Dictionary<string, Anfrage> _offen = new(StringComparer.Ordinal);
    /// <summary>
    /// Failure counts are keyed by Schluessel, not by request, and each failure pushes the expiry
    /// to five minutes after that failure, so the window slides.
    /// </summary>
    private readonly Dictionary<string, (int Fehler, DateTime Bis)> _versuche = new(StringComparer.Ordinal);

    internal sealed record Anfrage(string Id, string Pin, string Betrachter, string Schluessel,
        string Name, string Rueckruf, string Konto, DateTime Bis, bool ZwoelfStunden = false,
        DesktopRechte Rechte = null!);

    /// <summary>Erzeugt oder liefert die vorhandene Anfrage; null bei Sperre.</summary>
    internal Anfrage? Erzeuge(string betrachter, string schluessel, string name, string rueckruf, string konto)
    {
        lock (_schloss)
        {
            Bereinige();
            // A key with five unexpired failures is refused, even for a brand-new request.
            if (_versuche.TryGetValue(schluessel, out var v) && v.Fehler >= 5) return null;
            // The same viewer and key get their existing request back with its PIN and expiry
            // unchanged, so repeated calls neither issue a new PIN nor extend the two minutes.
            var vorhanden = _offen.Values.FirstOrDefault(x =>
                x.Betrachter == betrachter && x.Schluessel == schluessel);
            if (vorhanden is not null) return vorhanden;
            // Eight pending requests or 512 tracked keys also yield null, indistinguishable from a
            // block.
            if (_offen.Count >= 8 || _versuche.Count >= 512) return null;
            // GetInt32(10000) yields 0 to 9999 and D4 pads it, so 42 becomes "0042"; the name and
            // callback are passed through Saeubere with limits of 120 and 64.
            var a = new Anfrage(Guid.NewGuid().ToString("N"),
                RandomNumberGenerator.GetInt32(10000).ToString("D4"),
                betrachter, schluessel, DesktopSitzungen.Saeubere(name, 120),
                DesktopSitzungen.Saeubere(rueckruf, 64), konto, Jetzt.AddMinutes(2), Rechte: new DesktopRechte());
            _offen[a.Id] = a;
            return a;
        }
    }

    internal Anfrage[] Offen()
    {
        lock (_schloss) { Bereinige(); return _offen.Values.ToArray(); }
    }
    /// <summary>
    /// Returns false for an unknown or expired id; otherwise it either removes the request or
    /// replaces it with a copy whose PIN and expiry stay the same.
    /// </summary>
    internal bool Aendere(string id, bool zwoelf, DesktopRechte rechte, bool abbrechen)
    {
        lock (_schloss)
        {
            Bereinige();
            if (!_offen.TryGetValue(id, out var a)) return false;
            if (abbrechen) _offen.Remove(id);
            else _offen[id] = a with { ZwoelfStunden = zwoelf, Rechte = rechte };
            return true;
        }
    }

    /// <summary>Prüft eine PIN. Bei Irrtum zählt der Versuch.</summary>
    internal Anfrage? Einloesen(string betrachter, string id, string pin)
    {
        lock (_schloss)
        {
            Bereinige();
            // A wrong or expired id, or one belonging to another viewer, returns null without
            // counting a failure.
            if (!_offen.TryGetValue(id, out var a) || a.Betrachter != betrachter) return null;
            var (fehler, _) = _versuche.GetValueOrDefault(a.Schluessel);
            if (fehler >= 5) return null;
            // The length check runs first; FixedTimeEquals then compares the bytes in time
            // independent of where they differ.
            if (pin.Length != 4 ||
                !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(pin), Encoding.UTF8.GetBytes(a.Pin)))
            {
                // Example: with two earlier failures the count becomes 3 and expires five minutes
                // from now; at the fifth failure the request is dropped and Erzeuge refuses that
                // key until the record expires.
                var zaehler = fehler + 1;
                _versuche[a.Schluessel] = (zaehler, Jetzt.AddMinutes(5));
                if (zaehler >= 5) _offen.Remove(id);
                return null;
            }
            // A correct PIN consumes the request, so it can be redeemed only once; earlier
            // failures for the key stay counted.
            _offen.Remove(id);
            return a;
        }
    }

    /// <summary>
    /// Clears only pending requests; failure counters keep running until they expire.
    /// </summary>
    internal void Verwerfe()
    {
        lock (_schloss) _offen.Clear();
    }

    private void Bereinige()
    {
        // Keys are copied with ToArray first because removing from a Dictionary while enumerating
        // it throws; an entry expires once Bis is at or before the current time.
        foreach (var schluessel in _offen.Where(p => p.Value.Bis <= Jetzt).Select(p => p.Key).ToArray())
            _offen.Remove(schluessel);
        foreach (var schluessel in _versuche.Where(p => p.Value.Bis <= Jetzt).Select(p => p.Key).ToArray())
            _versuche.Remove(schluessel);
    }
}

/// <summary>
/// Die örtliche Leitung zum Host: holt Stand und Protokoll,
/// zeigt offene Fragen und meldet die Wahl zurück.
/// </summary>
internal static class DesktopMenueclient
{
    // Getrennte Leitungen: die Schutzengel-Abfragen dürfen länger
    // dauern als die normalen Abfragen.
    private static readonly HttpClient Leitung = new(new HttpClientHandler { UseProxy = false })
    {
        BaseAddress = new Uri("http://127.0.0.1:5111"), Timeout = TimeSpan.FromSeconds(3)
    };
    private static readonly HttpClient Fernleitung = new(new HttpClientHandler { UseProxy = false })
    {
        BaseAddress = new Uri("http://127.0.0.1:5111"), Timeout = TimeSpan.FromSeconds(25)
    };

    private static async Task<HttpResponseMessage> SendeAsync(
        HttpMethod methode, string pfad, HttpContent? inhalt = null, HttpClient? leitung = null)
    {
        using var anfrage = new HttpRequestMessage(methode, pfad) { Content = inhalt };
        try
        {
            var datei = HostmenueSicherheit.Clientpfad;
            // The header is added only when the file is exactly 64 bytes of hex digits; missing or
            // unreadable files send the request without it.
            if (File.Exists(datei) && new FileInfo(datei).Length == 64)
            {
                var secret = File.ReadAllText(datei);
                if (secret.Length == 64 && secret.All(Uri.IsHexDigit))
                    anfrage.Headers.Add("X-Elvavik-Local", secret);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        // Calls without an explicit client use the 3-second one.
        return await (leitung ?? Leitung).SendAsync(anfrage);
    }

    private static async Task<T?> HoleAsync<T>(string pfad)
    {
        using var antwort = await SendeAsync(HttpMethod.Get, pfad);
        // A non-success status throws rather than returning null.
        antwort.EnsureSuccessStatusCode();
        return await antwort.Content.ReadFromJsonAsync<T>(Menuevertrag.Format);
    }

    internal static Task<DesktopUiStand?> HoleAsync() => HoleAsync<DesktopUiStand>("/host-ui");
    internal static Task<string?> ProtokollAsync() => HoleAsync<string>("/host-protokoll");

    internal static async Task<DesktopSchutzengelstand?> SchutzengelAsync()
    {
        using var antwort = await SendeAsync(HttpMethod.Get, "/host-schutzengel", leitung: Fernleitung);
        antwort.EnsureSuccessStatusCode();
        return await antwort.Content.ReadFromJsonAsync<DesktopSchutzengelstand>(Menuevertrag.Format);
    }

    internal static async Task<DesktopSchutzengelergebnis?> SchutzengelAsync(
        DesktopSchutzengelwunsch wunsch, bool entfernen)
    {
        var pfad = entfernen ? "/host-schutzengel/entfernen" : "/host-schutzengel";
        var inhalt = new StringContent(
            JsonSerializer.Serialize(wunsch, Menuevertrag.Format), Encoding.UTF8, "application/json");
        using var antwort = await SendeAsync(HttpMethod.Post, pfad, inhalt, Fernleitung);
        antwort.EnsureSuccessStatusCode();
        return await antwort.Content.ReadFromJsonAsync<DesktopSchutzengelergebnis>(Menuevertrag.Format);
    }

    internal static async Task<bool> KlickeAsync(string id)
    {
        // The id is escaped so characters such as slashes stay inside one path segment; timeouts
        // still propagate as exceptions.
        using var a = await SendeAsync(HttpMethod.Post, "/menue/" + Uri.EscapeDataString(id));
        return a.IsSuccessStatusCode;
    }

    internal static async Task<bool> SpeichereAsync(DesktopEinstellungsstand stand)
    {
        var d = JsonSerializer.Serialize(stand, Menuevertrag.Format);
        using var a = await SendeAsync(HttpMethod.Post, "/host-einstellungen",
            new StringContent(d, Encoding.UTF8, "application/json"));
        return a.IsSuccessStatusCode;
    }

    internal static async Task<bool> PinAsync(DesktopPinWahl wahl)
    {
        var d = JsonSerializer.Serialize(wahl, Menuevertrag.Format);
        using var a = await SendeAsync(HttpMethod.Post, "/host-pin",
            new StringContent(d, Encoding.UTF8, "application/json"));
        return a.IsSuccessStatusCode;
    }

    // Das Hintergrundbild wird höchstens alle zehn Sekunden gelesen,
    // nach erfolgreicher Übergabe nur noch jede Minute.
    private static DateTime _bildGelesen = DateTime.MinValue;
    private static TimeSpan _bildAbstand = TimeSpan.FromSeconds(10);

    internal static async Task TeileHintergrundAsync(bool erlaubt)
    {
        if (!erlaubt)
        {
            // Resetting the timestamp makes the next permitted call read immediately.
            _bildGelesen = DateTime.MinValue;
            return;
        }
        // Example: after a successful non-empty upload the gap is one minute; each read then
        // resets it to ten seconds, so the one-minute gap persists only while uploads keep
        // succeeding.
        if (DateTime.UtcNow - _bildGelesen < _bildAbstand) return;
        _bildGelesen = DateTime.UtcNow;
        _bildAbstand = TimeSpan.FromSeconds(10);
        byte[]? bytes;
        // A read exceeding eight seconds posts nothing, and because the timestamp is already set,
        // the next attempt waits ten seconds.
        try { bytes = await Hosthintergrund.LiesAsync().WaitAsync(TimeSpan.FromSeconds(8)); }
        catch (TimeoutException) { return; }
        // A null picture is sent as an empty body, which never stretches the interval.
        using var inhalt = new ByteArrayContent(bytes ?? Array.Empty<byte>());
        using var antwort = await SendeAsync(HttpMethod.Post, "/host-bild", inhalt);
        if (antwort.IsSuccessStatusCode && bytes is { Length: > 0 })
            _bildAbstand = TimeSpan.FromMinutes(1);
    }

}
