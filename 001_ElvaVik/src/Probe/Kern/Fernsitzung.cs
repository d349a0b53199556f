/*
 * A remote-control session to one machine, built on a relayed WebRTC source that carries video
 * frames and JSON control messages. OeffneAsync wires the source's events to a new session and
 * runs the join request, with optional PIN retries. It returns the open session or null. Input
 * methods write control messages straight to the source, while EmpfangeSteuermeldung reads each
 * incoming message by its "kind" and routes it to status properties, events, pending requests or
 * the file channel. Cancelling _ende ends the session: IstOffen turns false and every request
 * waiting on its token is cancelled.
 */
using System.Text.Json;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Console.Wpf;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Transport.WebRtc;

namespace ElvaVik.Probe.Kern;

/// <summary>Eine Fernsteuerungssitzung zu einem entfernten Rechner.</summary>
public sealed partial class Fernsitzung : IAsyncDisposable
{
    /// <summary>
    /// Cancelled by Geschlossen or DisposeAsync; it is never reset, so a session cannot be
    /// reopened.
    /// </summary>
    private readonly CancellationTokenSource _ende = new();
    /// <summary>
    /// The one lock for all pending requests, the cached lists and the chat queue.
    /// </summary>
    private readonly object _werkzeugSchloss = new();
    private TaskCompletionSource<IReadOnlyList<Sitzungsaktion>>? _aktionsliste;
    private IReadOnlyList<Sitzungsaktion> _aktionen = Array.Empty<Sitzungsaktion>();
    /// <summary>
    /// At most one action run waits at a time; the tag matches the reply to it.
    /// </summary>
    private (string Tag, TaskCompletionSource<Aktionantwort> Antwort)? _aktionsauftrag;
    private readonly Queue<Chatzeile> _chat = new();
    /// <summary>
    /// Pending tool runs keyed by their tag; FuehreWerkzeugAsync allows at most four.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<Werkzeugergebnis>> _werkzeugauftraege = new();
    private IReadOnlyList<Werkzeug> _werkzeuge = Array.Empty<Werkzeug>();
    private readonly RelayedWebRtcSource _quelle;
    /// <summary>
    /// Set from source callbacks and by DisposeAsync, and read by WiederaufnahmeErlaubt on other
    /// threads.
    /// </summary>
    private volatile bool _lokalBeendet, _zugangAbgelehnt;
    private TaskCompletionSource<(IReadOnlyList<Bildschirm>, int)>? _bildschirmliste;
    /// <summary>
    /// Static, so the callback number looked up for a token is shared by every session in the
    /// process.
    /// </summary>
    private static (string Token, string? Nummer)? _rueckruf;

    private Fernsitzung(RelayedWebRtcSource quelle)
    {
        _quelle = quelle;
        // The file channel writes through the same source and stops with the session token.
        Dateien = new Dateiweg(quelle.SendControl, _ende.Token);
    }

    /// <summary>Der Dateiverkehr mit dem entfernten Rechner.</summary>
    public Dateiweg Dateien { get; }
    /// <summary>
    /// Callers can tie their own work to this token so it stops when the session ends.
    /// </summary>
    public CancellationToken Sitzungsende => _ende.Token;

    /// <summary>Ein Rahmen ist eingetroffen.</summary>
    public event Action<EncodedFrame>? Bild;

    /// <summary>Die Sitzung ist zu Ende.</summary>
    public event Action<string>? Beendet;

    /// <summary>Ob der Besitzer den Zugang widerrufen hat.</summary>
    public bool VomBesitzerGetrennt { get; private set; }

    /// <summary>Ob ein erneuter Aufbau Sinn hat.</summary>
    public bool WiederaufnahmeErlaubt => !_lokalBeendet && !_zugangAbgelehnt && !VomBesitzerGetrennt;

    /// <summary>
    /// Set once, by the first call of Geschlossen.
    /// </summary>
    public string? Endgrund { get; private set; }

    /// <summary>
    /// The source forwards its own DazuFrage here; when no handler is set, the answer is false.
    /// </summary>
    public Func<string, Task<bool>>? DazuFrage { get; set; }
    /// <summary>
    /// Open means not ended and the source can still send input; this is checked before any request
    /// is sent.
    /// </summary>
    public bool IstOffen => !_ende.IsCancellationRequested && _quelle.CanSendInput;
    /// <summary>
    /// Null until the first protection status message arrives.
    /// </summary>
    public bool? SchutzGesperrt { get; private set; }

    public Schutzmeldung? Schutzstand { get; private set; }

    public event Action<Schutzmeldung>? SchutzstandGemeldet;

    /// <summary>
    /// Raised right after SchutzstandGemeldet for the same message, with only the Gesperrt flag.
    /// </summary>
    public event Action<bool>? SchutzGemeldet;

    /// <summary>
    /// Raised for each desktop-state message, with true only when "locked" is JSON true.
    /// </summary>
    public event Action<bool>? SperreGemeldet;

    /// <summary>Ist der Bildschirm des entfernten Rechners gesperrt?</summary>
    public bool ZielGesperrt { get; private set; }

    /// <summary>Der Netzweg in Kurzform.</summary>
    public string Netzweg => _quelle.Netzweg?.Kurz ?? "";

    public WebRtcVideoReceiver.SelectedPath? Netzdetails => _quelle.Netzweg;

    /// <summary>Messwerte des Empfangs.</summary>
    public WebRtcVideoReceiver.Empfangsmesswerte? Empfangsmesswerte => _quelle.Empfangsmesswerte;

    /// <summary>Wann diese Sitzung dem Zielrechner beigetreten ist.</summary>
    public DateTimeOffset? VerbundenSeit { get; private set; }

    /// <summary>
    /// Baut eine ferngesteuerte Sitzung auf. <paramref name="meldung"/> empfaengt kurze Hinweise
    /// aus der Beitrittsphase (z. B. dass der Gast gerade wartet). <paramref name="fragePin"/>
    /// erfragt die Pin, wenn der Zugang nicht direkt erteilt wird.
    /// </summary>
    public static async Task<Fernsitzung?> OeffneAsync(
        string vermittlung, string token, string hostId, string kennung, string konto,
        Action<string> meldung, Func<Task<string?>>? fragePin = null, bool eigeneWerkzeuge = false,
        Action<bool>? aufbauWiederholbar = null,
        CancellationToken abbruch = default)
    {
        // Checked before any process-wide defaults below are changed.
        abbruch.ThrowIfCancellationRequested();
        // These assignments set static defaults for the whole process, before any connection
        // exists.
        Helferangaben.Vorgabe = Helfername.AusToken(token, konto);
        // Takes at most about 3 seconds, and is served from the per-token cache when the token is
        // unchanged.
        Helferangaben.VorgabeRueckruf = await HoleRueckrufAsync(vermittlung, token);
        Kontoausweisdienst.Anmeldequelle = () => (vermittlung, token, konto);
        WebRtcVideoReceiver.SteuerkanalWacheSchliesst = false;
        var quelle = new RelayedWebRtcSource(vermittlung, token, hostId);
        var sitzung = new Fernsitzung(quelle) { EigeneWerkzeugeErlaubt = eigeneWerkzeuge };
        string? grund = null;
        // Set to 1 with Interlocked.Exchange, so Geschlossen runs only once even if both Closed
        // and the owner's revocation fire.
        int beendet = 0;
        async Task OffenGebliebenAufraeumen()
        {
            // Errors while disposing are ignored, because the end reason is already set.
            try { await quelle.DisposeAsync(); } catch (Exception) { /* der Grund steht bereits fest */ }
        }
        void Geschlossen()
        {
            if (Interlocked.Exchange(ref beendet, 1) != 0) return;
            sitzung.Endgrund = grund ?? Sprachmanager.Text("T.Status.Getrennt");
            // Cancelled before Beendet is raised, so handlers already see IstOffen as false.
            sitzung._ende.Cancel();
            sitzung.Beendet?.Invoke(sitzung.Endgrund);
        }
        quelle.DazuFrage = wer => sitzung.DazuFrage is { } f ? f(wer) : Task.FromResult(false);
        quelle.FrameReceived += f =>
        {
            // Frames that arrive after the end are dropped.
            if (Volatile.Read(ref beendet) == 0) sitzung.Bild?.Invoke(f);
        };
        // A denial blocks any resumption through WiederaufnahmeErlaubt.
        quelle.Denied += g => { sitzung._zugangAbgelehnt = true; meldung(g); };
        // Failed only records the reason; closing itself comes through Closed.
        quelle.Failed += g => grund = g;
        quelle.Closed += Geschlossen;
        // On revocation the reason names kennung, the session closes, and the source is disposed
        // without waiting.
        quelle.VomBesitzerBeendet += (_, _) =>
        {
            sitzung.VomBesitzerGetrennt = true;
            grund = Sprachmanager.Text("T.Meld.Zugang.Widerrufen", kennung);
            Geschlossen();
            _ = OffenGebliebenAufraeumen();
        };
        // From here on, every control message goes to EmpfangeSteuermeldung.
        quelle.ControlMessageReceived += sitzung.EmpfangeSteuermeldung;

        // The callback returns the access token, or null to give up; TryConnectAsync reports
        // whether the connection was made.
        bool bestimmt = await quelle.TryConnectAsync(
            null,
            async kanal =>
            {
                meldung(Sprachmanager.Text("T.Gast.Warten"));
                var antwort = await kanal.RequestAsync(false, kennung, false, abbruch, false);
                // Kept up to date so that a final refusal blocks resumption.
                sitzung._zugangAbgelehnt = !antwort.Granted;
                // PIN entry is only tried when access was not granted, the reply has a request id,
                // and a fragePin callback was given.
                if (!antwort.Granted && antwort.RequestId is { } id && fragePin is not null)
                {
                    // At most three PINs are tried; after three wrong ones, each with its message
                    // shown, the callback returns null.
                    for (int versuch = 0; versuch < 3; versuch++)
                    {
                        var pin = await fragePin().WaitAsync(abbruch);
                        // A null PIN means the user cancelled, and the join stops at once.
                        if (pin is null) return null;
                        var ergebnis = await kanal.RedeemAsync(id, pin, abbruch);
                        // A correct PIN clears the refusal flag and its token becomes the access
                        // token.
                        if (ergebnis.Granted) { sitzung._zugangAbgelehnt = false; return ergebnis.Token; }
                        meldung(ergebnis.Message);
                    }
                    return null;
                }
                meldung(antwort.Granted ? "Zugang erteilt" : antwort.Message);
                return antwort.Granted ? antwort.Token : null;
            },
            abbruch);
        // Success also needs the session not already closed and the join not cancelled; a close
        // during the join counts as failure.
        if (bestimmt && Volatile.Read(ref beendet) == 0 && !abbruch.IsCancellationRequested)
        {
            sitzung.VerbundenSeit = DateTimeOffset.UtcNow;
            return sitzung;
        }
        // Tells the caller whether another attempt is worthwhile.
        aufbauWiederholbar?.Invoke(sitzung.WiederaufnahmeErlaubt && !abbruch.IsCancellationRequested);
        meldung(grund ?? "Verbindung nicht zustande gekommen");
        // On failure the source is disposed here, and the unreturned session is dropped.
        await quelle.DisposeAsync();
        return null;
    }

    public ValueTask DisposeAsync()
    {
        // Marked before cancelling, so WiederaufnahmeErlaubt is already false when end handlers
        // run.
        _lokalBeendet = true;
        _ende.Cancel();
        return _quelle.DisposeAsync();
    }

    /// <summary>
    /// Clamps to 0..1 and writes up to five decimals in invariant culture: 0.123456 gives
    /// "0.12346", 1.2 gives "1", -0.3 gives "0".
    /// </summary>
    private static string Zahl(double w) => Math.Clamp(w, 0, 1).ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Zeigerbewegung; Koordinaten sind normiert (0..1).</summary>
    public void Zeiger(double x, double y) =>
        _quelle.SendControl($"{{\"kind\":\"move\",\"x\":{Zahl(x)},\"y\":{Zahl(y)}}}");

    /// <summary>Maustaste des Zielrechners.</summary>
    public void Taste(int taste, bool gedrueckt) =>
        _quelle.SendControl($"{{\"kind\":\"button\",\"button\":{taste},\"down\":{(gedrueckt ? "true" : "false")}}}");

    /// <summary>Text an den entfernten Rechner tippen.</summary>
    public void Tippe(string text) =>
        _quelle.SendControl(JsonSerializer.Serialize(new { kind = "char", text }));

    /// <summary>Taste mit einem Windows-Tastencode.</summary>
    public void Tastencode(int vk, bool gedrueckt) =>
        _quelle.SendControl($"{{\"kind\":\"key\",\"key\":{vk},\"down\":{(gedrueckt ? "true" : "false")}}}");

    /// <summary>Den Rahmen des entfernten Rechners anfordern (erzwingt einen frischen Rahmen).</summary>
    public void FordereVollbild() => _quelle.FordereVollbild();

    /// <summary>Mausrad des Zielrechners.</summary>
    public void Rad(int schritte) => _quelle.SendControl($"{{\"kind\":\"wheel\",\"delta\":{schritte}}}");

    /// <summary>Gemeldeter Mauszeiger des entfernten Rechners; null bei ungültiger Meldung.</summary>
    public event Action<(double X, double Y)?>? ZielzeigerGemeldet;

    /// <summary>Jede andere Steuermeldung des Zielrechners: Art und Text.</summary>
    public event Action<string, string>? Steuermeldung;

    /// <summary>Den Zielzeiger des entfernten Rechners anfordern.</summary>
    public void ZielzeigerAnfordern() => _quelle.SendControl("{\"kind\":\"zeiger-an\"}");

    /// <summary>Die Form, mit der der entfernte Rechner den Zielzeiger zeichnet.</summary>
    public event Action<string>? ZielzeigerformGemeldet;

    /// <summary>Das Betriebssystem des entfernten Rechners — oder null, solange unbekannt.</summary>
    public string? Zielsystem { get; private set; }

    /// <summary>
    /// Raised for each "system" message, after Zielsystem has been set.
    /// </summary>
    public event Action<string>? SystemGemeldet;

    /// <summary>Die Zeigerform des entfernten Rechners anfordern.</summary>
    public void ZielzeigerformAnfordern() => _quelle.SendControl("{\"kind\":\"zeigerform-an\"}");

    /// <summary>Fordert bis zu sechsmal die Zeigerform an, bis das Zielsystem bekannt ist.</summary>
    public async Task SystemErfragenAsync()
    {
        // Up to six requests 1.5 seconds apart, about 9 seconds in all; it stops early once a
        // "system" message has set Zielsystem.
        for (var versuch = 0; versuch < 6 && Zielsystem is null; versuch++)
        {
            ZielzeigerformAnfordern();
            await Task.Delay(1500);
        }
    }

    /// <summary>
    /// Routes one incoming control message. The first else-if branch that matches wins, so the two
    /// tool handlers come before the system, pointer and file branches.
    /// </summary>
    private void EmpfangeSteuermeldung(string nachricht)
    {
        string? art = null;
        string? wert = null;
        try
        {
            using var doc = JsonDocument.Parse(nachricht);
            var wurzel = doc.RootElement;
            // Messages that are not a JSON object, or not valid JSON at all, are dropped without
            // an event.
            if (wurzel.ValueKind != JsonValueKind.Object) return;
            if (wurzel.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String) art = k.GetString();
            if (wurzel.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String) wert = t.GetString();
            // For "schutz-status" the value comes from the "schutz" string instead of "text".
            if (art == "schutz-status"
                && wurzel.TryGetProperty("schutz", out var alt) && alt.ValueKind == JsonValueKind.String)
                wert = alt.GetString();
        }
        catch (JsonException) { return; }
        // Messages without a string "kind" are dropped.
        if (art is null) return;
        // A non-null result from Schutzstatus.LiesMeldung makes this a protection status, whatever
        // other kind it might match.
        if (Schutzstatus.LiesMeldung(art, wert) is { } schutz)
        {
            Schutzstand = schutz;
            SchutzGesperrt = schutz.Gesperrt;
            SchutzstandGemeldet?.Invoke(schutz);
            SchutzGemeldet?.Invoke(schutz.Gesperrt);
        }
        else if (art == "desktop-state")
        {
            // Parsed again, because the first pass kept only "kind" and "text".
            try
            {
                using var doc = JsonDocument.Parse(nachricht);
                var gesperrt = doc.RootElement.TryGetProperty("locked", out var l) && l.ValueKind == JsonValueKind.True;
                ZielGesperrt = gesperrt;
                SperreGemeldet?.Invoke(gesperrt);
            }
            catch (JsonException) { }
        }
        else if (EmpfangeSitzungswerkzeug(art, nachricht, wert)) { }
        else if (EmpfangeWerkzeug(art, nachricht)) { }
        else if (art == "system")
        {
            Zielsystem = wert;
            SystemGemeldet?.Invoke(wert!);
        }
        else if (art == "zeigerform")
        {
            ZielzeigerformGemeldet?.Invoke(wert!);
        }
        else if (art == "zeiger")
        {
            ZielzeigerGemeldet?.Invoke(LiesZeiger(wert));
        }
        // Zwischenablage/Datei-Weg: wird im Dateiweg ausgewertet.
        else if (Dateien.Bearbeite(art, nachricht))
        {
        }
        else if (art == "disp-list")
        {
            // A pending HoleBildschirmeAsync is completed, and the event is raised too, so
            // listeners see unrequested lists as well.
            var (schirme, aktiv) = LiesBildschirme(nachricht);
            lock (_werkzeugSchloss)
                if (_bildschirmliste is { } bl) bl.TrySetResult((schirme, aktiv));
            Bildschirme?.Invoke((schirme, aktiv));
        }
        else if (art == "aktion-ergebnis")
        {
            try
            {
                using var doc = JsonDocument.Parse(nachricht);
                var wurzel = doc.RootElement;
                // The name falls back to "" when missing; success is true only when "ok" is JSON
                // true.
                AktionErgebnis?.Invoke(
                    wurzel.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    wurzel.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True);
            }
            catch (JsonException) { }
        }
        else Steuermeldung?.Invoke(art, wert ?? "");
    }

    /// <summary>Strg+Alt+Entf direkt.</summary>
    public void StrgAltEntf() => _quelle.SendControl("{\"kind\":\"cad\"}");

    /// <summary>Eine benannte Aktion auf dem entfernten Rechner ausführen.</summary>
    public void Aktion(string name) =>
        _quelle.SendControl(JsonSerializer.Serialize(new { kind = "aktion", name }));

    /// <summary>Ergebnis einer Aktion.</summary>
    public event Action<string, bool>? AktionErgebnis;

    /// <summary>Zwischenablage des entfernten Rechners setzen (Text).</summary>
    public void AblageSetzen(string text) =>
        _quelle.SendControl(JsonSerializer.Serialize(new { kind = "clip-set", text }));

    /// <summary>Zwischenablage des entfernten Rechners holen.</summary>
    public void AblageHolen() => _quelle.SendControl("{\"kind\":\"clip-get\"}");

    /// <summary>Die Anzeigen des entfernten Rechners und die gewählte.</summary>
    public event Action<(IReadOnlyList<Bildschirm> Schirme, int Aktiv)>? Bildschirme;

    /// <summary>
    /// Throws OperationCanceledException when the session is closed. Concurrent callers share one
    /// pending request, and a TimeoutException after 8 seconds reaches the caller.
    /// </summary>
    public async Task<(IReadOnlyList<Bildschirm> Schirme, int Aktiv)> HoleBildschirmeAsync()
    {
        TaskCompletionSource<(IReadOnlyList<Bildschirm>, int)> anfrage;
        lock (_werkzeugSchloss)
        {
            if (!IstOffen) throw new OperationCanceledException();
            anfrage = _bildschirmliste ?? (_bildschirmliste = new(TaskCreationOptions.RunContinuationsAsynchronously));
        }
        try
        {
            BildschirmeAnfordern();
            return await anfrage.Task.WaitAsync(TimeSpan.FromSeconds(8), _ende.Token);
        }
        finally { lock (_werkzeugSchloss) if (ReferenceEquals(_bildschirmliste, anfrage)) _bildschirmliste = null; }
    }

    /// <summary>Die verfügbaren Anzeigen anfordern.</summary>
    public void BildschirmeAnfordern() => _quelle.SendControl("{\"kind\":\"disp-list\"}");

    /// <summary>Auf eine Anzeige schalten.</summary>
    public void BildschirmWaehlen(int index) =>
        _quelle.SendControl($"{{\"kind\":\"disp-set\",\"key\":{index}}}");

    /// <summary>
    /// Asks the remote machine to open a folder through a file-open-folder message.
    /// </summary>
    public void OrdnerOeffnen() => _quelle.SendControl("{\"kind\":\"file-open-folder\"}");

    /// <summary>Bildschirme des entfernten Rechners: Liste und aktuell gewählter Index.</summary>
    public static (IReadOnlyList<Bildschirm> Schirme, int Aktiv) LiesBildschirme(string nachricht)
    {
        var schirme = new List<Bildschirm>();
        var aktiv = 0;
        try
        {
            using var doc = JsonDocument.Parse(nachricht);
            var wurzel = doc.RootElement;
            // A number that is missing or not an Int32 becomes 0.
            int Zahl(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.TryGetInt32(out var z) ? z : 0;
            if (wurzel.TryGetProperty("aktiv", out var a) && a.TryGetInt32(out var ai)) aktiv = ai;
            if (wurzel.TryGetProperty("displays", out var d) && d.ValueKind == JsonValueKind.Array)
                foreach (var e in d.EnumerateArray())
                    schirme.Add(new Bildschirm(Zahl(e, "i"),
                        e.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String ? nm.GetString() ?? "" : "",
                        Zahl(e, "w"), Zahl(e, "h"),
                        e.TryGetProperty("haupt", out var h) && h.ValueKind == JsonValueKind.True));
            // With more than one display and an integer "alle", a combined entry is added: its
            // width is the sum of the widths and its height the largest height. For example,
            // 1920x1080 and 1280x1024 give 3200x1080.
            if (schirme.Count > 1 && wurzel.TryGetProperty("alle", out var alle) && alle.TryGetInt32(out var ali))
                schirme.Add(new Bildschirm(ali, "",
                    schirme.Sum(b => b.Breite), schirme.Max(b => b.Hoehe), false));
        }
        catch (JsonException) { }
        // On invalid JSON, whatever was parsed so far is returned, with aktiv still 0.
        return (schirme, aktiv);
    }

    /// <summary>Eine Zielzeiger-Meldung ("x;y") in Zahlen übersetzen; defekte Meldungen werden verworfen.</summary>
    public static (double X, double Y)? LiesZeiger(string? text)
    {
        // "0.25;0.5" gives (0.25, 0.5). "1.5;0" is out of range, and "0,5;0.2" fails to parse in
        // invariant culture, so both give null.
        var teile = text?.Split(';');
        if (teile is null || teile.Length != 2
            || !double.TryParse(teile[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
            || !double.TryParse(teile[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y)
            || x < 0 || x > 1 || y < 0 || y > 1) return null;
        return (x, y);
    }

    private static async Task<string?> HoleRueckrufAsync(string vermittlung, string token)
    {
        // The cache only helps for the same token; another token triggers a fresh lookup.
        if (_rueckruf is { } f && f.Token == token) return f.Nummer;
        try
        {
            using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var pruefung = new Telefonpruefung(vermittlung, token);
            var stand = await pruefung.HoleStandAsync(frist.Token);
            // The number is only used when it has been checked and is not blank; otherwise null is
            // cached.
            var nummer = stand.Geprueft && !string.IsNullOrWhiteSpace(stand.NummerVoll) ? stand.NummerVoll.Trim() : null;
            _rueckruf = (token, nummer);
            return nummer;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException)
        {
            // Network, timeout and JSON errors return null without caching, so the next call tries
            // again.
            return null;
        }
    }
}
