/*
 * Core of the session service. The constructor builds settings, stores and helpers from one data
 * folder, and StarteAsync launches background loops for the relay connection, network status, a
 * one-second protection tick and the device picture. The relay is a SignalR hub: SignalFromViewer
 * feeds VonBetrachter, Kopplungsstand feeds Kopplung, and SignalAsync sends only while the hub is
 * connected. _verbindungen under _schloss is the central shared state; Live() returns snapshots,
 * and Veroeffentliche rebuilds the shield state from _kennung and the live sessions. DisposeAsync
 * cancels _ende first, which stops loops and waits, and then ends every session as interrupted.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ElvaVik.Codec.Abstractions;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Sitzung;
using ElvaVik.Host.Windows;
using Microsoft.AspNetCore.SignalR.Client;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Der Sitzungsdienst des Hosts: hält die Verbindung zur Vermittlung, entscheidet über Zugänge,
/// führt die Sitzungen (Bild, Eingabe, Dateien, Chat, Widerruf) und bedient die örtliche
/// Menüschnittstelle auf 127.0.0.1:5111.
/// </summary>
internal sealed partial class Vermittlungsdienst : IAsyncDisposable
{
    private readonly string _vermittlung;
    private readonly Action<string> _melde;
    private readonly string _ordner;
    /// <summary>
    /// Cancelled in DisposeAsync; loops, waits and hub calls use its token.
    /// </summary>
    private readonly CancellationTokenSource _ende = new();
    /// <summary>
    /// Every relay HTTP request gives up after 20 s.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Guards _verbindungen, _erteilt, _gaeste, _dazu, _kennung and the shield state.
    /// </summary>
    private readonly object _schloss = new();
    /// <summary>Je Verbindung am Hub der Stand des Betrachters.</summary>
    private readonly Dictionary<string, Betrachtersitzung> _verbindungen = new(StringComparer.Ordinal);
    private readonly DesktopFamilienalarm _familienalarm;
    private readonly LinuxSchutzkontext _schutzkontext;
    private readonly DesktopMenuezugang _menuezugang;
    private readonly DesktopNetzlage _netzlage;
    private readonly DesktopGeraetebild _geraetebild = new();
    private HubConnection? _hub;
    /// <summary>
    /// Update guard held from the first accepted offer until the last session ends.
    /// </summary>
    private IDisposable? _wache;
    private Wachhalten? _wach;
    /// <summary>
    /// Id of the current run of sessions; null while no session is live.
    /// </summary>
    private string? _kennung;
    /// <summary>
    /// Fetched from the relay; until it arrives, account cards are not checked and konto stays
    /// null.
    /// </summary>
    private string? _ausweisSchluessel;
    /// <summary>
    /// Last protection state sent to viewers; null before the first report.
    /// </summary>
    private bool? _zuletztGesperrt;

    public Vermittlungsdienst(string vermittlung, Action<string> melde, string? ordner = null, DesktopNetzlage? netzlage = null)
    {
        // A trailing slash is trimmed so the appended paths do not double it.
        _vermittlung = vermittlung.TrimEnd('/');
        _melde = melde;
        // Default data folder under local application data.
        _ordner = ordner ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elvavik");
        // A configured identity source takes precedence over loading or creating an identity.
        Identitaet = Identitaetsquelle?.Invoke() ?? DeviceIdentity.LoadOrCreate(ordner);
        Einstellungen = new DesktopEinstellungen(_ordner, AppContext.BaseDirectory);
        Einstellungen.Lade();
        // The language comes from the settings, so it is set after loading them.
        Hostsprache.Bestimme(Einstellungen.Stand.Sprache);
        Sitzungen = new DesktopSitzungen(Path.Combine(_ordner, "widerrufe.json"), melde: melde);
        Freigaben = new DesktopFreigaben(Path.Combine(_ordner, "freigaben.json"));
        Freigaben.Lade();
        Schutz = new DesktopSchutzengel(Bildschutz.Setze, null);
        _bildschutz = new DesktopBildschutz(() => Bildschutz.Generation);
        // The family alarm gets a factory returning the current session, or null without a run id,
        // and TrenneKennungAsync as its disconnect callback.
        _familienalarm = new DesktopFamilienalarm(_vermittlung, Identitaet.Id, () => Identitaet.Geheimnis,
            () => _kennung is { } k ? new Familienalarmsitzung(k, Konten()) : null, TrenneKennungAsync);
        _schutzkontext = new LinuxSchutzkontext(this);
        // Ownership is changed only when a uid is given; without one the callback reports success.
        _menuezugang = new DesktopMenuezugang(Menueziel, (pfad, uid) => uid is null || Libc.chown(pfad, uid.Value, uid.Value) == 0);
        // The capture factory starts desktop capture for a screen; the second callback moves the
        // input area along with the capture, and frames go to Bildausgabe.
        _aufnahme = new DesktopAufnahmewahl(
            (nummer, ausgabe) => Aufnahme.StarteDesktopAsync(nummer, ausgabe, () => Bildschutz.Generation, melde),
            aufnahme => { if (_eingabe is { } e) e.Bereich = aufnahme?.Desktopbereich; },
            Bildausgabe, melde);
        // Tests geben eine Netzlage ohne Messung vor: die echte Messung spricht eine fremde Messstelle an.
        _netzlage = netzlage ?? DesktopNetzlage.Erzeuge(_ordner);
    }

    /// <summary>Nur im Systemdienst gesetzt: die Identität unter /var/lib/elvavik.</summary>
    public static Func<DeviceIdentity>? Identitaetsquelle { get; set; }

    /// <summary>Das Protokoll des Benutzer-Hosts; die Anzeige liest es ohne Dienst.</summary>
    public static string Protokollpfad => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elvavik", "host.log");

    /// <summary>null, solange die Aktualisierung die Sperre hält; sonst hält die Sitzung sie.</summary>
    public Func<IDisposable?>? Aktualisierungswache { get; init; }
    /// <summary>
    /// Text for a refusal caused by a running update; callers fall back to fixed words when it is
    /// not set.
    /// </summary>
    public Func<string>? Aktualisierungshinweis { get; init; }

    /// <summary>Mit dem Kontonamen, sobald die Vermittlung eine neue Kontozuordnung meldet.</summary>
    public event Action<string>? KontoZugeordnet;
    /// <summary>Jede Chatzeile eines Betrachters.</summary>
    public event Action<string>? ChatEmpfangen;

    public DeviceIdentity Identitaet { get; }
    public DesktopSchutzengel Schutz { get; }
    internal DesktopEinstellungen Einstellungen { get; }
    internal DesktopSitzungen Sitzungen { get; }
    internal DesktopPin Pin { get; } = new();
    internal DesktopFreigaben Freigaben { get; }
    public CancellationToken Lebensende => _ende.Token;
    public Schildstand? AktuellerSchildstand { get; private set; }
    /// <summary>
    /// Takes a fresh snapshot under the lock on every call.
    /// </summary>
    public bool HatSitzung => Live().Length > 0;

    /// <summary>Startet Menüschnittstelle, Vermittlung, Netzlage, Sitzungsprüfung und Gerätebild; wirft nicht.</summary>
    public Task StarteAsync(string geraetename)
    {
        // Each loop is started on the thread pool and not awaited, so StarteAsync returns at once.
        _ = Task.Run(MenueLaufAsync);
        _ = Task.Run(() => VermittlungLaufAsync(geraetename));
        _ = Task.Run(async () =>
        {
            try { await _netzlage.LaufeAsync(() => HatSitzung, SendeAllen, _ende.Token); }
            catch (OperationCanceledException) { }
            catch (Exception e) { _melde("Netzlage: " + e.Message); }
        });
        _ = Task.Run(TaktAsync);
        _ = SendeGeraetebildAsync();
        return Task.CompletedTask;
    }

    /// <summary>Hält die Verbindung zur Vermittlung; Ausfälle werden mit wachsender Pause wiederholt.</summary>
    private async Task VermittlungLaufAsync(string geraetename)
    {
        // Device id and secret travel escaped in the access_token query of the hub URL.
        var zugang = Uri.EscapeDataString($"geraet:{Identitaet.Id}:{Identitaet.Geheimnis}");
        var hub = new HubConnectionBuilder()
            .WithUrl($"{_vermittlung}/hub/signaling?access_token={zugang}&name={Uri.EscapeDataString(geraetename)}")
            .Build();
        // Handlers are registered before the first StartAsync.
        hub.On<string, string, string>("SignalFromViewer", VonBetrachter);
        hub.On<string>("Kopplungsstand", Kopplung);
        _hub = hub;
        // Backoff doubles after each failure up to 30 s: 1, 2, 4, 8, 16 and then 30 s; a
        // successful start resets it to 1 s.
        var pause = TimeSpan.FromSeconds(1);
        var gemeldet = false;
        while (!_ende.IsCancellationRequested)
        {
            // The loop starts the hub only when it is disconnected; otherwise it just sleeps for
            // the current pause.
            if (hub.State == HubConnectionState.Disconnected)
            {
                try
                {
                    await hub.StartAsync(_ende.Token);
                    _melde("Vermittlung verbunden.");
                    (pause, gemeldet) = (TimeSpan.FromSeconds(1), false);
                }
                catch (Exception e) when (!_ende.IsCancellationRequested)
                {
                    // Only the first failure of a series is logged.
                    if (!gemeldet) _melde("Vermittlung nicht erreichbar: " + e.Message);
                    (pause, gemeldet) = (TimeSpan.FromSeconds(Math.Min(pause.TotalSeconds * 2, 30)), true);
                }
            }
            // Retried on each round until the card key is obtained.
            if (_ausweisSchluessel is null) await HoleAusweisschluesselAsync();
            try { await Task.Delay(pause, _ende.Token); }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>Der Schlüssel, mit dem die Vermittlung Kontoausweise unterschreibt.</summary>
    private async Task HoleAusweisschluesselAsync()
    {
        try
        {
            var antwort = await _http.GetFromJsonAsync<JsonElement>(_vermittlung + "/api/kontoausweis/schluessel", _ende.Token);
            // A missing property raises KeyNotFoundException and a wrong value kind raises
            // InvalidOperationException; both are caught, leaving the key unset.
            _ausweisSchluessel = antwort.GetProperty("schluessel").GetString();
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException
            or KeyNotFoundException or InvalidOperationException) { }
    }

    /// <summary>Die Vermittlung meldet die Kontozuordnungen des Geräts; neue Konten lösen das Ereignis aus.</summary>
    private void Kopplung(string nutzlast)
    {
        try
        {
            var neu = JsonSerializer.Deserialize<Kopplungsstand>(nutzlast);
            var alt = Identitaet.LiesKopplungsstand();
            // Only a strictly newer generation is stored: with a stored generation of 3, an
            // incoming 3 is ignored and 4 is taken.
            if (neu is null || neu.Generation <= (alt?.Generation ?? 0)) return;
            Identitaet.SchreibeKopplungsstand(neu);
            // The event fires only for accounts absent from the old state.
            foreach (var k in neu.Konten.Where(k => alt?.Konten.Any(a => a.Konto == k.Konto) != true))
                KontoZugeordnet?.Invoke(k.Konto);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            _melde("Kopplungsstand nicht übernommen: " + e.Message);
        }
    }

    /// <summary>Jede Sekunde: Sitzung des Desktopnutzers prüfen und Schutzwechsel an die Betrachter melden.</summary>
    private async Task TaktAsync()
    {
        using var takt = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await takt.WaitForNextTickAsync(_ende.Token))
            {
                // Checks the desktop user's session on every tick.
                _schutzkontext.Pruefe();
                var gesperrt = Schutz.Stand.Gesperrt;
                // Reports only while a session is live and the state differs from the last one
                // sent.
                if (HatSitzung && gesperrt != _zuletztGesperrt)
                {
                    _zuletztGesperrt = gesperrt;
                    SendeAllen(Schutzmeldung());
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private string Schutzmeldung() => JsonSerializer.Serialize(new
    {
        kind = "schutz-status",
        schutz = Schutzstatus.Text(new Schutzmeldung(Schutz.Stand.Gesperrt)),
    });

    private async Task<bool> SignalAsync(string verbindung, string art, string nutzlast)
    {
        // Without a connected hub nothing is attempted and false is returned.
        if (_hub is not { State: HubConnectionState.Connected } hub) return false;
        try
        {
            return await hub.InvokeAsync<bool>("SignalToViewer", verbindung, art, nutzlast, _ende.Token);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _melde($"Signal {art} nicht zugestellt: {e.Message}");
            return false;
        }
    }

    private Betrachtersitzung[] Live()
    {
        // Copies under the lock so callers can iterate without holding it.
        lock (_schloss) return _verbindungen.Values.Where(s => s.Live).ToArray();
    }

    /// <summary>
    /// Distinct account names of the live sessions; sessions without an account are skipped.
    /// </summary>
    private string[] Konten() => Live().Select(s => s.Zugang?.Konto).OfType<string>().Distinct().ToArray();

    /// <summary>Neuer Schildstand mit den Helfern aller laufenden Sitzungen; null ohne Sitzung.</summary>
    private void Veroeffentliche()
    {
        lock (_schloss)
        {
            // Without a run id the shield state is null; Live() takes the same lock again, which
            // Monitor allows on the same thread.
            AktuellerSchildstand = _kennung is null ? null
                : new Schildstand(_kennung, Live().Select(s => s.Zugang!.Kontakt).ToArray());
        }
    }

    /// <summary>
    /// Reports the current run with its accounts as still running.
    /// </summary>
    public Task<string> AlarmiereSchutzengelAsync(string kennung) =>
        _familienalarm.MeldeAsync(new Familienalarmsitzung(kennung, Konten()), beendet: false);

    /// <summary>Meldet Missbrauch durch ein Konto; sperrt es hier, wenn die Vermittlung es gesperrt hat.</summary>
    public async Task<Missbrauchsantwort> MissbrauchMeldenAsync(long konto, string meldeId, CancellationToken ct)
    {
        using var antwort = await _http.PostAsJsonAsync(_vermittlung + "/api/missbrauch",
            new { host = Identitaet.Id, secret = Identitaet.Geheimnis, konto, id = meldeId }, ct);
        // An HTTP error status throws; an empty body becomes a not-blocked error answer.
        antwort.EnsureSuccessStatusCode();
        var ergebnis = await antwort.Content.ReadFromJsonAsync<Missbrauchsantwort>(ct) ?? new Missbrauchsantwort(false, "fehler", false);
        // The numeric account id is looked up in the coupling state, and the account is blocked
        // locally only when the relay blocked it and the lookup succeeds.
        if (ergebnis.Gesperrt && Identitaet.LiesKopplungsstand()?.Konten.FirstOrDefault(k => k.Id == konto) is { } zugang)
            Sitzungen.SperreKonto(zugang.Konto);
        return ergebnis;
    }

    /// <summary>
    /// Trennt die Sitzungen, alle oder die eines Betrachters. <paramref name="widerrufen"/>: die
    /// Freigaben enden und der Betrachter bleibt draußen; <paramref name="notbremse"/>: auch die
    /// Familienalarm-Sitzung wird als beendet gemeldet. Fängt alles selbst.
    /// </summary>
    public async Task TrenneAlleAsync(string? nurBetrachter, bool widerrufen, bool notbremse)
    {
        try
        {
            // Run id and accounts are taken before ending the sessions, because BeendeAsync clears
            // _kennung after the last one.
            var betroffen = Live().Where(s => nurBetrachter is null || s.Betrachter == nurBetrachter).ToArray();
            var (kennung, konten) = (_kennung, Konten());
            if (widerrufen)
            {
                // Sitzungen.Trenne returns an end time per key, used in the beendet messages.
                var bis = Sitzungen.Trenne(betroffen.Select(s => s.Zugang!).ToArray(), nurBetrachter);
                // Removes releases that match either the named viewer or the key of an affected
                // session.
                foreach (var f in Freigaben.Liste().Where(f => f.Betrachter == nurBetrachter || betroffen.Any(s => s.Zugang!.Schluessel == f.Schluessel)))
                    Freigaben.Entferne(f.Schluessel);
                foreach (var s in betroffen)
                    await SignalAsync(s.Verbindung, "beendet", JsonSerializer.Serialize(new
                    {
                        grund = "Widerrufen",
                        bis = bis.GetValueOrDefault(s.Zugang!.Schluessel)?.ToString("O"),
                    }));
            }
            if (notbremse && kennung is not null)
                await _familienalarm.MeldeAsync(new Familienalarmsitzung(kennung, konten), beendet: true);
            // Affected sessions end in order, not as interrupted.
            foreach (var s in betroffen) await BeendeAsync(s, abriss: false);
        }
        catch (Exception e)
        {
            _melde("Trennen fehlgeschlagen: " + e.Message);
        }
    }

    /// <summary>Familienalarm: die Sitzungen dieser Kennung enden; true, wenn es welche gab.</summary>
    private async Task<bool> TrenneKennungAsync(string kennung)
    {
        // Acts only when the id is the current run's and a session is live.
        if (kennung != _kennung || !HatSitzung) return false;
        await TrenneAlleAsync(null, true, false);
        return true;
    }

    /// <summary>Eine Anfrage des Schilds: "trennen", "notbremse" oder "klein".</summary>
    internal async Task<bool> SchildAnfrageAsync(string aktion)
    {
        switch (aktion)
        {
            case "trennen":
                await TrenneAlleAsync(null, true, false);
                return true;
            case "notbremse":
                await TrenneAlleAsync(null, true, true);
                return true;
            case "klein":
                // Klein nur, wenn niemand aus der Ferne Maus und Tastatur führt.
                return !Live().Any(s => s.Rechte.Eingabe);
            default:
                return false;
        }
    }

    /// <summary>Eine Chatzeile des Nutzers vor Ort an alle Betrachter, solange Kennung und Zuständigkeit gelten.</summary>
    public bool SendeChat(string text, string kennung, Func<bool> nochZustaendig)
    {
        // A chat line for an outdated run id is rejected.
        if (kennung != AktuellerSchildstand?.Kennung) return false;
        var json = JsonSerializer.Serialize(new { kind = "chat", text, tag = Guid.NewGuid().ToString("N") });
        var gesendet = false;
        foreach (var s in Live())
            if (nochZustaendig() && Sende(s, json)) gesendet = true;
        return gesendet;
    }

    /// <summary>Beendet alle Sitzungen ohne "beendet", damit der Betrachter es nach einem Neustart wieder versucht.</summary>
    public async ValueTask DisposeAsync()
    {
        // A second dispose returns here.
        if (_ende.IsCancellationRequested) return;
        // Cancelling first ends the waits in access, join questions and offers before the sessions
        // are torn down.
        _ende.Cancel();
        Betrachtersitzung[] alle;
        lock (_schloss) alle = _verbindungen.Values.ToArray();
        foreach (var s in alle) await BeendeAsync(s, abriss: true);
        _hoerer?.Close();
        if (_hub is not null) await _hub.DisposeAsync();
        _menuezugang.Dispose();
        await _familienalarm.DisposeAsync();
        Pin.Verwerfe();
        _http.Dispose();
    }
}
