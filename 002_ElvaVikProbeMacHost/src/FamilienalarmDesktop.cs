/*
 * Reports SOS sessions to a device service over HTTPS and runs PruefeAsync in the background every
 * three seconds while the object lives. MeldeAsync keeps at most four open observations keyed by
 * Kennung, posts each report to "api/familie/host/alarm", and drops an observation once a
 * finishing report gets an AlarmId back. A one-slot semaphore serialises every send and every
 * change to that dictionary: an ordinary report that finds the slot taken gives up, but one
 * finishing report may wait. DisposeAsync stops the loop, takes the slot, sends every still-open
 * session as ended to "stand" and then frees the client.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Aktuelle Beobachtung einer zusammenhängenden SOS-Sitzung.
/// </summary>
internal sealed record Familienalarmsitzung(
    string Kennung,
    string[] Verbunden);

/// <summary>
/// Meldet SOS-Sitzungen an den Gerätedienst und beobachtet offene Sitzungen
/// nebenläufig bis zu ihrem bestätigten Ende.
/// </summary>
internal sealed partial class DesktopFamilienalarm : IAsyncDisposable
{
    private readonly HttpClient _http;
    private readonly string _host;
    private readonly Func<string?> _geheimnis;
    private readonly Func<Familienalarmsitzung?> _aktuell;
    private readonly Func<string, Task<bool>> _trennen;
    private readonly Func<DateTimeOffset> _uhr;
    private readonly Task _beobachter;
    /// <summary>
    /// True only when adresse forms an absolute https URI; when false, every report returns
    /// "fehler" and no request is sent.
    /// </summary>
    private readonly bool _aktiv;
    /// <summary>
    /// _beendet is set to 1 once, by DisposeAsync; _notbremseWartet is 1 while a finishing report
    /// waits for the slot, so there is at most one such waiter.
    /// </summary>
    private int _beendet, _notbremseWartet;
    private readonly Dictionary<string, Beobachtung> _offen = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _senden = new(1, 1);
    private readonly CancellationTokenSource _ende = new();

    internal DesktopFamilienalarm(
        string adresse,
        string host,
        Func<string?> geheimnis,
        Func<Familienalarmsitzung?> aktuell,
        Func<string, Task<bool>> trennen,
        HttpMessageHandler? leitung = null,
        bool beobachten = true,
        Func<DateTimeOffset>? uhr = null)
    {
        _host = host;
        _geheimnis = geheimnis;
        _aktuell = aktuell;
        _trennen = trennen;
        _uhr = uhr ?? (() => DateTimeOffset.UtcNow);
        // The trailing "/" makes relative paths extend the base instead of replacing its last
        // segment, so a base ending in /dienst becomes /dienst/.
        _aktiv = Uri.TryCreate(adresse.TrimEnd('/') + "/", UriKind.Absolute, out var basis)
            && basis.Scheme == Uri.UriSchemeHttps;
        _http = leitung is null
            ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            : new HttpClient(leitung);
        _http.BaseAddress = _aktiv ? basis : null;
        _http.Timeout = TimeSpan.FromSeconds(10);
        _http.MaxResponseContentBufferSize = 16 * 1024;
        // With beobachten false, _beobachter is already complete, so DisposeAsync does not wait
        // for a loop.
        _beobachter = beobachten ? BeobachteAsync() : Task.CompletedTask;
    }

    internal async Task<string> MeldeAsync(Familienalarmsitzung sitzung, bool beendet)
    {
        // Kennung must be a 32-hex-digit Guid without hyphens ("N" format).
        if (!_aktiv || Volatile.Read(ref _beendet) != 0
            || !Guid.TryParseExact(sitzung.Kennung, "N", out _))
            return "fehler";
        var wartet = false;
        if (!await _senden.WaitAsync(0).ConfigureAwait(false))
        {
            // Only a finishing report may wait, and CompareExchange gives the single waiting place
            // to one caller; a second concurrent finishing report gets "fehler".
            if (!beendet || Interlocked.CompareExchange(ref _notbremseWartet, 1, 0) != 0)
                return "fehler";
            wartet = true;
            try { await _senden.WaitAsync(_ende.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                Interlocked.Exchange(ref _notbremseWartet, 0);
                return "fehler";
            }
        }
        try
        {
            // Checked again under the lock, because disposal may have begun while this call was
            // waiting.
            if (Volatile.Read(ref _beendet) != 0)
                return "fehler";
            if (!_offen.TryGetValue(sitzung.Kennung, out var beobachtung))
            {
                // A fifth distinct Kennung is refused, but a Kennung that is already known still
                // passes.
                if (_offen.Count >= 4)
                    return "fehler";
                // The first report fixes the account list, because later reports for the same
                // Kennung reuse the stored Sitzung and ignore their own Verbunden.
                beobachtung = new(sitzung with { Verbunden = Konten(sitzung.Verbunden) }, _uhr());
                _offen.Add(sitzung.Kennung, beobachtung);
            }
            // The |= keeps the ended flag set, so a later non-finishing report still sends beendet
            // as true.
            beobachtung.Beendet |= beendet;
            var antwort = await SendeAsync(beobachtung.Sitzung, beobachtung.Beendet, true, _ende.Token)
                .ConfigureAwait(false);
            // Without an AlarmId the ended session stays open and is sent again at disposal.
            if (beobachtung.Beendet && antwort?.AlarmId is not null)
                _offen.Remove(beobachtung.Sitzung.Kennung);
            // For example, an AlarmId with Mailstand "teilweise" returns "teilweise", and a
            // missing answer returns "fehler".
            return antwort?.AlarmId is null ? "fehler" : Mailstand(antwort.Mailstand);
        }
        finally
        {
            _senden.Release();
            if (wartet) Interlocked.Exchange(ref _notbremseWartet, 0);
        }
    }

    /// <summary>
    /// For example, ["a"," ","a","b"] gives ["a","b"]: blank entries and exact duplicates are
    /// dropped, and at most the first 16 are kept.
    /// </summary>
    internal static string[] Konten(IEnumerable<string> konten)
        => konten.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k)
            .Distinct(StringComparer.Ordinal).Take(16).ToArray();

    internal static string Mailstand(string stand)
        => stand is "gesendet" or "teilweise" ? stand : "fehler";

    /// <summary>
    /// Returns null instead of throwing when there is no secret, the status is not a success, or a
    /// listed network, timeout, cancellation or JSON failure occurs.
    /// </summary>
    private async Task<FamilienHostantwort?> SendeAsync(
        Familienalarmsitzung sitzung, bool beendet, bool neu, CancellationToken ct)
    {
        try
        {
            var bearer = _aktiv ? _geheimnis() : null;
            if (string.IsNullOrEmpty(bearer))
                return null;
            using var antwort = await _http.PostAsJsonAsync(
                    "api/familie/host/" + (neu ? "alarm" : "stand"),
                    new FamilienHostwunsch(_host, bearer, sitzung.Kennung, beendet, sitzung.Verbunden),
                    ct)
                .ConfigureAwait(false);
            return antwort.IsSuccessStatusCode
                ? await antwort.Content.ReadFromJsonAsync<FamilienHostantwort>(ct).ConfigureAwait(false)
                : null;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or OperationCanceledException or JsonException
            or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private async Task BeobachteAsync()
    {
        using var takt = new PeriodicTimer(TimeSpan.FromSeconds(3));
        try
        {
            while (await takt.WaitForNextTickAsync(_ende.Token).ConfigureAwait(false))
                await PruefeAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_ende.IsCancellationRequested)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange ensures that disposal runs only once.
        if (Interlocked.Exchange(ref _beendet, 1) != 0) return;
        // Cancelling first ends the loop and wakes a waiting finishing report; taking the slot
        // afterwards waits for any running MeldeAsync.
        _ende.Cancel();
        await _beobachter.ConfigureAwait(false);
        await _senden.WaitAsync().ConfigureAwait(false);
        try
        {
            using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // The remaining sessions are sent in parallel under one shared three-second deadline,
            // and the list is cleared whatever the results.
            await Task.WhenAll(_offen.Values.Select(v => SendeAsync(v.Sitzung, true, false, frist.Token)))
                .ConfigureAwait(false);
            _offen.Clear();
        }
        finally
        {
            _senden.Release();
            _http.Dispose();
            _ende.Dispose();
        }
    }

    private sealed class Beobachtung(Familienalarmsitzung sitzung, DateTimeOffset seit)
    {
        internal readonly Familienalarmsitzung Sitzung = sitzung;
        internal readonly DateTimeOffset Seit = seit;
        internal bool Beendet;
        internal int Endversuche;
    }
}
