using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO;
using ElvaVik.Host.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Dateiaufnahme am kontrollierten Zielrechner. Der Betrachter sendet Anmeldung, Datenstücke
/// (Base64) und Abschluss als Nachrichten auf dem Datenkanal; die Datei entsteht zunächst als
/// Bruchstück <c>.teil</c> im Ordner <c>Austauschordner</c> auf dem Desktop und wird erst bei
/// vollständigem Empfang unter einem freien Namen abgelegt. Eine unterbrochene Übertragung kann
/// innerhalb einer Frist fortgesetzt werden.
/// </summary>
public sealed class DateiEmpfang
{
    /// <summary>Oberste Schranke für eine einzelne Datei.</summary>
    public const long MaxDateigroesse = 256L * 1024 * 1024;

    /// <summary>Gehaltenes Bruchstück; fortgesetzt wird nur bei gleichem Namen, gleicher Größe und innerhalb der Frist.</summary>
    private sealed record Fortsetzung(string Name, long Groesse, string ZielPfad, DateTime BisUtc);
    private const int BestaetigungsFenster = 16;

    public const string OrdnerName = "Austauschordner";

    private readonly Action<string> _melde;
    private readonly Action<object> _antworte;
    private FileStream? _ziel;
    private string? _zielPfad; // endgültiger Pfad der angekündigten Datei
    private long _erwartet, _empfangen;
    private int _seitBestaetigung;

    // Ein unvollständiger Artikel bleibt höchstens dreißig Minuten als Bruchstück neben seinem
    // freigehaltenen Platz und darf nur unter demselben Namen und derselben Größe weiter anwachsen.
    private static readonly TimeSpan Fortsetzungsfrist = TimeSpan.FromMinutes(30);
    /// <summary>
    /// This is static, so all instances share one held fragment guarded by FortsetzungSperre. A new
    /// interruption replaces, and deletes, the previous one.
    /// </summary>
    private static Fortsetzung? _fortsetzung;
    private static readonly object FortsetzungSperre = new();
    private string? _angemeldet; // angemeldeter Dateiname

    public DateiEmpfang(Action<object> antworte, Action<string> melde)
    { _antworte = antworte; _melde = melde; }

    public static string Ordner => OrdnerQuelle?.Invoke()
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop", OrdnerName);

    /// <summary>
    /// Optionale Quelle für den Ablageordner; liefert sie nichts, gilt der Ordner auf dem Desktop.
    /// </summary>
    public static Func<string>? OrdnerQuelle { get; set; }

    /// <summary>
    /// Meldet dem Host die fertig übernommene Datei <b>außerhalb</b> der Datenkanal-Schleife.
    /// </summary>
    public static Action<string>? NachAblage { get; set; }

    public bool Bearbeite(string art, JsonElement w)
    {
        // Messages, Unterbrechen and Abbrechen serialize on this instance. Beginne calls
        // Abbrechen, which re-enters the same monitor; Monitor allows this.
        lock (this)
        {
            switch (art)
            {
                case "file-begin": Beginne(w); return true;
                case "file-chunk": Stueck(w); return true;
                case "file-end": Schliesse(); return true;
                case "file-abort": Abbrechen("Vom Betrachter abgebrochen."); return true;
                default: return false;
            }
        }
    }

    /// <summary>
    /// Freier Zielpfad im Ordner für den gewünschten Namen; Pfadanteile und unsichere Zeichen
    /// werden entfernt, belegte Namen bekommen eine laufende Nummer.
    /// </summary>
    public static string ZielFuer(string gewuenscht, string ordner)
    {
        var name = gewuenscht.Replace('\\', '/');      // Windows-Pfade auch auf macOS wörtlich prüfen
        // GetFileName drops directory parts, then control characters, slashes and colons become
        // underscores. For example, '../a:b.txt' becomes 'a_b.txt'.
        name = Unsicher.Replace(Path.GetFileName(name), "_").Trim();
        // Empty names and names of only dots, such as '..', fall back to 'unbenannt'.
        if (name.Length == 0 || name.Trim('.').Length == 0) name = "unbenannt";
        var kandidat = Path.Combine(ordner, name);
        // vorhandene ebenso wie laufende Empfänge bekommen einen freien Namen
        var basis = Path.GetFileNameWithoutExtension(name);
        var endung = Path.GetExtension(name);
        var n = 2;
        // If 'x.txt' is taken, it becomes 'x (2).txt', then 'x (3).txt'.
        while (File.Exists(kandidat) || Directory.Exists(kandidat) || File.Exists(kandidat + ".teil"))
            kandidat = Path.Combine(ordner, $"{basis} ({n++}){endung}");
        return kandidat;
    }

    /// <summary>
    /// Verbindung weg: Das angemeldete Bruchstück bleibt für eine Fortsetzung innerhalb der Frist
    /// erhalten und wird nicht als fertige Datei gemeldet.
    /// </summary>
    public void Unterbrechen()
    {
        lock (this)
        {
            // Only an announced, open receive is held; otherwise nothing happens.
            if (_ziel is null || _zielPfad is null || _angemeldet is null) return;
            Fortsetzung stand;
            try
            {
                _ziel.Flush();
                _ziel.Dispose();
            }
            catch (Exception doch) { _melde("Bruchstück nicht sauber geschlossen: " + doch.Message); }
            stand = new Fortsetzung(_angemeldet, _erwartet, _zielPfad, DateTime.UtcNow + Fortsetzungsfrist);
            lock (FortsetzungSperre) { Verwirf(); _fortsetzung = stand; }
            _melde($"Datei unterbrochen bei {_empfangen} von {_erwartet} Bytes — Bruchstück bleibt 30 min");
            // This is fire-and-forget. After the period the fragment is deleted only if it is
            // still the held one; a resumed or replaced fragment is left alone.
            _ = RaeumeSpaeterAufAsync(stand);
            Aufraeumen();
        }
    }

    private static async System.Threading.Tasks.Task RaeumeSpaeterAufAsync(Fortsetzung stand)
    {
        await System.Threading.Tasks.Task.Delay(Fortsetzungsfrist);
        lock (FortsetzungSperre)
        {
            if (ReferenceEquals(_fortsetzung, stand)) Verwirf();
        }
    }

    private static void Verwirf()
    {
        var bruchstueck = _fortsetzung;
        if (bruchstueck is not null)
        {
            try { File.Delete(bruchstueck.ZielPfad + ".teil"); } catch { }
        }
        _fortsetzung = null;
    }

    /// <summary>
    /// Setzt ein gehaltenes Bruchstück fort, wenn es gewünscht ist und Name, Größe und Frist
    /// passen, und bestätigt die schon empfangene Länge; sonst wird das Bruchstück verworfen.
    /// </summary>
    private bool SetzeFort(string name, long groesse, bool gewuenscht)
    {
        Fortsetzung bruchstueck; // übernommen nur bei Name, Gesamtgröße und eingehaltener Bearbeitungsfrist
        lock (FortsetzungSperre)
        {
            bruchstueck = _fortsetzung;
            if (bruchstueck is null) return false;
            // A resume needs the viewer's request, the same name and size, an unexpired period,
            // the fragment still on disk and not yet complete, and no finished file at the target.
            // Any mismatch deletes the fragment.
            if (!gewuenscht || bruchstueck.Name != name || bruchstueck.Groesse != groesse
                || bruchstueck.BisUtc <= DateTime.UtcNow
                || !File.Exists(bruchstueck.ZielPfad + ".teil") || File.Exists(bruchstueck.ZielPfad)
                || new FileInfo(bruchstueck.ZielPfad + ".teil").Length >= groesse)
            {
                Verwirf(); return false;
            }
            // The fragment is taken out of the shared slot before opening it, so the delayed
            // cleanup and other receives no longer delete it.
            _fortsetzung = null;
        }
        try
        {
            _ziel = new FileStream(bruchstueck.ZielPfad + ".teil", FileMode.Open,
                FileAccess.Write, FileShare.None);
            _ziel.Seek(0, SeekOrigin.End);
            _angemeldet = bruchstueck.Name;
            _zielPfad = bruchstueck.ZielPfad;
            _erwartet = bruchstueck.Groesse;
            // The resume offset is the fragment's file length. With 5 MB of 20 MB on disk, the
            // viewer continues at 5242880.
            _empfangen = _ziel.Length;
            _seitBestaetigung = 0;
            _melde($"Datei wird fortgesetzt ab {_empfangen} von {_erwartet} Bytes");
            // Only a resumed start reports an offset; a fresh file-ready carries none.
            _antworte(new { kind = "file-ready", offset = _empfangen });
            return true;
        }
        catch (Exception doch)
        {
            _melde("Fortsetzen nicht möglich, beginne neu: " + doch.Message);
            try
            {
                _ziel?.Dispose();
                File.Delete(bruchstueck.ZielPfad + ".teil");
            }
            catch { }
            Aufraeumen();
            return false;
        }
    }

    private void Beginne(JsonElement w)
    {
        // Passing null drops a running receive without sending a result to the viewer.
        Abbrechen(null); // ein noch laufender Empfang wird verworfen
        string name;
        if (!w.TryGetProperty("name", out var ne)) name = "unbenannt";
        else name = ne.GetString() ?? "unbenannt";
        // A missing or non-integer size becomes 0 and is rejected below; up to exactly 256 MiB is
        // accepted.
        long groesse = w.TryGetProperty("size", out var se) && se.TryGetInt64(out var s) ? s : 0;
        bool gewuenscht = w.TryGetProperty("resume", out var re) && re.ValueKind == JsonValueKind.True;
        if (groesse <= 0 || groesse > MaxDateigroesse)
        { Ergebnis(false, $"Datei abgelehnt: {groesse / (1024 * 1024)} MB überschreiten die Grenze von {256L} MB für den vermittelten Weg."); return; }
        // A rejected size returns before this point, so a held fragment survives a bad
        // announcement.
        if (SetzeFort(name, groesse, gewuenscht)) return;
        try
        {
            _angemeldet = name;
            Directory.CreateDirectory(Ordner);
            _zielPfad = ZielFuer(name, Ordner);
            _erwartet = groesse; _empfangen = 0; _seitBestaetigung = 0;
            // CreateNew fails instead of overwriting if a '.teil' with this name appeared after
            // the name check.
            _ziel = new FileStream(_zielPfad + ".teil", FileMode.CreateNew,
                                   FileAccess.Write, FileShare.None);
            _melde($"Datei kommt: {groesse} Bytes");
            _antworte(new { kind = "file-ready" });
        }
        catch (Exception doch) { Ergebnis(false, "Datei konnte am Zielrechner nicht angelegt werden: " + doch.Message); Aufraeumen(); }
    }

    private void Stueck(JsonElement w)
    {
        if (_ziel is null) return;
        try
        {
            var b64 = w.TryGetProperty("data", out var de) ? de.GetString() : null;
            // Missing or empty data is ignored and does not count toward the ack window.
            if (string.IsNullOrEmpty(b64)) return;
            var teil = Convert.FromBase64String(b64);
            // A chunk that would exceed the announced size aborts before writing and deletes the
            // fragment.
            if (_empfangen + teil.Length > _erwartet)
            { Abbrechen("Mehr Daten als angekündigt — Übertragung abgebrochen."); return; }
            _ziel.Write(teil);
            _empfangen += teil.Length;
            // An ack goes out every 16 written chunks with the running total. After 32 chunks of
            // 64 KB, received is 2097152.
            if (++_seitBestaetigung >= BestaetigungsFenster)
            { _seitBestaetigung = 0; _antworte(new { kind = "file-ack", received = _empfangen }); }
        }
        catch (FormatException) { Abbrechen("Unlesbares Datenstück — Übertragung abgebrochen."); }
        catch (Exception doch) { Abbrechen("Schreibfehler am Zielrechner: " + doch.Message); }
    }

    private void Schliesse()
    {
        if (_ziel is null || _zielPfad is null) return;
        var anzeige = Path.GetFileName(_zielPfad);
        try
        {
            _ziel.Flush();
            _ziel.Dispose();
            _ziel = null;
            // A short file at end is deleted, not held for resume.
            if (_empfangen != _erwartet)
            {
                File.Delete(_zielPfad + ".teil");
                Ergebnis(false, $"{anzeige}: unvollständig ({_empfangen} von {_erwartet} Bytes).");
            }
            else
            {
                // A file that appeared at the target in the meantime makes this a failure instead
                // of being replaced.
                File.Move(_zielPfad + ".teil", _zielPfad, overwrite: false);
                NachAblage?.Invoke(_zielPfad);
                _melde($"Datei empfangen ({_empfangen} Bytes)");
                Ergebnis(true, string.Format(Hostsprache.Text("H.Datei.Empfangen"), anzeige));
            }
        }
        catch (Exception doch) { Ergebnis(false, anzeige + " konnte nicht abgeschlossen werden: " + doch.Message); }
        finally { Aufraeumen(); }
    }

    /// <summary>Bricht einen laufenden Empfang ab: Offene Datei samt Bruchstück weg.</summary>
    public void Abbrechen(string? grund)
    {
        lock (this)
        {
            if (_ziel is null) return;
            try
            {
                _ziel.Dispose();
                if (_zielPfad is not null) { var teil = _zielPfad + ".teil"; if (File.Exists(teil)) File.Delete(teil); }
            }
            catch (Exception doch) { _melde("Aufräumen nach Abbruch: " + doch.Message); }
            if (grund is not null) Ergebnis(false, grund);
            Aufraeumen();
        }
    }

    /// <summary>
    /// Only instance state is reset; the shared held fragment is untouched.
    /// </summary>
    private void Aufraeumen()
    { _ziel = null; _zielPfad = null; _angemeldet = null; _erwartet = 0; _empfangen = 0; _seitBestaetigung = 0; }

    private void Ergebnis(bool ok, string text)
    {
        if (!ok) _melde("Datei: " + text);
        _antworte(new { kind = "file-result", dir = "up", ok, text });
    }

    private static readonly Regex Unsicher = new(@"[\x00-\x1F/\\:]", RegexOptions.Compiled);
}
