/*
 * Sends encoded frames to live sessions and handles viewer control messages. Each frame passes the
 * image protector once and then goes to every live sender. Sende prefers the WebRTC control
 * channel and falls back to the relay hub. Steuere parses a message, checks the kind against the
 * session rights and dispatches it: input to Eingabe, queries answered through Sende, and file-*
 * kinds to the receive side first, then the send side. Refused kinds that a viewer waits on get an
 * explicit negative answer from Verweigere.
 */
using System.Globalization;
using System.Text.Json;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Host.Sitzung;
using ElvaVik.Host.Windows;
using ElvaVik.Shell.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>Bild und Steuerung der laufenden Sitzungen.</summary>
internal sealed partial class Vermittlungsdienst
{
    /// <summary>
    /// Text of every file refusal in Verweigere.
    /// </summary>
    private const string OhneDateirecht = "Dateien sind für diese Sitzung nicht freigegeben.";

    /// <summary>
    /// Capture selection shared by all sessions; its frames arrive in Bildausgabe.
    /// </summary>
    private readonly DesktopAufnahmewahl _aufnahme;
    private readonly DesktopBildschutz _bildschutz;
    /// <summary>
    /// Created for the first live session and taken away with Interlocked after the last.
    /// </summary>
    private Eingabe? _eingabe;

    /// <summary>Jedes kodierte Bild, geprüft vom Bildschutz, an alle laufenden Sitzungen.</summary>
    private void Bildausgabe(byte[] nutzlast, bool schluesselbild, long generation)
    {
        // If the image protector returns nothing, the frame is dropped for all sessions.
        if (_bildschutz.Markiere(new EncodedFrame(nutzlast, schluesselbild), generation) is not { } bild) return;
        foreach (var s in Live()) s.Sender?.SendFrame(bild);
    }

    /// <summary>Über den Steuerkanal, solange er offen ist, sonst als "steuerung" über die Vermittlung.</summary>
    private bool Sende(Betrachtersitzung s, string json)
    {
        // Ended sessions get nothing.
        if (s.Beendet) return false;
        if (s.Sender?.SendControl(json) == true) return true;
        // The relay fallback is fire-and-forget; the return value reflects only whether the hub is
        // connected, not whether the message was delivered.
        _ = SignalAsync(s.Verbindung, "steuerung", json);
        return _hub?.State == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected;
    }

    private bool Sende(Betrachtersitzung s, object nachricht) => Sende(s, JsonSerializer.Serialize(nachricht));

    private void SendeAllen(string json)
    {
        foreach (var s in Live()) Sende(s, json);
    }

    /// <summary>
    /// Returns null when the field is missing or is not a string.
    /// </summary>
    private static string? Text(JsonElement w, string feld) =>
        w.TryGetProperty(feld, out var wert) && wert.ValueKind == JsonValueKind.String ? wert.GetString() : null;

    /// <summary>Eine Steuernachricht des Betrachters, gleich ob über den Steuerkanal oder die Vermittlung.</summary>
    private void Steuere(Betrachtersitzung s, string json)
    {
        JsonElement w;
        // Malformed JSON is dropped.
        try { w = JsonSerializer.Deserialize<JsonElement>(json); }
        catch (JsonException) { return; }
        // Only a JSON object with a string kind, on a session that has not ended, is handled.
        if (w.ValueKind != JsonValueKind.Object || Text(w, "kind") is not { } art || s.Beendet) return;
        // Rights are read once here and checked before any dispatch.
        var rechte = s.Rechte;
        if (!rechte.Erlaubt(art))
        {
            Verweigere(s, art, w);
            return;
        }
        switch (art)
        {
            // Pointer, keyboard and related input kinds.
            case "move" or "button" or "char" or "key" or "wheel" or "cad":
                // Während der Bildschutz greift, kommt keine Eingabe durch.
                if (!Schutz.Stand.Gesperrt) _eingabe?.Bearbeite(json);
                break;
            case "zeiger-an":
                // Answers only when the capture area and the X display are available.
                if (Zeiger() is { } lage) Sende(s, new { kind = "zeiger", text = lage });
                break;
            case "zeigerform-an":
                Sende(s, new { kind = "zeigerform", text = "default" });
                Sende(s, new { kind = "system", text = Plattform.Systemname });
                break;
            case "disp-list":
                // Runs on the thread pool because the screen list is awaited.
                _ = Task.Run(async () => Sende(s, await BildschirmlisteAsync()));
                break;
            case "disp-set":
                // Switching the screen affects every session, since the capture is shared.
                _ = WechsleBildschirmAsync(w);
                break;
            case "aktion":
                var name = Text(w, "name") ?? "";
                _ = Task.Run(async () => Sende(s, new { kind = "aktion-ergebnis", name, ok = await Plattform.AktionAsync(name) }));
                break;
            case "clip-set":
                // The callback reads the session's current clipboard right when called, not the
                // rights checked above.
                if (Text(w, "text") is { } ablage) _ = Plattform.AblageSetzenAsync(ablage, () => s.Rechte.Zwischenablage);
                break;
            case "clip-get":
                _ = Task.Run(async () => Sende(s, new { kind = "clip", text = await Plattform.AblageLesenAsync() }));
                break;
            case "sa-list":
                // Entries have a fixed shape: id, localized title, and empty or false for the
                // remaining fields.
                Sende(s, new
                {
                    kind = "sa-list",
                    aktionen = Plattform.Aktionen.Select(a => new
                    {
                        id = a.Name, titel = Hostsprache.Text(a.Anzeige), beschreibung = "",
                        bestaetigen = false, trennt = false, kommtZurueck = false, danach = "",
                    }),
                });
                break;
            case "sa-run":
                var tag = Text(w, "tag");
                _ = Task.Run(async () => Sende(s, new
                {
                    kind = "sa-ergebnis", tag, gelungen = await Plattform.AktionAsync(Text(w, "id") ?? ""), meldung = "",
                }));
                break;
            case "qf-list":
                Sende(s, new
                {
                    kind = "qf-list",
                    werkzeuge = Werkzeuge.Liste.Select(x => new Werkzeugangebot(x.Id, Werkzeuge.Sprachtext(x.Text), x.Kategorie,
                        AcceptsPath: x.MitPfad, CapturesOutput: x.MitAusgabe)),
                });
                break;
            case "qf-run":
                _ = Task.Run(() => WerkzeugAsync(s, w));
                break;
            case "chat":
                // Empty text raises no event, but the delivery status is still sent.
                if (Text(w, "text") is { Length: > 0 } zeile) ChatEmpfangen?.Invoke(zeile);
                Sende(s, new { kind = "chat-stand", tag = Text(w, "tag"), stand = "zugestellt" });
                break;
            default:
                // The receive side gets file messages first; only if it does not report them
                // handled does the send side get them.
                if (art.StartsWith("file-", StringComparison.Ordinal) && s.Empfang?.Bearbeite(art, w) != true)
                    s.Versand?.Bearbeite(art, w);
                break;
        }
    }

    /// <summary>Ohne Recht: Eingaben fallen still weg, wartende Anfragen bekommen ihre Absage.</summary>
    private void Verweigere(Betrachtersitzung s, string art, JsonElement w)
    {
        var tag = Text(w, "tag");
        // Only kinds a viewer waits on get an answer; every other kind, such as input, maps to
        // null and is dropped silently.
        object? absage = art switch
        {
            "aktion" => new { kind = "aktion-ergebnis", name = Text(w, "name"), ok = false },
            "sa-run" => new { kind = "sa-ergebnis", tag, gelungen = false, meldung = "" },
            "qf-run" => new { kind = "qf-ergebnis", tag, angenommen = false, gelungen = false, ausgabe = "" },
            "file-begin" => new { kind = "file-result", dir = "up", ok = false, text = OhneDateirecht },
            "file-fetch" => new { kind = "file-result", dir = "down", ok = false, text = OhneDateirecht },
            "file-list" => new { kind = "file-list-result", ordner = DateiEmpfang.Ordner, dateien = Array.Empty<object>(), fehler = OhneDateirecht },
            _ => null,
        };
        if (absage is not null) Sende(s, absage);
    }

    /// <summary>Ein Werkzeug: Pfadaktionen nur mit eigenem Konto und dauerhafter Freigabe.</summary>
    private async Task WerkzeugAsync(Betrachtersitzung s, JsonElement w)
    {
        // Missing id becomes empty and fails the Kennt check; path and tag may be null.
        var (id, pfad, tag) = (Text(w, "id") ?? "", Text(w, "path"), Text(w, "tag"));
        var (z, r) = (s.Zugang!, s.Rechte);
        var pfadaktion = Werkzeuge.IstPfadaktion(id);
        // Unknown ids are never accepted; path actions additionally need PfadZugang to allow them
        // for this account, grant type and rights.
        var angenommen = Werkzeuge.Kennt(id) && (!pfadaktion || Werkzeuge.PfadZugang(z.EigenesKonto, z.Einmalig, z.Konto, r.System, r.Dateien));
        // A request that is not accepted returns false with empty output without running anything.
        var (ok, text) = !angenommen ? (false, "")
            : pfadaktion ? await Werkzeuge.PfadaktionAsync(id, pfad, z.EigenesKonto, z.Einmalig, z.Konto, r.System, r.Dateien, _ende.Token)
            : await Werkzeuge.AusfuehrenAsync(id);
        Sende(s, new { kind = "qf-ergebnis", tag, angenommen, gelungen = ok, ausgabe = text });
    }

    /// <summary>Die Zeigerlage im Bereich der Aufnahme, "x;y" zwischen 0 und 1.</summary>
    private string? Zeiger()
    {
        // Requires a capture area with positive width and height.
        if (_aufnahme.Aufnahme?.Desktopbereich is not { Breite: > 0, Hoehe: > 0 } b) return null;
        // Opens an X display for each call and closes it in finally; a zero handle means no
        // display and no answer.
        var anzeige = X11.XOpenDisplay(0);
        if (anzeige == 0) return null;
        try
        {
            X11.XQueryPointer(anzeige, X11.XDefaultRootWindow(anzeige), out _, out _, out var x, out var y, out _, out _, out _);
            // Position relative to the capture area, clamped to 0..1 and formatted with up to five
            // decimals. Example: area X 1920, width 1920, pointer x 2880 gives (2880-1920)/1920 =
            // 0.5.
            return string.Create(CultureInfo.InvariantCulture,
                $"{Math.Clamp((x - b.X) / (double)b.Breite, 0, 1):0.#####};{Math.Clamp((y - b.Y) / (double)b.Hoehe, 0, 1):0.#####}");
        }
        finally { X11.XCloseDisplay(anzeige); }
    }

    private async Task<object> BildschirmlisteAsync()
    {
        var schirme = await Aufnahme.BildschirmeAsync();
        // i is the zero-based index and name is one-based; alle is set to 99 only when more than
        // one screen exists, otherwise null.
        return new
        {
            kind = "disp-list",
            displays = schirme.Select((b, i) => new { i, name = (i + 1).ToString(CultureInfo.InvariantCulture), w = b.Width, h = b.Height, haupt = b.Haupt }),
            aktiv = _aufnahme.Nummer,
            alle = schirme.Length > 1 ? 99 : (int?)null,
        };
    }

    /// <summary>Wechselt den gezeigten Bildschirm und meldet allen die neue Liste.</summary>
    private async Task WechsleBildschirmAsync(JsonElement w)
    {
        try
        {
            if (!w.TryGetProperty("key", out var k)) return;
            // key may be a JSON number or a string; unparsable input raises an exception that the
            // catch below logs.
            var nummer = k.ValueKind == JsonValueKind.Number ? k.GetInt32() : int.Parse(k.GetString() ?? "", CultureInfo.InvariantCulture);
            var anzahl = (await Aufnahme.BildschirmeAsync()).Length;
            // The requested number and the screen count go through DesktopVerbund.PruefeAuswahl
            // before the capture switches.
            await _aufnahme.WechsleAsync(DesktopVerbund.PruefeAuswahl(nummer, anzahl), HatSitzung);
            // Every live session gets the new list.
            SendeAllen(JsonSerializer.Serialize(await BildschirmlisteAsync()));
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException or OverflowException)
        {
            _melde("Bildschirmwechsel: " + e.Message);
        }
    }
}
