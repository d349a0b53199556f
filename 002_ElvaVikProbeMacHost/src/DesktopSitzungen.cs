/*
 * Issues short-lived desktop access tokens per viewer, validates them, lets an accepted session
 * resume after a dropped connection, and keeps ended tokens as SHA-256 hashes in a JSON file so
 * they stay refused after a restart. Every method that touches the state takes one lock. Erteile
 * checks account locks and the revocation list, then creates a token valid for 12 hours. NimmAn
 * moves a validated token into the resumable map. Unterbrochen shortens that to 30 seconds,
 * KannWiederaufnehmen checks it, and Trenne ends grants and persists their hashes.
 */
namespace ElvaVik.Probe.MacHost;

using System.Collections.Concurrent;
using System.Security.Cryptography;

/// <summary>
/// Die Desktop-Freigaben des Hosts als Zustand im Prozess.
///
/// Beendete Freigaben stehen neben der Widerrufsliste in einer eigenen
/// Datei. Dort steht nicht das Token selbst, sondern sein Hash.
/// </summary>
internal sealed class DesktopSitzungen
{
    /// <summary>
    /// Wie viele Freigaben höchstens gehalten werden, beendete
    /// eingeschlossen. Ohne Grenze wüchse die Speicherung mit jedem
    /// Anlauf unbegrenzt.
    /// </summary>
    internal const int HoechstensZeichen = 512;

    /// <summary>
    /// Active grants keyed by the token itself, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, Zugang> _zeichen =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Accepted sessions keyed by token. The deadline stays DateTime.MaxValue while the connection
    /// is up and becomes 30 seconds out after a disconnect.
    /// </summary>
    private readonly Dictionary<string, (Zugang Zugang, DateTime Bis)> _fortsetzbar =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Hex SHA-256 of each ended token mapped to that token's expiry, so an entry can be dropped
    /// once the token would have expired anyway.
    /// </summary>
    private readonly Dictionary<string, DateTime> _beendet = new(StringComparer.Ordinal);
    private readonly string _beendetPfad;
    private readonly Action<string>? _melde;
    private readonly ElvaVik.Host.Windows.Access.Widerrufsliste _widerrufe;
    private readonly Func<DateTime> _uhr;
    private readonly ElvaVik.DeviceDirectory.Client.Kontosperren _kontosperren;
    /// <summary>
    /// Guards all three dictionaries. Monitor locks are reentrant, so NimmAn can call Pruefe while
    /// already holding it.
    /// </summary>
    private readonly object _schloss = new();

    internal DesktopSitzungen(string pfad, Func<DateTime>? uhr = null,
        Action<string>? melde = null)
    {
        _uhr = uhr ?? (() => DateTime.UtcNow);
        _kontosperren = new ElvaVik.DeviceDirectory.Client.Kontosperren(
            Path.GetDirectoryName(pfad)!);
        _widerrufe = new ElvaVik.Host.Windows.Access.Widerrufsliste(pfad, _uhr);
        _beendetPfad = pfad + ".beendet";
        _melde = melde;
        // A file larger than 131072 bytes (128 KiB) is skipped entirely, and startup proceeds with
        // no ended tokens.
        try
        {
            // Die beendeten Freigaben halten den Widerruf über einen
            // Neustart hinaus.
            if (File.Exists(_beendetPfad) && new FileInfo(_beendetPfad).Length
                    <= 131_072)
            {
                // Only entries whose expiry is still in the future are loaded, and at most 512 of
                // them.
                foreach (var (token, bis) in (System.Text.Json.JsonSerializer
                        .Deserialize<Dictionary<string, DateTime>>(
                            File.ReadAllText(_beendetPfad)) ?? [])
                    .Where(p => p.Value > _uhr())
                    .Take(HoechstensZeichen))
                    _beendet[token] = bis;
            }
        }
        catch (Exception ausnahme) when (ausnahme is IOException
            or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // On a read or parse failure the set stays empty and only the exception type name is
            // reported.
            _melde?.Invoke("Sitzungswiderrufe nicht lesbar: " + ausnahme.GetType().Name);
        }
    }

    internal sealed record Zugang(string Token, string Betrachter, string Schluessel,
        Schildkontakt Kontakt, DateTime Ablauf, string? Konto = null,
        bool Einmalig = false, bool EigenesKonto = false);
    /// <summary>
    /// Either Zugang or Grund is set. Bis is filled only for the "Gesperrt" reason.
    /// </summary>
    internal sealed record Antwort(Zugang? Zugang, string? Grund, DateTime? Bis = null);

    internal void SperreKonto(string konto)
    {
        lock (_schloss)
        {
            _kontosperren.Sperre(konto);
        }
    }

    internal Zugang[] Freigaben()
    {
        lock (_schloss)
        {
            // One grant per viewer: DistinctBy keeps whichever unexpired entry the dictionary
            // enumerates first.
            return _zeichen.Values
                .Where(z => z.Ablauf > _uhr())
                .DistinctBy(z => z.Betrachter)
                .ToArray();
        }
    }

    internal string[] Getrennte()
    {
        lock (_schloss)
        {
            return _widerrufe.Alle().Select(e => e.Name ?? e.ViewerId).ToArray();
        }
    }

    internal void WiederZulassen()
    {
        lock (_schloss)
        {
            _widerrufe.HebeAuf(null);
        }
    }

    internal string? KontoVon(string betrachter)
    {
        lock (_schloss)
        {
            // Expiry is not checked here, so an expired but not yet pruned grant still yields its
            // account.
            return _zeichen.Values
                .FirstOrDefault(z => string.Equals(z.Betrachter, betrachter, StringComparison.Ordinal))
                ?.Konto;
        }
    }

    internal void VerwerfeFreigaben()
    {
        lock (_schloss)
        {
            // The ended-token hashes are kept, so tokens issued before this call stay refused for
            // resumption.
            _zeichen.Clear();
            _fortsetzbar.Clear();
        }
    }

    internal void VergissBetrachter(string betrachter)
    {
        lock (_schloss)
        {
            // Keys are copied with ToArray first, because a Dictionary cannot be modified while it
            // is being enumerated.
            foreach (var token in _zeichen.Where(p => p.Value.Betrachter == betrachter).Select(p => p.Key).ToArray())
                _zeichen.Remove(token);
            foreach (var token in _fortsetzbar.Where(p => p.Value.Zugang.Betrachter == betrachter).Select(p => p.Key).ToArray())
                _fortsetzbar.Remove(token);
        }
    }

    internal Antwort Erteile(string betrachter, string schluessel, string? name,
        string? rueckruf, string? wiederaufnahme, string? konto = null,
        bool einmalig = false, bool eigenesKonto = false)
    {
        lock (_schloss)
        {
            try
            {
                // The account check comes first. An I/O or access failure is treated as revoked,
                // so a broken lock store refuses new grants.
                if (!_kontosperren.PruefeUndMerke(konto, schluessel))
                    return new Antwort(null, "Widerrufen");
            }
            catch (Exception ausnahme) when (ausnahme is IOException
                or UnauthorizedAccessException)
            {
                return new Antwort(null, "Widerrufen");
            }
            // Expired grants and ended hashes are pruned before the cap check, so only live
            // entries count against it.
            foreach (var abgelaufen in _zeichen.Where(p => p.Value.Ablauf <= _uhr()).Select(p => p.Key).ToArray())
                _zeichen.Remove(abgelaufen);
            foreach (var abgelaufen in _beendet.Where(p => p.Value <= _uhr()).Select(p => p.Key).ToArray())
                _beendet.Remove(abgelaufen);
            var urteil = _widerrufe.Pruefe(betrachter, schluessel);
            // Die Sperre gibt die Uhrzeit ihres Endes mit.
            if (urteil.Gesperrt)
                return new Antwort(null, "Gesperrt", urteil.GesperrtBisUtc);
            // Ein einmal beendetes Token öffnet nicht wieder.
            if (wiederaufnahme is not null &&
                _beendet.ContainsKey(TokenHash(wiederaufnahme)))
                return new Antwort(null, "Widerrufen");
            // The cap counts active and ended entries together. With 400 active and 112 ended the
            // sum reaches 512, and the request is refused.
            if (_zeichen.Count + _beendet.Count >= HoechstensZeichen)
                return new Antwort(null, "Abgelehnt");
            // The name is cut to 120 characters and falls back to a localized text when empty. The
            // callback is cut to 64.
            var kontakt = new Schildkontakt(
                Saeubere(name, 120) ?? ElvaVik.Host.Windows.Hostsprache.Text("H.Sperre.OhneAngaben"),
                Saeubere(rueckruf, 64));
            // 32 random bytes give a 44-character Base64 token.
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var zugang = new Zugang(token, betrachter, schluessel, kontakt,
                _uhr().AddHours(12),
                konto, einmalig, eigenesKonto);
            _zeichen.Add(token, zugang);
            return new Antwort(zugang, null);
        }
    }

    internal Zugang? Pruefe(string betrachter, string? token)
    {
        lock (_schloss)
        {
            // Returns the grant only if the token exists, is unexpired and belongs to this same
            // viewer, and neither the account lock nor the revocation list blocks its key. A valid
            // token presented by another viewer yields null.
            if (token is not null && _zeichen.TryGetValue(token, out var zugang) &&
                zugang.Ablauf > _uhr() && zugang.Betrachter == betrachter &&
                !_kontosperren.Gesperrt(zugang.Konto, zugang.Schluessel) &&
                !_widerrufe.Pruefe(betrachter, zugang.Schluessel).Gesperrt)
                return zugang;
            return null;
        }
    }

    /// <summary>
    /// Die Sitzung als angenommen merken, damit sie nach einem
    /// Verbindungsabbruch fortgesetzt werden kann. Eine einmalige
    /// Freigabe verfällt dabei.
    /// </summary>
    internal bool NimmAn(string betrachter, string? token)
    {
        lock (_schloss)
        {
            var zugang = Pruefe(betrachter, token);
            if (zugang is null) return false;
            // Abgelaufene Annahmen und frühere Annahmen dieses Betrachters ausräumen.
            foreach (var alt in _fortsetzbar
                .Where(p => p.Value.Bis <= _uhr() || p.Value.Zugang.Ablauf <= _uhr() ||
                            p.Value.Zugang.Betrachter == betrachter).Select(p => p.Key).ToArray())
                _fortsetzbar.Remove(alt);
            // Eine Obergrenze, wie bei den beendeten Freigaben.
            if (_fortsetzbar.Count >= HoechstensZeichen) return false;
            // MaxValue keeps the session resumable for as long as the connection lasts, until
            // Unterbrochen sets a real deadline.
            _fortsetzbar[zugang.Token] = (zugang, DateTime.MaxValue);
            // A single-use token leaves the active map, so presenting it again fails Pruefe.
            // Resumption through the resumable map still works.
            if (zugang.Einmalig) _zeichen.Remove(zugang.Token);
            return true;
        }
    }

    /// <summary>
    /// Nach einem Verbindungsabbruch bleiben die Annahmen dieses
    /// Betrachters nur noch kurz fortsetzbar.
    /// </summary>
    internal void Unterbrochen(string betrachter)
    {
        lock (_schloss)
        {
            // Every accepted session of this viewer gets the deadline now plus 30 seconds. A drop
            // at time t allows resumption until t + 30 s.
            foreach (var (token, (zugang, _)) in _fortsetzbar
                .Where(p => p.Value.Zugang.Betrachter == betrachter)
                .ToArray())
                _fortsetzbar[token] =
                    (zugang, _uhr().AddSeconds(30));
        }
    }

    internal bool KannWiederaufnehmen(string? token, string schluessel, string? konto)
    {
        lock (_schloss)
        {
            // No viewer is compared here. Instead the key and the account must equal the grant's,
            // and a null account matches only a grant with a null account.
            if (token is null || !_fortsetzbar.TryGetValue(token, out var eintrag) ||
                eintrag.Bis <= _uhr())
                return false;
            var zugang = eintrag.Zugang;
            return zugang.Ablauf > _uhr() && zugang.Schluessel == schluessel &&
                zugang.Konto == konto && !_beendet.ContainsKey(TokenHash(token)) &&
                !_kontosperren.Gesperrt(konto, schluessel) &&
                !_widerrufe.Pruefe(zugang.Betrachter, schluessel).Gesperrt;
        }
    }

    /// <summary>
    /// Beendet die Freigaben, alle oder die eines Betrachters, und merkt
    /// ihre Tokens als widerrufen. Gibt für jeden Schlüssel der
    /// getrennten Sitzungen zurück, was die Widerrufsliste dazu gemerkt hat.
    /// </summary>
    internal Dictionary<string, DateTime?> Trenne(
        IReadOnlyCollection<Zugang> sitzungen, string? nurBetrachter = null)
    {
        lock (_schloss)
        {
            // Resumable entries are removed first, so a pending reconnect cannot revive an ended
            // session.
            foreach (var token in _fortsetzbar
                .Where(p => nurBetrachter == null || p.Value.Zugang.Betrachter == nurBetrachter)
                .Select(p => p.Key).ToArray())
                _fortsetzbar.Remove(token);
            // Sessions passed in are marked ended even if they no longer appear in the active map,
            // each until its own expiry.
            foreach (var sitzung in sitzungen)
                _beendet[TokenHash(sitzung.Token)] = sitzung.Ablauf;
            foreach (var token in _zeichen
                .Where(p => nurBetrachter == null || p.Value.Betrachter == nurBetrachter)
                .Select(p => p.Key).ToArray())
            {
                // The hash is stored before the token is removed, because the expiry is read from
                // the active entry.
                _beendet[TokenHash(token)] = _zeichen[token].Ablauf;
                _zeichen.Remove(token);
            }
            try
            {
                // The content is written to a ".neu" file and then moved over the target, so the
                // existing file is replaced only after the full write. On non-Windows systems it
                // is restricted to owner read and write.
                Directory.CreateDirectory(Path.GetDirectoryName(_beendetPfad)!);
                var neu = _beendetPfad + ".neu";
                File.WriteAllText(neu, System.Text.Json.JsonSerializer.Serialize(_beendet));
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(neu, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                File.Move(neu, _beendetPfad, overwrite: true);
            }
            catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
            {
                // Schlägt das Speichern fehl, gilt der Widerruf im Speicher bis zum Neustart.
                _melde?.Invoke("Sitzungswiderrufe gelten im Speicher, Speichern fehlgeschlagen: " + ausnahme.GetType().Name);
            }
            var ergebnis = new Dictionary<string, DateTime?>(StringComparer.Ordinal);
            // Merke runs once per distinct key. The first session with that key supplies the name
            // and callback.
            foreach (var sitzung in sitzungen.DistinctBy(z => z.Schluessel))
                ergebnis[sitzung.Schluessel] =
                    _widerrufe.Merke(sitzung.Betrachter, sitzung.Schluessel,
                        sitzung.Kontakt.Name, sitzung.Kontakt.Rueckruf);
            return ergebnis;
        }
    }

    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes, always 64 characters, so raw tokens are never
    /// written to disk.
    /// </summary>
    private static string TokenHash(string token) =>
        Convert.ToHexString(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// Die von mehreren Gegenstellen mitgesendeten Namen und
    /// Rückrufpfade. Ungesäubert liefen Zeilenumbrüche, Steuerzeichen
    /// und unbegrenzte Längen in den Hinweis und in die Nachweisdatei.
    /// </summary>
    internal static string? Saeubere(string? wert, int laenge)
    {
        // Null, empty or whitespace-only input yields null.
        if (string.IsNullOrWhiteSpace(wert)) return null;
        // Control and format characters are dropped before the length cut, and Trim comes after
        // it, so the result can be shorter than laenge. For example, "  Büro\nPC " becomes
        // "BüroPC".
        var nur = new string(wert.Where(c => !char.IsControl(c) &&
            char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format)
            .Take(laenge).ToArray()).Trim();
        return nur.Length == 0 ? null : nur;
    }
}
