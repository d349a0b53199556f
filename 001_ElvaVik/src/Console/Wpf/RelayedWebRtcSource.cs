/*
 * Connects the viewer to a remote computer through a SignalR signaling hub and a WebRTC video
 * receiver. TryConnectAsync opens the hub and fetches ICE servers at the same time, then builds
 * the receiver, sends an offer with the PIN and waits first for the host's answer and then for a
 * working network path. One hub handler sorts every host message by kind. It completes the answer
 * wait or the reply sources that RequestAsync and RedeemAsync wait on, or it raises events. Once
 * connected, two background loops share one cancellation source: one watches for a broken link and
 * the other sends a reception report each second. DisposeAsync starts one shared teardown whose
 * steps each have a time limit.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Transport.WebRtc;
using Microsoft.AspNetCore.SignalR.Client;

namespace ElvaVik.Console.Wpf;

/// <summary>
/// Verbindung zum Rechner über den Vermittlungsdienst: Signalisierung per SignalR, Bild per WebRTC.
/// Input: bevorzugt P2P DataChannel (low-latency), sonst Server-Relay.
/// </summary>
public sealed partial class RelayedWebRtcSource : IAsyncDisposable, IAccessChannel
{
    private readonly string _serverUrl;
    /// <summary>
    /// The bearer token is sent in two places: as the escaped access_token query parameter of the
    /// hub URL and as the Authorization header of the ICE request.
    /// </summary>
    private readonly string _token;
    /// <summary>
    /// The host identifier is the target of IsHostReachable and of every SignalToHost call.
    /// </summary>
    private readonly string _hostId;

    // Wegkandidaten im Tunnelnetz (TunnelMerkmal) werden nicht verwendet.
    public bool TunnelwegeMeiden { get; init; }

    /// <summary>
    /// Sent unchanged as Wiederaufnahme in the access request built by RequestAsync.
    /// </summary>
    public string? Wiederaufnahme { get; init; }

    // Nur der Vermittlungsdienst als Netzweg; wird dem Rechner im Angebot mitgeteilt.
    public bool NurRelay { get; init; }

    // Frist für den Netzweg. Fehlt sie oder ist sie länger, gilt IceTimeout.
    public TimeSpan? WegFrist { get; init; }

    /// <summary>
    /// Thresholds for AbrissErkannt: 6.5 s of ICE silence, 5000 ms without payload, and 1.5 s for
    /// both heartbeat silence and control-channel silence.
    /// </summary>
    internal static readonly TimeSpan AbrissOhneIceAntwort = TimeSpan.FromMilliseconds(6500);
    internal const int AbrissOhneBildMs = 5_000;
    internal static readonly TimeSpan AbrissOhnePuls = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Matched as an ordinal substring against trickled candidates and against a=candidate lines of
    /// the answer, only when TunnelwegeMeiden is set. Because of the leading space it does not
    /// match inside a longer token such as "110.8.0.".
    /// </summary>
    private const string TunnelMerkmal = " 10.8.0.";

    /// <summary>
    /// Only stores the arguments. Nothing connects until TryConnectAsync.
    /// </summary>
    public RelayedWebRtcSource(string serverUrl, string token, string hostId)
    {
        _serverUrl = serverUrl.TrimEnd('/');
        _token = token;
        _hostId = hostId;
    }

    /// <summary>
    /// Created in TryConnectAsync and set back to null at the end of EntsorgeAsync, so readers
    /// either check for null or copy the value to a local first.
    /// </summary>
    private HubConnection? _signaling;
    private WebRtcVideoReceiver? _receiver;
    /// <summary>
    /// Read by TryConnectAsync between its awaits, and by SendControl and CanSendInput.
    /// DisposeAsync sets it from another thread, hence volatile.
    /// </summary>
    private volatile bool _disposed;
    // Der Rechner hat gemeldet, dass er keinen Netzweg gefunden hat.
    private volatile bool _gegenseiteGescheitert;

    // Antwort auf eine Zugangsanfrage; im Receive-Loop gesetzt.
    private TaskCompletionSource<string>? _accessAntwort;

    // Antwort auf einen redeem (Kennnummer + PIN); im Receive-Loop gesetzt.
    private TaskCompletionSource<string>? _redeemAntwort;

    // Zählt Eingaben, die über den Vermittlungsdienst gesendet wurden.
    public long UeberVermittlungGesendet;

    /// <summary>
    /// Running total of payload bytes, added with Interlocked.Add and read with Interlocked.Read
    /// for the report. This keeps 64-bit access atomic across threads.
    /// </summary>
    private long _receivedBytes;
    /// <summary>
    /// Cancels both loops started by StartReceptionReports. A new source is created on each start,
    /// and the source is cancelled and disposed in EntsorgeAsync.
    /// </summary>
    private CancellationTokenSource? _reportLoop;

    /// <summary>
    /// Raised from inside the receiver's FrameReceived handler, on whatever thread the receiver
    /// raises it.
    /// </summary>
    public event Action<EncodedFrame>? FrameReceived;
    /// <summary>
    /// The stall monitor and the receiver's Closed handler both check _abrissGemeldet before
    /// setting it and raising this event. A receiver close after a detected stall is therefore not
    /// reported again.
    /// </summary>
    public event Action? Closed;
    /// <summary>
    /// Raised for a "denied" message from the host, and for an HTTP 401 or 403 during connection
    /// setup.
    /// </summary>
    public event Action<string>? Denied;

    /// <summary>
    /// Der Rechner hat selbst bestätigt, dass er die Ansicht beendet hat. Übergeben werden der Grund
    /// und gegebenenfalls das Ende einer Sperre (UTC).
    /// </summary>
    public event Action<string, DateTime?>? VomBesitzerBeendet;

    // Wird an den Empfänger durchgereicht.
    public Func<bool>? LangzeitAktiv { get; set; }

    /// <summary>
    /// Asks the host for a keyframe over the hub, using an empty JSON string as payload. The send
    /// task is discarded and not awaited.
    /// </summary>
    public void FordereVollbild() => _ = SendSafeAsync("keyframe", "\"\"");

    /// <summary>
    /// Bound to the receiver through Verbinde as soon as TryConnectAsync has created it.
    /// </summary>
    public Tonanschluss Ton { get; } = new();
    public void SendControl(string message)
    {
        // After disposal, input is dropped without any notice.
        if (_disposed)
        {
            return;
        }

        // Eingabewahl.Waehle chooses the route from two flags: whether the data channel is open
        // and whether the hub is connected. A result other than the two cases below sends nothing.
        switch (Eingabewahl.Waehle(DatenkanalOffen, _signaling?.State == HubConnectionState.Connected))
        {
            case Eingabeweg.Datenkanal:
                _receiver!.SendControl(message);
                break;
            case Eingabeweg.Vermittlung:
                // Incremented before the send is attempted, so the counter counts attempts, not
                // confirmed deliveries.
                Interlocked.Increment(ref UeberVermittlungGesendet);
                _ = SendSafeAsync("steuerung", message);
                break;
        }
    }

    /// <summary>
    /// Uses the same two flags as SendControl, through Eingabewahl.Steuerbar. Callers can check
    /// this before offering input.
    /// </summary>
    public bool CanSendInput => !_disposed && Eingabewahl.Steuerbar(DatenkanalOffen, _signaling?.State == HubConnectionState.Connected);

    /// <summary>Eingaben laufen über den WebRTC-Datenkanal und nicht blind über den Vermittlungsdienst.</summary>
    public bool DatenkanalOffen => _receiver?.IsControlChannelOpen == true;

    /// <summary>Steuernachrichten des Rechners, über den Datenkanal oder den Vermittlungsdienst.</summary>
    public event Action<string>? ControlMessageReceived;

    /// <summary>Frage des Rechners, ob sich jemand dazuschalten darf; die Antwort geht als "dazu-antwort" zurück.</summary>
    public Func<string, Task<bool>>? DazuFrage { get; set; } = null;

    /// <summary>Welcher Weg das Bild gerade trägt; null, solange noch keine Verbindung steht.</summary>
    public WebRtcVideoReceiver.SelectedPath Netzweg => _receiver?.DescribeSelectedPath();

    /// <summary>Wie viele Bilder verworfen wurden, weil nicht alle Pakete ankamen.</summary>
    public long UnvollstaendigeBilder => _receiver?.UnvollstaendigeBilder ?? 0;

    /// <summary>Empfangsmesswerte des WebRTC-Empfängers.</summary>
    public WebRtcVideoReceiver.Empfangsmesswerte? Empfangsmesswerte => _receiver?.Messwerte();

    /// <summary>Zeit bis zum ersten vollständig empfangenen Bild.</summary>
    public long? ErstesBildMs { get; set; }

    /// <summary>Zusatzwerte des Betrachters für den Empfangsbericht.</summary>
    public Betrachterwerte? Betrachterwerte { get; set; }

    /// <summary>
    /// Formats a duration for the log as whole milliseconds, or a dash when null. For example,
    /// 1523.6 ms gives "1524 ms".
    /// </summary>
    private static string Ms(TimeSpan? t) => t is { } z ? $"{z.TotalMilliseconds:0} ms" : "—";

    // Zeitpunkt der letzten empfangenen Nutzlast.
    private long _letzteNutzlastTick = Environment.TickCount64;

    /// <summary>
    /// Ein Abriss gilt erst, wenn Steuerkanal und ICE lange genug schweigen. Ist der Kanal frei, entscheidet
    /// das ausbleibende Lebenszeichen; sonst die Zeit ohne Bild zusammen mit der ICE-Stille.
    /// </summary>
    internal static bool AbrissErkannt(long msOhneBild, TimeSpan? iceStille, TimeSpan? pulsStille = null, bool kanalBelegt = false, TimeSpan? steuerStille = null)
    {
        // Any control-channel traffic within the last 1.5 s rules out a break, whatever the other
        // values are. A null value does not rule it out.
        if (steuerStille is { } steuer && steuer < AbrissOhnePuls)
        {
            return false;
        }

        // In the same way, ICE activity within the last 6.5 s rules out a break, while a null
        // value lets evaluation continue.
        if (iceStille is { } ice && ice < AbrissOhneIceAntwort)
        {
            return false;
        }

        // With a known heartbeat silence and a free channel, the heartbeat decides. For example,
        // 1600 ms without payload and 1.6 s of heartbeat silence is a break, but 1400 ms without
        // payload is not. ICE silence must already be null or at least 6.5 s to get here.
        if (pulsStille is { } puls && !kanalBelegt)
        {
            return msOhneBild >= AbrissOhnePuls.TotalMilliseconds && puls >= AbrissOhnePuls;
        }

        // Fallback when no heartbeat value is known or the channel is busy. It needs at least 5000
        // ms without payload and a known ICE silence of at least 6.5 s. For example, 5200 ms with
        // 7 s of ICE silence gives true, and 5200 ms with null ICE silence gives false.
        return msOhneBild >= AbrissOhneBildMs && iceStille is { } stille && stille >= AbrissOhneIceAntwort;
    }

    /// <summary>
    /// Called once the receiver reports IsConnected. Starts the break monitor and the per-second
    /// report loop, which share one cancellation token.
    /// </summary>
    private void StartReceptionReports()
    {
        // Resets the last-payload time so that time spent connecting does not count as time
        // without picture.
        Interlocked.Exchange(ref _letzteNutzlastTick, Environment.TickCount64);
        _reportLoop = new CancellationTokenSource();
        var ct = _reportLoop.Token;

        // Überwachung auf Abriss.
        _ = Task.Run(async () =>
        {
            // Ends on cancellation or once a break has been reported, either here or by the
            // receiver's Closed handler.
            while (!ct.IsCancellationRequested && !_abrissGemeldet)
            {
                try
                {
                    // Checks at the receiver's heartbeat interval, WebRtcVideoReceiver.PulsTakt.
                    await Task.Delay(WebRtcVideoReceiver.PulsTakt, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Milliseconds since the last payload. TickCount64 is monotonic, so changes to the
                // wall clock do not distort this value.
                var ohneBild = Environment.TickCount64 - Interlocked.Read(ref _letzteNutzlastTick);
                // Copied to a local because EntsorgeAsync can set _receiver to null between two
                // reads.
                var empfaenger = _receiver;
                if (empfaenger is not null && !_abrissGemeldet
                    && AbrissErkannt(ohneBild, empfaenger.IceStille(), empfaenger.PulsStille(), empfaenger.KanalBelegt, empfaenger.SteuerStille()))
                {
                    Verbindungsprotokoll.Schreibe($"Abriss erkannt: ohne Bild {ohneBild} ms, Lebenszeichen {Ms(empfaenger.PulsStille())}, "
                        + $"ICE {Ms(empfaenger.IceStille())}, Steuerkanal {Ms(empfaenger.SteuerStille())}, belegt {empfaenger.KanalBelegt}.");
                    // Set before Closed is raised, so the receiver's Closed handler and the report
                    // loop both stand down.
                    _abrissGemeldet = true;
                    Closed?.Invoke();
                    return;
                }
            }
        }, ct);

        // Messbericht an den Rechner, jede Sekunde über den Datenkanal.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // No further reports are sent after a break has been reported.
                if (_abrissGemeldet)
                {
                    return;
                }

                // Reports travel only over the open data channel and never over the hub.
                if (_receiver?.IsControlChannelOpen == true)
                {
                    _receiver.SendControl(Empfangsbericht(
                        Interlocked.Read(ref _receivedBytes),
                        _receiver.Messwerte(),
                        ErstesBildMs,
                        this.Betrachterwerte?.Felder(Environment.TickCount64)));
                }
            }
        }, ct);
    }

    /// <summary>
    /// Builds the report JSON by string concatenation. betrachterFelder is inserted verbatim before
    /// the closing brace, so it must be null, empty, or begin with a comma. Example: 1200 bytes, 10
    /// packets, 0 missing, 0 late, 0 dropped, and no first-frame time or extras gives
    /// {"kind":"report","bytes":1200,"pakete":10,"fehlend":0,"nachzuegler":0,"unvollstaendig":0}.
    /// </summary>
    internal static string Empfangsbericht(long empfangeneBytes, WebRtcVideoReceiver.Empfangsmesswerte messwerte, long? erstesBildMs = null, string? betrachterFelder = null)
    {
        var bericht = $"{{\"kind\":\"report\",\"bytes\":{empfangeneBytes},\"pakete\":{messwerte.Pakete},\"fehlend\":{messwerte.FehlendePakete},\"nachzuegler\":{messwerte.Nachzuegler},\"unvollstaendig\":{messwerte.VerworfeneBilder}";
        var erstesBild = erstesBildMs is { } ms ? $",\"erstesBildMs\":{ms}" : "";
        return bericht + erstesBild + betrachterFelder + "}";
    }

    public static readonly TimeSpan AlleWegeFrist = TimeSpan.FromSeconds(6);

    // Frist für die Antwort des Rechners auf das Angebot.
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(15);

    // Frist für die Antwort auf eine Zugangsanfrage oder einen redeem.
    private static readonly TimeSpan AccessTimeout = TimeSpan.FromSeconds(70);
    /// <summary>
    /// The ICE servers used for this connection. They are also sent to the host inside the offer as
    /// IceServer.
    /// </summary>
    private IReadOnlyList<IceServerSetting> _eigeneIceServer = Array.Empty<IceServerSetting>();
    // Frist für jeden Schritt beim Aufräumen.
    internal static readonly TimeSpan AufraeumFrist = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Returns true only once the WebRTC path is connected. On false the instance has been or is
    /// being disposed, so any later call returns false at once. Failures with a reason go to
    /// Failed, and a host refusal goes to Denied.
    /// </summary>
    public async Task<bool> TryConnectAsync(string pin, Func<IAccessChannel, Task<string?>>? zugangFragen = null, CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_disposed)
            {
                return false;
            }

            // The token is escaped into the query string, and HubTuning.Tuned is applied to the
            // built connection before it is used.
            _signaling = HubTuning.Tuned(new HubConnectionBuilder()
                .WithUrl(_serverUrl + "/hub/signaling?access_token=" + Uri.EscapeDataString(_token))
                .Build());

            // RunContinuationsAsynchronously prevents the awaiting connect code from running
            // inline on the SignalR callback that completes the source.
            var answerQuelle = new TaskCompletionSource<SessionDescription>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The single handler for all host messages, registered before StartAsync so that it
            // exists when the first message arrives. Unknown kinds are ignored.
            _signaling.On<string, string>("SignalFromHost", (kind, payload) =>
            {
                Mitschreiben($"← {kind} ({payload.Length} Zeichen)");
                switch (kind)
                {
                    case "answer":
                        // A JSON null answer leaves the source open, so the wait runs into
                        // AnswerTimeout.
                        var answer = JsonSerializer.Deserialize<SessionDescription>(payload);
                        if (answer is not null)
                        {
                            // TrySetResult ignores any second answer.
                            _ = answerQuelle.TrySetResult(answer);
                        }
                        break;
                    case "candidate":
                        var candidate = JsonSerializer.Deserialize<IceCandidate>(payload);
                        // Tunnelkandidaten und aussichtslose Kandidaten werden verworfen.
                        if (candidate is not null
                            && !(TunnelwegeMeiden && candidate.Candidate.Contains(TunnelMerkmal, StringComparison.Ordinal))
                            && !Netzwegfilter.IstAussichtslos(candidate.Candidate))
                        {
                            // Candidates that arrive before the receiver exists are dropped
                            // because _receiver is still null.
                            _receiver?.AddIceCandidate(candidate);
                        }
                        break;
                    case "denied":
                        // Anzeige des Ablehnungsgrundes und Abbruch des Verbindungsaufbaus.
                        var reason = JsonSerializer.Deserialize<string>(payload) ?? Sprachmanager.Text("T.Zugang.Verweigert");
                        Denied?.Invoke(reason);
                        // Cancelling the answer source makes the wait below end with
                        // IsCompletedSuccessfully false. That path disposes the instance without a
                        // Failed message.
                        _ = answerQuelle.TrySetCanceled();
                        break;
                    case "beendet":
                        // Der Rechner hat die Sitzung selbst beendet.
                        (string Grund, DateTime? Sperre) BeendetOrDefault()
                        {
                            try
                            {
                                using var doc = JsonDocument.Parse(payload);
                                var root = doc.RootElement;
                                var grund = root.TryGetProperty("grund", out var g) ? g.GetString() : null;
                                DateTime? bis = root.TryGetProperty("bis", out var b)
                                    && b.ValueKind == JsonValueKind.String
                                    && b.TryGetDateTime(out var d)
                                        ? d.ToUniversalTime()
                                        : null;
                                // A missing grund becomes "Widerrufen". A bis value with an offset
                                // is converted to UTC, and a missing or non-string bis yields no
                                // lock end.
                                return (grund ?? "Widerrufen", bis);
                            }
                            catch (JsonException)
                            {
                                // Unlesbare Meldung: Standardgrund ohne Sperre.
                                return ("Widerrufen", null);
                            }
                        }

                        var beendet = BeendetOrDefault();
                        VomBesitzerBeendet?.Invoke(beendet.Grund, beendet.Sperre);
                        break;
                    case "steuerung":
                        // Host control messages sent over the hub raise the same event as those
                        // received over the data channel.
                        ControlMessageReceived?.Invoke(payload);
                        break;
                    case "netzweg-gescheitert":
                        _gegenseiteGescheitert = true;
                        break;
                    case "access-result":
                        // Completes only if RequestAsync has already created _accessAntwort.
                        // Otherwise the result is dropped.
                        _ = _accessAntwort?.TrySetResult(payload);
                        break;
                    case "dazu-frage":
                        // Der Betrachter antwortet, ob sich jemand dazuschalten darf.
                        if (DazuFrage is { } frage)
                        {
                            string? id = null;
                            string? wer = null;
                            try
                            {
                                // Malformed JSON leaves id null, so the request is dropped without
                                // a reply.
                                using var doc = JsonDocument.Parse(payload);
                                id = doc.RootElement.TryGetProperty("Id", out var i) ? i.GetString() : null;
                                wer = doc.RootElement.TryGetProperty("Wer", out var w) ? w.GetString() : null;
                            }
                            catch (JsonException)
                            {
                            }

                            if (id is not null)
                            {
                                // The callback runs off the hub handler, so the handler returns at
                                // once while the question is still open.
                                _ = Task.Run(async () =>
                                {
                                    bool erlaubt;
                                    try
                                    {
                                        // A missing Wer is passed as an empty string, and an
                                        // exception from the callback counts as a refusal.
                                        erlaubt = await frage(wer ?? "");
                                    }
                                    catch (Exception)
                                    {
                                        erlaubt = false;
                                    }
                                    try
                                    {
                                        // The reply repeats the request Id together with Ja.
                                        // Errors while sending it are swallowed.
                                        _ = await _signaling!.InvokeAsync<bool>("SignalToHost", _hostId, "dazu-antwort",
                                            JsonSerializer.Serialize(new { Id = id, Ja = erlaubt }));
                                    }
                                    catch (Exception)
                                    {
                                    }
                                });
                                break;
                            }
                        }
                        break;
                    case "redeem-result":
                        // Completes only if RedeemAsync has created _redeemAntwort.
                        _ = _redeemAntwort?.TrySetResult(payload);
                        break;
                }
            });

            // Der ICE-Abruf läuft parallel zum Verbindungsaufbau.
            var iceAbruf = FetchIceServersAsync();

            // The handler is already registered at this point, and the ICE fetch runs while the
            // hub connects.
            await _signaling.StartAsync(cancellationToken);

            // The hub is asked whether the host is registered before any WebRTC work starts. A
            // false ends the attempt with a message.
            if (!await _signaling.InvokeAsync<bool>("IsHostReachable", _hostId, cancellationToken))
            {
                Fehlgeschlagen(Sprachmanager.Text("T.Relay.NichtAngemeldet"));
                await DisposeAsync();
                return false;
            }

            // WaitAsync lets cancellation end the wait even though the shared ICE fetch itself
            // takes no token.
            var iceServers = await iceAbruf.WaitAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // DisposeAsync may have run during the awaits, so this is checked again after each
            // long wait below.
            if (_disposed)
            {
                return false;
            }

            _eigeneIceServer = iceServers;

            // The receiver is constructed on the thread pool. Its local candidates are sent to the
            // host through SendCandidateSafeAsync.
            var receiver = await Task.Run(() => new WebRtcVideoReceiver(
                Verbindungsprotokoll.Logger,
                candidate => SendCandidateSafeAsync(candidate),
                iceServers));
            _receiver = receiver;
            // Logs the timing constants and the assembly version for diagnosis.
            Verbindungsprotokoll.Schreibe(Bildstreckenwerte.Diagnose(
                "Verbindung: AntwortSekunden=15 s, IceSekunden=45 s, ZugangSekunden=70 s, AlleWegeSekunden=6 s, AbrissBildMs=5000 ms, AbrissIceMs=6500 ms, AbrissPulsMs=1500 ms",
                typeof(RelayedWebRtcSource).Assembly.GetName().Version,
                $"antwortMs={AnswerTimeout.TotalMilliseconds}; iceMs={IceTimeout.TotalMilliseconds}; zugangMs={AccessTimeout.TotalMilliseconds}; " +
                $"abrissBildMs={AbrissOhneBildMs}; abrissIceMs={AbrissOhneIceAntwort.TotalMilliseconds}; abrissPulsMs={AbrissOhnePuls.TotalMilliseconds}"));
            Ton.Verbinde(receiver);
            // Data-channel control messages are forwarded to the same ControlMessageReceived event
            // as hub messages.
            _receiver.ControlMessageReceived += nachricht => ControlMessageReceived?.Invoke(nachricht);
            // Empfangene Bytes und Zeitpunkt der letzten Nutzlast für den Empfangsbericht und die Abrisserkennung.
            _receiver.NutzlastEingetroffen += n =>
            {
                _ = Interlocked.Add(ref _receivedBytes, n);
                Interlocked.Exchange(ref _letzteNutzlastTick, Environment.TickCount64);
            };
            _receiver.FrameReceived += frame => FrameReceived?.Invoke(frame);
            _receiver.Closed += () =>
            {
                // Skipped when the break monitor has already raised Closed.
                if (_abrissGemeldet)
                {
                    return;
                }
                _abrissGemeldet = true;
                Closed?.Invoke();
            };
            // The receiver's keyframe request goes to the host over the hub, not over the data
            // channel.
            _receiver.KeyframeNeeded += () => _ = SendSafeAsync("keyframe", "\"\"");
            // Evaluated on each call, so a LangzeitAktiv assigned later still takes effect. A null
            // callback counts as false.
            _receiver.LangzeitAktiv = () => LangzeitAktiv?.Invoke() ?? false;
            // Offer creation starts now and runs while zugangFragen may be asking the user, so the
            // question does not lengthen setup time.
            var angebotEntsteht = Task.Run(_receiver.CreateOfferAsync);
            var zugangsPin = pin;
            // zugangFragen can replace the PIN. Returning null aborts and disposes the instance
            // without a Failed message.
            if (zugangFragen is not null)
            {
                var gefragt = await zugangFragen(this).WaitAsync(cancellationToken);
                if (gefragt is null)
                {
                    await DisposeAsync();
                    return false;
                }
                zugangsPin = gefragt;
            }

            var offer = await angebotEntsteht.WaitAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (_disposed)
            {
                return false;
            }

            // The offer JSON carries Sdp, Pin, IceServer and NurRelay. A false from the hub means
            // the offer could not be delivered to the host.
            if (!await _signaling.InvokeAsync<bool>("SignalToHost", _hostId, "offer",
                JsonSerializer.Serialize(new { offer.Sdp, Pin = zugangsPin, IceServer = _eigeneIceServer, NurRelay }), cancellationToken))
            {
                Fehlgeschlagen(Sprachmanager.Text("T.Relay.NichtZugestellt"));
                await DisposeAsync();
                return false;
            }

            // Waits up to 15 s for the answer. On cancellation Task.Delay completes first, and the
            // next line turns that into an exception.
            var warteaufRechner = await Task.WhenAny(answerQuelle.Task, Task.Delay(AnswerTimeout, cancellationToken));
            cancellationToken.ThrowIfCancellationRequested();
            if (warteaufRechner != answerQuelle.Task)
            {
                // The timeout in seconds is formatted without decimals, so 15 s appears as "15".
                Fehlgeschlagen(Sprachmanager.Text("T.Relay.KeineAntwort", AnswerTimeout.TotalSeconds.ToString("0", CultureInfo.CurrentCulture)));
                await DisposeAsync();
                return false;
            }

            // The answer source can end unsuccessfully only through the "denied" case, which has
            // already raised Denied.
            if (!answerQuelle.Task.IsCompletedSuccessfully)
            {
                await DisposeAsync();
                return false;
            }

            var answer = await answerQuelle.Task;

            // Tunnelkandidaten fallen aus der Antwort.
            if (TunnelwegeMeiden)
            {
                // Removes a=candidate lines that contain the tunnel text and keeps every other
                // line. A new record is made with "with" only if at least one line was removed.
                var zeilen = answer.Sdp.Split('\n');
                var gefiltert = zeilen
                    .Where(z => !z.StartsWith("a=candidate", StringComparison.Ordinal)
                                || !z.Contains(TunnelMerkmal, StringComparison.Ordinal))
                    .ToArray();
                if (gefiltert.Length != zeilen.Length)
                {
                    answer = answer with { Sdp = string.Join('\n', gefiltert) };
                }
            }

            _receiver.AcceptAnswer(answer);

            // The deadline is the shorter of WegFrist and IceTimeout. For example, a WegFrist of
            // 10 s gives 10 s, while 60 s or null gives 45 s.
            var fristEnde = DateTimeOffset.UtcNow + (WegFrist is { } e && e < IceTimeout ? e : IceTimeout);
            // Checks the connection state every 200 ms until the deadline.
            while (DateTimeOffset.UtcNow < fristEnde)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_disposed)
                {
                    return false;
                }

                if (_receiver.IsConnected)
                {
                    // Requests a fresh keyframe right after connecting, then starts the monitoring
                    // and reporting loops.
                    await SendSafeAsync("keyframe", "\"\"");
                    StartReceptionReports();
                    return true;
                }

                // Der Rechner hat gemeldet, dass er keinen Weg gefunden hat, oder der Weg ist hier gescheitert.
                if (_gegenseiteGescheitert || _receiver.IsFailed)
                {
                    // Leaves the loop early and reports that no path was found, instead of waiting
                    // for the deadline.
                    break;
                }
                await Task.Delay(200, cancellationToken);
            }

            Fehlgeschlagen(Sprachmanager.Text("T.Relay.KeinNetzweg"));
            await DisposeAsync();
            return false;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation by the caller disposes the instance without raising Failed.
            await DisposeAsync();
            return false;
        }
        catch (Exception exception)
        {
            // A 401 or 403 from the HTTP layer raises Denied. A 401 that
            // Zugangspruefung.PruefeAblehnung confirms for this token then gets the revoked
            // message instead of the generic failure text.
            var httpZugang = exception as HttpRequestException;
            if (httpZugang is not null
                && httpZugang.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                Denied?.Invoke(Sprachmanager.Text("T.Zugang.Verweigert"));
            }
            // Der Vermittlungsdienst weist den Zugang ab.
            if (httpZugang is not null
                && httpZugang.StatusCode is HttpStatusCode.Unauthorized
                && Zugangspruefung.PruefeAblehnung(HttpStatusCode.Unauthorized, _token))
            {
                Fehlgeschlagen(Sprachmanager.Text("T.Meld.Vermittlung.Widerrufen"));
                await DisposeAsync();
                return false;
            }

            // Every other exception is reported with its message text.
            Fehlgeschlagen(Sprachmanager.Text("T.Relay.Fehlgeschlagen", exception.Message));
            await DisposeAsync();
            return false;
        }
    }

    /// <summary>Meldung eines abgebrochenen oder gescheiterten Versuchs an den Aufruf.</summary>
    public event Action<string>? Failed;
    private void Fehlgeschlagen(string grund) => Failed?.Invoke(grund);
    /// <summary>
    /// Passes the server URL and token to the shared IceVorrat.
    /// </summary>
    private Task<IReadOnlyList<IceServerSetting>> FetchIceServersAsync() => HoleIceServerAsync(_serverUrl, _token);

    /// <summary>
    /// The default and upper limit for the path wait after AcceptAnswer.
    /// </summary>
    private static readonly TimeSpan IceTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// One HttpClient shared by all instances, with a 6 s limit on each ICE request.
    /// </summary>
    private static readonly HttpClient IceHttp = new() { Timeout = TimeSpan.FromSeconds(6) };

    /// <summary>Gemeinsamer Vorrat der ICE-Server-Abrufe.</summary>
    internal static readonly IceServerVorrat IceVorrat = new(AbrufenAsync);
    /// <summary>
    /// Static, so all connections share one IceVorrat, which receives AbrufenAsync as its fetch
    /// function.
    /// </summary>
    internal static Task<IReadOnlyList<IceServerSetting>> HoleIceServerAsync(string serverUrl, string token) =>
        IceVorrat.HoleAsync(serverUrl, token);

    /// <summary>
    /// Case-insensitive matching lets lower-case reply names such as "granted" bind to Granted.
    /// </summary>
    private static readonly JsonSerializerOptions JsonLax = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Queries /api/ice at most twice: first as full server settings, then as a plain URL list if
    /// the first attempt fails or yields an empty array. If both fail, an empty list is returned
    /// and no exception escapes.
    /// </summary>
    private static async Task<IReadOnlyList<IceServerSetting>> AbrufenAsync(
        string serverUrl,
        string token)
    {
        // Builds a new request message for each attempt, since an HttpRequestMessage can be sent
        // only once.
        async Task<T?> LeseAsync<T>()
        {
            using var anfrage = new HttpRequestMessage(HttpMethod.Get, serverUrl + "/api/ice");
            // The Authorization header is added only for a non-blank token.
            if (!string.IsNullOrWhiteSpace(token))
            {
                anfrage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            using var antwort = await IceHttp.SendAsync(anfrage);
            // Zugangspruefung.PruefeAblehnung sees the status code before EnsureSuccessStatusCode
            // throws for a non-success code.
            Zugangspruefung.PruefeAblehnung(antwort.StatusCode, token);
            _ = antwort.EnsureSuccessStatusCode();
            return await antwort.Content.ReadFromJsonAsync<T>();
        }

        try
        {
            var zugangsdaten = await LeseAsync<IceServerSetting[]>();
            // A null or empty array falls through to the URL-list attempt.
            if (zugangsdaten is { Length: > 0 })
            {
                return zugangsdaten;
            }
        }
        catch (Exception)
        {
        }

        // Rückfall: dieselbe Antwort als reine URL-Liste.
        try
        {
            return IceServerSetting.FromUrls(await LeseAsync<string[]>());
        }
        catch (Exception)
        {
            // Any failure of the second attempt yields an empty list of ICE servers.
            return Array.Empty<IceServerSetting>();
        }
    }

    /// <summary>
    /// Serializes a local candidate and sends it to the host over the hub as "candidate".
    /// </summary>
    private async Task SendCandidateSafeAsync(IceCandidate candidate)
    {
        await SendSafeAsync("candidate", JsonSerializer.Serialize(candidate));
    }

    /// <summary>
    /// Sends an access request over the hub and waits up to AccessTimeout for "access-result".
    /// </summary>
    public async Task<AccessOutcome> RequestAsync(bool fullSupport, string? hostKennung = null, bool nurZusehen = false, CancellationToken cancellationToken = default, bool dazuschalten = false)
    {
        // Created before sending, so that a fast reply already has a source to complete.
        _accessAntwort = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        // With a host identifier, a stored account credential is looked up and sent as
        // Kontoausweis and KontoausweisSignatur. Otherwise both fields are null.
        Kontoausweisspeicher.Eintrag? bescheid = string.IsNullOrWhiteSpace(hostKennung)
            ? null
            : await Kontoausweisdienst.HoleAsync(hostKennung, cancellationToken);

        // Mit bekannter Rechnerkennung weist sich der Betrachter mit Schlüssel und Signatur aus.
        var zeitpunkt = DateTime.UtcNow;
        // Key, signature and timestamp are sent only with a host identifier. The signature covers
        // the host identifier and the same timestamp sent as NachweisZeitpunktUtc.
        var mitNachweis = !string.IsNullOrWhiteSpace(hostKennung);
        Mitschreiben("→ access");
        await SendSafeAsync("access", JsonSerializer.Serialize(new
        {
            ViewerId = ViewerIdentity.Id,
            ViewerLabel = ViewerIdentity.Label,
            ViewerRueckruf = ViewerIdentity.Rueckruf,
            WantsFullSupport = fullSupport,
            OeffentlicherSchluessel = mitNachweis ? Betrachterschluessel.OeffentlicherSchluessel : null,
            Signatur = mitNachweis ? Betrachterschluessel.Signiere(hostKennung!, zeitpunkt) : null,
            NachweisZeitpunktUtc = mitNachweis ? zeitpunkt : default(DateTime?),
            NurZusehen = nurZusehen,
            Wiederaufnahme,
            Dazuschalten = dazuschalten,
            Kontoausweis = bescheid?.Text,
            KontoausweisSignatur = bescheid?.Signatur,
        }));

        var frage = await WarteAufAntwortAsync(_accessAntwort, cancellationToken);
        if (frage is null)
        {
            // Keine Antwort: der Rechner kennt die Zugangsanfrage nicht (ältere Fassung).
            return new AccessOutcome(false, null, null, Sprachmanager.Text("T.Zugang.AeltereFassung"), NurZusehen: false, GegenprobeVorhanden: false);
        }

        // A JSON null reply gives a null antwort, which means not granted and the default message.
        var antwort = JsonSerializer.Deserialize<ZugangAntwort>(frage, JsonLax);
        // GegenprobeVorhanden is true here because the host did reply.
        return new AccessOutcome(
            antwort?.Granted == true,
            antwort?.RequestId,
            antwort?.Token,
            Gastmeldung(antwort?.Message ?? Sprachmanager.Text("T.Zugang.KeineAntwort")),
            NurZusehen: antwort?.NurZusehen == true,
            GegenprobeVorhanden: true,
            RechteText: antwort?.RechteText,
            Grund: antwort?.Grund,
            GesperrtBisUtc: antwort?.GesperrtBisUtc,
            BelegtVon: antwort?.BelegtVon);
    }

    /// <summary>
    /// Sends the request id and PIN as "redeem" and waits up to AccessTimeout for "redeem-result".
    /// </summary>
    public async Task<AccessOutcome> RedeemAsync(string requestId, string pin, CancellationToken cancellationToken = default)
    {
        // Created before sending, for the same reason as in RequestAsync.
        _redeemAntwort = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Mitschreiben("→ redeem (Anfrage " + requestId + ")");
        await SendSafeAsync("redeem", JsonSerializer.Serialize(new { RequestId = requestId, Pin = pin }));
        var forderung = await WarteAufAntwortAsync(_redeemAntwort, cancellationToken);
        if (forderung is null)
        {
            // On timeout the result keeps requestId but is not granted and has no token.
            return new AccessOutcome(false, requestId, null, Sprachmanager.Text("T.Zugang.PinKeineAntwort"));
        }

        var antwort = JsonSerializer.Deserialize<ZugangAntwort>(forderung, JsonLax);
        return new AccessOutcome(
            antwort?.Granted == true,
            requestId,
            antwort?.Token,
            Gastmeldung(antwort?.Message ?? Sprachmanager.Text("T.Zugang.KeineAntwort")),
            NurZusehen: antwort?.NurZusehen == true,
            RechteText: antwort?.RechteText,
            Grund: antwort?.Grund,
            GesperrtBisUtc: antwort?.GesperrtBisUtc);
    }

    /// <summary>
    /// Schreibt die Signalisierung in eine Datei im Temp-Verzeichnis, wenn die Umgebungsvariable gesetzt ist.
    /// </summary>
    private static void Mitschreiben(string zeile)
    {
        // Active only when the variable is exactly "1".
        if (Environment.GetEnvironmentVariable("ELVAVIK_SIGNALLOG") != "1")
        {
            return;
        }

        try
        {
            // Appends one line with local time to the millisecond. Write errors are swallowed
            // below.
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "elvavik-signale.log"),
                $"{DateTime.Now:HH:mm:ss.fff}  {zeile}{Environment.NewLine}");
        }
        catch
        {
            // Mitschreiben darf nie den Betrieb stoeren.
        }
    }

    /// <summary>
    /// Returns the reply text, or null after AccessTimeout (70 s). Cancellation throws instead of
    /// returning null.
    /// </summary>
    private static async Task<string?> WarteAufAntwortAsync(TaskCompletionSource<string> quelle, CancellationToken cancellationToken)
    {
        var ergebnis = await Task.WhenAny(quelle.Task, Task.Delay(AccessTimeout, cancellationToken));
        cancellationToken.ThrowIfCancellationRequested();
        return ergebnis == quelle.Task ? await quelle.Task : null;
    }

    /// <summary>
    /// If Fremdzugangsmeldung recognizes the host text, it is replaced by the localized text under
    /// "T.Gast.Fehler." plus that key. Otherwise the host text is shown as it is.
    /// </summary>
    private static string Gastmeldung(string text)
        => Fremdzugangsmeldung.Schluessel(text) is { } schluessel
            ? Sprachmanager.Text($"T.Gast.Fehler.{schluessel}")
            : text;

    /// <summary>
    /// Shared by the break monitor, the report loop and the receiver's Closed handler.
    /// EntsorgeAsync reads it to mark the bye message with "abriss".
    /// </summary>
    private volatile bool _abrissGemeldet;
    private readonly object _entsorgungSperre = new();
    /// <summary>
    /// Holds the one teardown task. It is created under _entsorgungSperre, so concurrent calls
    /// cannot start it twice.
    /// </summary>
    private Task? _entsorgung;

    public ValueTask DisposeAsync()
    {
        // Set before the lock, so pending steps of TryConnectAsync and SendControl see it at once.
        _disposed = true;
        lock (_entsorgungSperre)
        {
            // Mehrfache Aufrufe teilen sich dieselbe Entsorgung.
            _entsorgung ??= Task.Run(EntsorgeAsync);
        }
        // Every caller awaits the same teardown task.
        return new ValueTask(_entsorgung);
    }

    /// <summary>
    /// Tears down in a fixed order: stop the loops, say bye to the host, dispose the receiver, then
    /// dispose the hub. Each remote step is limited by AufraeumFrist (2 s) and swallows its own
    /// errors, so a hung step cannot block the next one.
    /// </summary>
    private async Task EntsorgeAsync()
    {
        _disposed = true;
        _reportLoop?.Cancel();
        _reportLoop?.Dispose();
        _reportLoop = null;

        // Abmeldung beim Rechner; nach einem erkannten Abriss mit dem Vermerk "abriss".
        try
        {
            // Bye is sent only while the hub is connected. Its payload is the JSON string "abriss"
            // after a break and an empty string otherwise.
            if (_signaling is { State: HubConnectionState.Connected })
            {
                _ = await _signaling.InvokeAsync<bool>("SignalToHost", _hostId, "bye",
                    _abrissGemeldet ? "\"abriss\"" : "\"\"").WaitAsync(AufraeumFrist);
            }
        }
        catch (Exception)
        {
        }
        if (_receiver is { } transport)
        {
            try
            {
                await EntsorgeTransportAsync(transport, AufraeumFrist);
            }
            catch (Exception)
            {
            }
        }
        if (_signaling is not null)
        {
            try
            {
                await _signaling.DisposeAsync().AsTask().WaitAsync(AufraeumFrist);
            }
            catch (Exception)
            {
            }
        }

        // Cleared last, so properties such as Netzweg and Empfangsmesswerte return null
        // afterwards.
        _receiver = null;
        _signaling = null;
    }

    private static Task EntsorgeTransportAsync(IAsyncDisposable transport, TimeSpan frist)
    {
        // Task.Run keeps any synchronous part of the transport's DisposeAsync outside the caller,
        // so the deadline also applies to it.
        return Task.Run(async () => await transport.DisposeAsync()).WaitAsync(frist);
    }

    /// <summary>
    /// The shape of the access-result and redeem-result payloads. Optional fields keep their
    /// defaults when they are absent.
    /// </summary>
    private sealed record ZugangAntwort(
        bool Granted,
        string? RequestId,
        string? Token,
        string? Message,
        bool NurZusehen = false,
        string? Grund = null,
        string? RechteText = null,
        DateTime? GesperrtBisUtc = null,
        string? BelegtVon = null);
}
