/*
 * Handles the signaling messages a viewer sends through the relay hub and carries each viewer
 * connection from access request to teardown. VonBetrachter dispatches by message kind. An access
 * request passes the key proof, the busy check and then a fixed order of grant paths, and ends
 * with a token, a PIN request id or a refusal; redeem turns a correct PIN into a grant. The rights
 * of each granted token wait in _erteilt until the offer. AngebotAsync then checks the token,
 * builds a WebRTC sender, answers and waits for the network path, and WirdLiveAsync marks the
 * session live. The first live session starts protection, input, keep-awake and capture, and
 * BeendeAsync stops them again after the last one; the dictionaries and per-connection state are
 * guarded by _schloss.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElvaVik.Codec.Abstractions;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Sitzung;
using ElvaVik.Transport.WebRtc;

namespace ElvaVik.Probe.MacHost;

/// <summary>Der Weg einer Sitzung: Zugang, PIN, Angebot, Ende.</summary>
internal sealed partial class Vermittlungsdienst
{
    /// <summary>
    /// Body of an access message as deserialized from JSON; every field is nullable or a bool, so a
    /// missing field arrives in ZugangAsync as null or false rather than failing deserialization.
    /// </summary>
    private sealed record Zugangswunsch(string? ViewerId, string? ViewerLabel, string? ViewerRueckruf,
        string? OeffentlicherSchluessel, string? Signatur, DateTime? NachweisZeitpunktUtc, bool NurZusehen,
        string? Wiederaufnahme, bool Dazuschalten, string? Kontoausweis, string? KontoausweisSignatur);
    /// <summary>
    /// Serialized as access-result or redeem-result; Granted false together with a RequestId means
    /// a PIN request was opened and the viewer should redeem it.
    /// </summary>
    internal sealed record Zugangsergebnis(bool Granted, string? RequestId = null, string? Token = null, string? Message = null,
        bool NurZusehen = false, string? Grund = null, string? RechteText = null, DateTime? GesperrtBisUtc = null, string? BelegtVon = null);
    private sealed record Einloesung(string? RequestId, string? Pin);
    private sealed record Angebot(string? Sdp, string? Pin);
    /// <summary>
    /// A live viewer's answer to a dazu-frage; Id is the key under which DazuFragenAsync registered
    /// the question in _dazu.
    /// </summary>
    private sealed record Dazuantwort(string? Id, bool Ja);
    /// <summary>Rechte und Art einer Freigabe, bis zum Angebot und für eine Fortsetzung.</summary>
    private sealed record Erteilung(DesktopRechte Rechte, bool Einmalig);
    /// <summary>Ein Gast wartet auf die Entscheidung im PIN-Fenster.</summary>
    private sealed record Gastanfrage(string Id, string Name, string Rueckruf, TaskCompletionSource<DesktopPinWahl> Wahl);

    /// <summary>
    /// Rights and one-time flag per token, written by Gewaehre and read by AngebotAsync for the
    /// session rights and by ZugangAsync for resumption.
    /// </summary>
    private readonly Dictionary<string, Erteilung> _erteilt = new(StringComparer.Ordinal);
    /// <summary>
    /// Guests waiting for a decision, keyed by a random id; each entry exists only while
    /// ZugangAsync is waiting.
    /// </summary>
    private readonly Dictionary<string, Gastanfrage> _gaeste = new(StringComparer.Ordinal);
    /// <summary>
    /// Open join questions, keyed by the id sent with dazu-frage and completed by a matching
    /// dazu-antwort.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<bool>> _dazu = new(StringComparer.Ordinal);

    /// <summary>
    /// Refusal with a message word; the reason defaults to Abgelehnt.
    /// </summary>
    private static Zugangsergebnis Verweigert(string wort, string grund = "Abgelehnt") => new(false, Message: wort, Grund: grund);

    /// <summary>
    /// Get-or-create under the lock, so access, redeem, candidate and offer on one hub connection
    /// all work on the same Betrachtersitzung object.
    /// </summary>
    private Betrachtersitzung Verbindung(string verbindung)
    {
        lock (_schloss)
        {
            if (!_verbindungen.TryGetValue(verbindung, out var s)) _verbindungen[verbindung] = s = new Betrachtersitzung(verbindung);
            return s;
        }
    }

    /// <summary>Jede Signalnachricht eines Betrachters über die Vermittlung.</summary>
    private void VonBetrachter(string verbindung, string art, string nutzlast)
    {
        try
        {
            switch (art)
            {
                // Fire-and-forget; AntworteAsync sends whatever ZugangAsync decides as
                // access-result and logs failures.
                case "access": _ = AntworteAsync(verbindung, "access-result", () => ZugangAsync(verbindung, nutzlast)); break;
                // Einloesen is synchronous and is wrapped in Task.FromResult so it can reuse the
                // same reply path.
                case "redeem": _ = AntworteAsync(verbindung, "redeem-result", () => Task.FromResult(Einloesen(verbindung, nutzlast))); break;
                case "candidate":
                    // A candidate without candidate text is dropped.
                    if (JsonSerializer.Deserialize<IceCandidate>(nutzlast) is { Candidate: not null } k) Verbindung(verbindung).Kandidat(k);
                    break;
                case "offer": _ = AngebotAsync(verbindung, nutzlast); break;
                // The capture is shared, so the requested key frame reaches every live session
                // through Bildausgabe.
                case "keyframe": _aufnahme.Aufnahme?.FordereSchluesselbild(); break;
                case "steuerung":
                    // Control over the relay is accepted only once the session is live.
                    if (Verbindung(verbindung) is { Live: true } s) Steuere(s, nutzlast);
                    break;
                case "dazu-antwort":
                    // Answers for an unknown or already removed id find nothing; TrySetResult
                    // ignores every answer after the first.
                    if (JsonSerializer.Deserialize<Dazuantwort>(nutzlast) is { Id: { } id } a)
                        lock (_schloss) _dazu.GetValueOrDefault(id)?.TrySetResult(a.Ja);
                    break;
                case "bye":
                    Betrachtersitzung? weg;
                    // TryGetValue instead of Verbindung, so a bye for an unknown connection does
                    // not create an entry.
                    lock (_schloss) _verbindungen.TryGetValue(verbindung, out weg);
                    // The payload is a JSON string; the value abriss ends the session as
                    // interrupted, any other value as an orderly end.
                    if (weg is not null) _ = BeendeAsync(weg, abriss: JsonSerializer.Deserialize<string>(nutzlast) == "abriss");
                    break;
            }
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Serializes the decision and sends it; an exception from the decision or the send is logged
    /// and never thrown, because callers discard the task.
    /// </summary>
    private async Task AntworteAsync(string verbindung, string art, Func<Task<Zugangsergebnis>> antwort)
    {
        try
        {
            await SignalAsync(verbindung, art, JsonSerializer.Serialize(await antwort()));
        }
        catch (Exception e)
        {
            _melde($"{art} fehlgeschlagen: {e.Message}");
        }
    }

    /// <summary>Entscheidet über einen Zugang (<c>access</c>) und liefert das <c>access-result</c>.</summary>
    internal async Task<Zugangsergebnis> ZugangAsync(string verbindung, string nutzlast)
    {
        var w = JsonSerializer.Deserialize<Zugangswunsch>(nutzlast);
        // A request needs a viewer id, a public key and a valid proof of that key before any other
        // check runs.
        if (w?.ViewerId is not { Length: > 0 } betrachter || w.OeffentlicherSchluessel is not { Length: > 0 } schluessel
            || !NachweisGueltig(w, schluessel))
            return Verweigert("Abgelehnt");
        // Während der Aktualisierung beginnt keine erste Sitzung; gehalten wird die Sperre erst ab dem Angebot.
        if (!HatSitzung && Aktualisierungswache is { } wache)
        {
            // Calling the guard acquires the update lock, and using releases it at the end of the
            // block, so this only tests whether it is free.
            using var probe = wache();
            if (probe is null) return Verweigert(Aktualisierungshinweis?.Invoke() ?? "Abgelehnt");
        }
        // Name and callback go through DesktopSitzungen.Saeubere with limits of 120 and 64; the
        // results can be null, which the later fallbacks handle.
        var name = DesktopSitzungen.Saeubere(w.ViewerLabel, 120);
        var rueckruf = DesktopSitzungen.Saeubere(w.ViewerRueckruf, 64);
        // An account is checked only when card text, card signature and the relay's card key are
        // all present; otherwise konto stays null.
        var konto = w.Kontoausweis is { } text && w.KontoausweisSignatur is { } signatur && _ausweisSchluessel is { } relais
            ? Kontoausweisdienst.Pruefe(text, signatur, relais, Identitaet.ShortId, DateTime.UtcNow) : null;
        // eigenes is true only when the checked account appears in the device's stored coupling
        // state.
        var eigenes = konto is not null && Identitaet.LiesKopplungsstand()?.Konten.Any(k => k.Konto == konto) == true;
        var s = Verbindung(verbindung);
        (s.Betrachter, s.Konto, s.EigenesKonto, s.NurZusehen) = (betrachter, konto, eigenes, w.NurZusehen);

        // Live sessions of other viewers; the same viewer reconnecting does not count as busy.
        var belegt = Live().Where(x => x.Betrachter != betrachter).ToArray();
        // If busy, the request fails unless the viewer asked to join and the live viewers agreed;
        // BelegtVon names the contact of the first live session.
        if (belegt.Length > 0 && (!w.Dazuschalten || !await DazuFragenAsync(belegt, name ?? "")))
            return new Zugangsergebnis(false, Message: "Belegt", Grund: "Abgelehnt", BelegtVon: belegt[0].Zugang!.Kontakt.Name);

        Erteilung? alt;
        lock (_schloss) alt = w.Wiederaufnahme is { } t ? _erteilt.GetValueOrDefault(t) : null;
        // Grant paths are tried in order: resumption, standing release, own account without PIN,
        // own account with PIN, then guests. For example, an own account with RequirePin on skips
        // the first three and gets a PIN request.
        if (alt is not null && Sitzungen.KannWiederaufnehmen(w.Wiederaufnahme, schluessel, konto))
            return Gewaehre(s, schluessel, name, rueckruf, w.Wiederaufnahme, alt.Einmalig, alt.Rechte).Ergebnis;
        // A standing release counts only if it belongs to this key and also names this viewer id.
        if (Freigaben.Fuer(schluessel) is { } freigabe && freigabe.Betrachter == betrachter)
            return Gewaehre(s, schluessel, name, rueckruf, null, false, freigabe.Rechte).Ergebnis;
        // Own account with PIN not required: a one-time grant with default rights.
        if (eigenes && !Einstellungen.Stand.RequirePin)
            return Gewaehre(s, schluessel, name, rueckruf, null, true, new DesktopRechte()).Ergebnis;
        if (eigenes) return PinAnfrage(s, schluessel, name, rueckruf, null);
        // Requests from strangers are refused outright when the setting is off.
        if (!Einstellungen.Stand.AnfragenVonFremden) return Verweigert("Abgelehnt");

        // Ein Gast: das PIN-Fenster zeigt ihn, die Antwort wartet höchstens 60 s auf die Entscheidung.
        var gast = new Gastanfrage(Guid.NewGuid().ToString("N"), name ?? ElvaVik.Host.Windows.Hostsprache.Text("H.Sperre.OhneAngaben"),
            rueckruf ?? "", new TaskCompletionSource<DesktopPinWahl>(TaskCreationOptions.RunContinuationsAsynchronously));
        // Registered under the lock so the guest can be found and answered while this method
        // waits.
        lock (_schloss) _gaeste[gast.Id] = gast;
        DesktopPinWahl? wahl = null;
        // Timeout after 60 s and shutdown both leave wahl as null, and the finally block removes
        // the guest in every case.
        try { wahl = await gast.Wahl.Task.WaitAsync(TimeSpan.FromSeconds(60), _ende.Token); }
        catch (Exception e) when (e is TimeoutException or OperationCanceledException) { }
        finally { lock (_schloss) _gaeste.Remove(gast.Id); }
        // No decision, cancel, or not admitted all end in the same refusal.
        if (wahl is null || wahl.Abbrechen || !wahl.Zulassen) return Verweigert("Abgelehnt");
        // The decision chooses either a PIN request carrying the chosen settings or a direct
        // one-time grant with the chosen rights.
        return wahl.MitPin ? PinAnfrage(s, schluessel, name, rueckruf, wahl)
            : Gewaehre(s, schluessel, name, rueckruf, null, true, wahl.Rechte ?? new DesktopRechte()).Ergebnis;
    }

    /// <summary>Der Betrachter belegt seinen Schlüssel: ECDSA P-256 über Kennung und Zeitpunkt, höchstens 2 min daneben.</summary>
    private bool NachweisGueltig(Zugangswunsch w, string schluessel)
    {
        // A missing signature or timestamp fails at once.
        if (w.Signatur is null || w.NachweisZeitpunktUtc is not { } zeitpunkt) return false;
        var t = zeitpunkt.ToUniversalTime();
        // Duration makes the window symmetric: a timestamp 3 minutes in the past or in the future
        // fails, 90 seconds either way passes.
        if ((DateTime.UtcNow - t).Duration() > TimeSpan.FromMinutes(2)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            // The key is a base64 SubjectPublicKeyInfo; bad base64 raises FormatException and an
            // unusable key raises CryptographicException, and both end as false.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(schluessel), out _);
            // The signed text binds this host's ShortId and the UTC timestamp in round-trip
            // format, so a signature made for another host or another time does not verify.
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes($"elvavik-zugang|{Identitaet.ShortId}|{t:O}"),
                Convert.FromBase64String(w.Signatur), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }

    /// <summary>
    /// Turns a request into a pending PIN; Pin.Erzeuge returning null means no request was opened.
    /// </summary>
    private Zugangsergebnis PinAnfrage(Betrachtersitzung s, string schluessel, string? name, string? rueckruf, DesktopPinWahl? wahl)
    {
        var anfrage = Pin.Erzeuge(s.Betrachter!, schluessel, name!, rueckruf!, s.Konto!);
        if (anfrage is null)
            return Pin.Offen().Length >= 8 ? Verweigert("Abgelehnt") : Verweigert("ZuVieleVersuche", "Gesperrt");
        // A guest's choices from the decision window (twelve hours, rights) are applied to the new
        // request.
        if (wahl is not null) Pin.Aendere(anfrage.Id, wahl.ZwoelfStunden, wahl.Rechte ?? new DesktopRechte(), false);
        // Not granted yet: the viewer gets only the request id and must send redeem with the PIN.
        return new Zugangsergebnis(false, RequestId: anfrage.Id);
    }

    /// <summary>Erteilt die Freigabe und merkt ihre Rechte bis zum Angebot.</summary>
    private (Zugangsergebnis Ergebnis, DesktopSitzungen.Zugang? Zugang) Gewaehre(Betrachtersitzung s, string schluessel,
        string? name, string? rueckruf, string? wiederaufnahme, bool einmalig, DesktopRechte rechte)
    {
        // Watch-only overrides any rights with all four flags false.
        if (s.NurZusehen) rechte = new DesktopRechte(false, false, false, false);
        var antwort = Sitzungen.Erteile(s.Betrachter!, schluessel, name, rueckruf, wiederaufnahme, s.Konto, einmalig, s.EigenesKonto);
        // A refusal from Sitzungen passes its reason through as both message and reason, with a
        // lock end time when one was given.
        if (antwort.Zugang is not { } zugang)
            return (new Zugangsergebnis(false, Message: antwort.Grund, Grund: antwort.Grund, GesperrtBisUtc: antwort.Bis), null);
        // Stored per token so AngebotAsync and a later resumption can find the rights.
        lock (_schloss) _erteilt[zugang.Token] = new Erteilung(rechte, einmalig);
        return (new Zugangsergebnis(true, Token: zugang.Token, NurZusehen: s.NurZusehen, RechteText: rechte.AlsText()), zugang);
    }

    /// <summary>Löst eine PIN ein (<c>redeem</c>) und liefert das <c>redeem-result</c>.</summary>
    internal Zugangsergebnis Einloesen(string verbindung, string nutzlast)
    {
        var w = JsonSerializer.Deserialize<Einloesung>(nutzlast);
        var s = Verbindung(verbindung);
        // Missing fields, or no earlier access on this connection (no viewer recorded), are
        // reported as expired.
        if (w is not { RequestId: { } id, Pin: { } pin } || s.Betrachter is null) return Verweigert("PinAbgelaufen");
        // Whether the request was open is read before redeeming so a failure can be classified.
        var offen = Pin.Offen().Any(a => a.Id == id);
        var anfrage = Pin.Einloesen(s.Betrachter, id, pin);
        if (anfrage is null)
            return !offen ? Verweigert("PinAbgelaufen")
                : Pin.Offen().Any(a => a.Id == id) ? Verweigert("PinFalsch") : Verweigert("ZuVieleVersuche", "Gesperrt");
        var rechte = anfrage.Rechte ?? new DesktopRechte();
        // A twelve-hour request becomes a non-one-time grant.
        var (ergebnis, zugang) = Gewaehre(s, anfrage.Schluessel, anfrage.Name, anfrage.Rueckruf, null, !anfrage.ZwoelfStunden, rechte);
        // Twelve-hour grants are also stored as a standing release ending at the grant's expiry,
        // so later access goes through the release path without a PIN.
        if (anfrage.ZwoelfStunden && zugang is not null)
            Freigaben.Setze(new DesktopFreigabe(anfrage.Schluessel, anfrage.Betrachter, zugang.Kontakt.Name, zugang.Ablauf, rechte));
        return ergebnis;
    }

    /// <summary>Fragt die laufenden Sitzungen, ob ein weiterer Betrachter dazukommen darf; 60 s ohne Antwort heißt nein.</summary>
    private async Task<bool> DazuFragenAsync(Betrachtersitzung[] belegt, string wer)
    {
        // A fresh id ties the answers to this question.
        var id = Guid.NewGuid().ToString("N");
        var antwort = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_schloss) _dazu[id] = antwort;
        try
        {
            // Every live connection gets the question; the first answer to arrive decides.
            foreach (var s in belegt) await SignalAsync(s.Verbindung, "dazu-frage", JsonSerializer.Serialize(new { Id = id, Wer = wer }));
            // Timeout and shutdown end as false.
            return await antwort.Task.WaitAsync(TimeSpan.FromSeconds(60), _ende.Token);
        }
        catch (Exception e) when (e is TimeoutException or OperationCanceledException) { return false; }
        finally { lock (_schloss) _dazu.Remove(id); }
    }

    /// <summary>Das Angebot mit dem Token: Sender anlegen, antworten, auf den Weg warten.</summary>
    private async Task AngebotAsync(string verbindung, string nutzlast)
    {
        try
        {
            var w = JsonSerializer.Deserialize<Angebot>(nutzlast);
            var s = Verbindung(verbindung);
            // The offer carries the token in its Pin field; it must pass Pruefe and then NimmAn
            // for this viewer.
            var zugang = w?.Sdp is not null && s.Betrachter is { } b ? Sitzungen.Pruefe(b, w.Pin) : null;
            string? grund = zugang is null || !Sitzungen.NimmAn(s.Betrachter!, w!.Pin) ? "Zugang ungültig" : null;
            if (grund is null && !HatSitzung && Aktualisierungswache is { } wache)
            {
                // The update guard is acquired by the first session's offer and kept in _wache;
                // ??= stops later offers from acquiring it again, and BeendeAsync releases it
                // after the last session.
                _wache ??= wache();
                // A null guard means the update holds the lock, and the offer is denied with the
                // update hint.
                if (_wache is null) grund = Aktualisierungshinweis?.Invoke() ?? "Aktualisierung";
            }
            if (grund is not null)
            {
                await SignalAsync(verbindung, "denied", JsonSerializer.Serialize(grund));
                return;
            }
            // Rights come from the grant recorded for the token, or default rights if none is
            // recorded.
            lock (_schloss) s.Rechte = _erteilt.GetValueOrDefault(zugang!.Token)?.Rechte ?? new DesktopRechte();
            s.Zugang = zugang;
            var sender = new WebRtcVideoSender(_melde);
            // Control messages on the data channel go through the same Steuere as relay control
            // messages.
            sender.ControlMessageReceived += text => Steuere(s, text);
            // A closed channel ends the session as interrupted.
            sender.Closed += () => _ = BeendeAsync(s, abriss: true);
            var antwort = await sender.AcceptOfferAsync(w!.Sdp!);
            s.Setze(sender);
            await SignalAsync(verbindung, "answer", JsonSerializer.Serialize(antwort));
            // Polls every 100 ms for up to 45 s, stopping early when the sender fails or the
            // session has ended.
            var frist = DateTime.UtcNow.AddSeconds(45);
            while (!sender.IsConnected && !sender.IsFailed && DateTime.UtcNow < frist && !s.Beendet)
                await Task.Delay(100, _ende.Token);
            // Without a connected path the viewer is told and the session ends as interrupted.
            if (!sender.IsConnected)
            {
                await SignalAsync(verbindung, "netzweg-gescheitert", "\"\"");
                await BeendeAsync(s, abriss: true);
                return;
            }
            await WirdLiveAsync(s);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is JsonException or InvalidOperationException or IOException)
        {
            _melde("Angebot nicht angenommen: " + e.Message);
        }
    }

    /// <summary>Der Weg steht: Sitzung zählt, erste Sitzung startet Schutz, Eingabe, Wachhalten und Aufnahme.</summary>
    private async Task WirdLiveAsync(Betrachtersitzung s)
    {
        bool erste;
        lock (_schloss)
        {
            // Checked under the lock so a session ended during the offer does not become live.
            if (s.Beendet) return;
            // Computed before setting Live, so the check sees only the other sessions.
            erste = !_verbindungen.Values.Any(x => x.Live);
            // A new id for each run of sessions; the shield state and the family alarm refer to
            // it.
            if (erste) _kennung = Guid.NewGuid().ToString("N");
            // File transfers send through Sende, so they use the data channel or the relay
            // fallback.
            s.Empfang = new DateiEmpfang(o => Sende(s, o), _melde);
            s.Versand = new DateiVersand(o => Sende(s, o), _melde);
            s.Live = true;
        }
        Veroeffentliche();
        _melde($"Sitzung mit {s.Zugang!.Kontakt.Name} ({s.Rechte.AlsText()})");
        if (erste)
        {
            Schutz.Beginne(_kennung!);
            // Baseline for TaktAsync, which reports only changes from this value.
            _zuletztGesperrt = Schutz.Stand.Gesperrt;
            // If input cannot be created, the session continues without remote input.
            try { _eingabe = new Eingabe(_melde); }
            catch (Exception e) { _melde("Eingabe nicht möglich: " + e.Message); }
            _wach = new Wachhalten(_melde);
            try { await _aufnahme.StarteAsync(_aufnahme.Nummer); }
            catch (Exception e) { _melde("Aufnahme nicht gestartet: " + e.Message); }
        }
        // A key frame gives the new viewer a decodable picture at once.
        _aufnahme.Aufnahme?.FordereSchluesselbild();
        // Sends the current protection state to this viewer.
        Sende(s, Schutzmeldung());
    }

    /// <summary>
    /// Beendet eine Sitzung. <paramref name="abriss"/>: unterbrochen (Bruchstück einer Datei bleibt),
    /// sonst ordentlich oder widerrufen. Nach der letzten Sitzung enden Aufnahme, Eingabe und Sperren.
    /// </summary>
    private async Task BeendeAsync(Betrachtersitzung s, bool abriss)
    {
        bool letzte;
        lock (_schloss)
        {
            // Idempotent: a second call for the same session returns here.
            if (s.Beendet) return;
            s.Beendet = true;
            // Removes the entry only if it is still this object, so a newer session on the same
            // connection id stays.
            if (_verbindungen.GetValueOrDefault(s.Verbindung) == s) _verbindungen.Remove(s.Verbindung);
            // Decided after removal: true only if this session was live and no live session
            // remains.
            letzte = s.Live && !_verbindungen.Values.Any(x => x.Live);
        }
        // An interruption keeps a partial file; an orderly end cancels the receive.
        if (abriss) s.Empfang?.Unterbrechen();
        else s.Empfang?.Abbrechen(null);
        s.Versand?.Beende();
        if (s.Sender is { } sender) await sender.DisposeAsync();
        // Eine unterbrochene oder verabschiedete Sitzung bleibt nur noch 30 s fortsetzbar.
        if (s.Live && s.Betrachter is { } b) Sitzungen.Unterbrochen(b);
        Veroeffentliche();
        // Shared resources stay up while other live sessions remain.
        if (!letzte) return;
        try { await _aufnahme.StoppeAsync(); }
        catch (Exception e) { _melde("Aufnahme nicht sauber beendet: " + e.Message); }
        // Exchange lets only one caller take and dispose the input.
        if (Interlocked.Exchange(ref _eingabe, null) is { } eingabe)
        {
            await eingabe.AbschliessenAsync();
            eingabe.Dispose();
        }
        Interlocked.Exchange(ref _wach, null)?.Dispose();
        // Releases the update guard acquired at the first offer.
        Interlocked.Exchange(ref _wache, null)?.Dispose();
        Schutz.Beende();
        // Clearing the id makes the following publish produce a null shield state.
        lock (_schloss) _kennung = null;
        Veroeffentliche();
        _melde("Sitzung beendet.");
    }
}
