/*
 * Measures HTTPS throughput against a public speed-test endpoint, download first and then upload,
 * and packs each direction's status, Mbit value, byte count and timings into records. MissAsync
 * checks the limits and takes a single-slot semaphore without waiting. It then runs RichtungAsync
 * for the download and, unless cancelled, for the upload. Each direction sends or reads a 64 KiB
 * warm-up block before its clock starts, and a download may stop early at its deadline with a
 * partial result. A static counter, bumped on network address changes, lets callers stamp a
 * measurement and later discard it if the network changed.
 */
using System.Net.NetworkInformation;

namespace ElvaVik.Shell.Windows;

public sealed record Durchsatzrichtung(
    string Status,
    double? Mbit = null,
    long Bytes = 0,
    double Sekunden = 0,
    double? GesamtSekunden = null)
{
    /// <summary>
    /// Gives a lower bound only for "zu-kurz" runs that counted bytes but timed less than 0.3 s,
    /// and whose whole request took at least that timed span. It divides by the total request time,
    /// floored at 0.3 s, so the figure understates the rate.
    /// </summary>
    public double? Untergrenze()
    {
        if (Status == "zu-kurz" && Bytes > 0 && double.IsFinite(Sekunden)
                                             && Sekunden >= 0 && Sekunden < 0.300
                                             && GesamtSekunden is > 0 and var gesamt
                                             && double.IsFinite(gesamt)
                                             && gesamt >= Sekunden)
        {
            // Truncates down to 0.1 Mbit. Example: 1,000,000 bytes with gesamt 0.7 s gives
            // 8,000,000 / 0.7 ≈ 11,428,571 bit/s, then 114.28, floor 114, and 11.4.
            var wert = Math.Floor(Bytes * 8d / Math.Max(0.300, gesamt) / 100_000) / 10;
            return wert > 0 && double.IsFinite(wert) ? wert : null;
        }
        return null;
    }
}
public sealed record Durchsatzmessung(DateTimeOffset BeginnUtc, DateTimeOffset EndeUtc,
    string Ziel, Durchsatzrichtung Download, Durchsatzrichtung Upload)
{
    /// <summary>
    /// Stale if it ended more than 15 minutes before jetzt, or if its end lies more than one minute
    /// after jetzt.
    /// </summary>
    public bool Veraltet(DateTimeOffset jetzt) =>
        jetzt - EndeUtc > TimeSpan.FromMinutes(15) || EndeUtc > jetzt + TimeSpan.FromMinutes(1);
}
public sealed record Durchsatzgrenzen(int DownloadBytes, int UploadBytes, TimeSpan Frist)
{
    /// <summary>
    /// Byte counts include the warm-up block. MissAsync rejects values above these Normal figures,
    /// so Normal is also the upper bound.
    /// </summary>
    public static Durchsatzgrenzen Normal { get; } = new(
        16_000_000, 8_000_000, TimeSpan.FromSeconds(8));
    public static Durchsatzgrenzen Mobil { get; } = new(
        2_000_000, 1_000_000, TimeSpan.FromSeconds(8));
}

/// HTTPS-Durchsatzmessung gegen Cloudflare Speed Test.
/// `GET /__down?bytes=N` und `POST /__up`; nach einem 64-KiB-Aufwärmblock läuft die
/// Stoppuhr, je Richtung begrenzt eine Frist (höchstens 8 s) die Dauer. Ein Lauf,
/// kein Wiederholen, kein Fallback-Ziel. Ergebnis:
/// Mbit = round(bytes × 8 / dauer s / 1e6, 1) ab ≥ 0,3 s; Deckel 16/8 MB (Download/Upload).
public sealed class HttpsDurchsatzprobe
{
    public const int AufwaermBytes = 65_536;
    public const double MindestSekunden = 0.300;
    public const string Messziel = "speed.cloudflare.com";

    private const string Endpunkt = "https://" + Messziel;

    private readonly HttpClient _http;

    /// Parallele Läufe würden ihre Mbit-Werte gegenseitig stören.
    private readonly SemaphoreSlim _platz = new(1, 1);

    private readonly TimeProvider _uhr;

    /// Netzstand, den der Aufrufer stempeln lässt, um eine Messung zu verwerfen,
    /// deren Bitrate für ein anderes Netz gilt.
    private static long _netzstand;
    /// <summary>
    /// Read atomically because the address-change handler increments the counter from another
    /// thread.
    /// </summary>
    public static long Netzstand => Interlocked.Read(ref _netzstand);

    /// Der eine Client für alle Läufe: keine Weiterleitungen, keine Cookies,
    /// keine Dekompression.
    public static HttpsDurchsatzprobe Gemeinsam { get; } = new(new HttpClient(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = System.Net.DecompressionMethods.None,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        UseCookies = false
    }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan });

    public HttpsDurchsatzprobe(HttpClient client, TimeProvider? uhr = null)
    {
        _http = client;
        _uhr = uhr ?? TimeProvider.System;
    }

    static HttpsDurchsatzprobe()
    {
        // The static constructor registers this once per process, and every address change
        // increments the counter.
        NetworkChange.NetworkAddressChanged += (_, _) =>
            Interlocked.Increment(ref _netzstand);
    }

    /// <summary>
    /// Returns null for zero or negative bytes, spans under 0.3 s, or non-finite seconds. Example:
    /// 8,000,000 bytes in 2.5 s gives 64,000,000 / 2.5 / 1e6 = 25.6.
    /// </summary>
    public static double? Mbit(long bytes, TimeSpan dauer) =>
        bytes > 0 && dauer.TotalSeconds >= MindestSekunden && double.IsFinite(dauer.TotalSeconds)
            ? Math.Round(bytes * 8d / dauer.TotalSeconds / 1_000_000, 1)
            : null;

    /// `null`: ein anderer Lauf ist noch aktiv (kein zweiter paralleler HTTP-Lauf);
    /// sonst die Messung oder eine gekappte Teilmessung.
    public async Task<Durchsatzmessung?> MissAsync(
        Durchsatzgrenzen grenzen, CancellationToken ct = default)
    {
        // Each byte limit must exceed the warm-up block so that some bytes are timed, and the
        // deadline must lie in (0, 8 s].
        if (grenzen.DownloadBytes <= AufwaermBytes
            || grenzen.DownloadBytes > 16_000_000
            || grenzen.UploadBytes <= AufwaermBytes
            || grenzen.UploadBytes > 8_000_000
            || grenzen.Frist <= TimeSpan.Zero || grenzen.Frist > TimeSpan.FromSeconds(8))
        {
            throw new ArgumentOutOfRangeException(nameof(grenzen));
        }

        // A zero timeout returns at once. While another run holds the slot, a caller gets null
        // instead of queueing.
        if (!await _platz.WaitAsync(0, ct).ConfigureAwait(false)) return null;
        try
        {
            var beginn = _uhr.GetUtcNow();
            var down = await RichtungAsync(false, grenzen.DownloadBytes, grenzen.Frist, ct)
                .ConfigureAwait(false);
            // If the caller cancelled during the download, the upload is not started.
            var up = ct.IsCancellationRequested
                ? new Durchsatzrichtung("abgebrochen")
                : await RichtungAsync(true, grenzen.UploadBytes, grenzen.Frist, ct)
                    .ConfigureAwait(false);
            // The end time is taken after both directions have finished.
            return new Durchsatzmessung(beginn, _uhr.GetUtcNow(), Messziel, down, up);
        }
        finally { _platz.Release(); }
    }

    private async Task<Durchsatzrichtung> RichtungAsync(
        bool upload, int bytes, TimeSpan frist, CancellationToken ct)
    {
        // Fires on caller cancellation or when the deadline passes. The deadline covers the whole
        // request, including connect and headers.
        using var abbruch = CancellationTokenSource.CreateLinkedTokenSource(ct);
        abbruch.CancelAfter(frist);
        var token = abbruch.Token;
        // Start of the whole request. It feeds the total time that Untergrenze uses.
        var anfragestart = _uhr.GetTimestamp();
        try
        {
            if (upload)
            {
                using var inhalt = new Messinhalt(bytes, _uhr);
                using var anfrage = new HttpRequestMessage(
                    HttpMethod.Post, Endpunkt + "/__up") { Content = inhalt };
                using var antwort = await _http.SendAsync(
                    anfrage, HttpCompletionOption.ResponseHeadersRead, token)
                    .ConfigureAwait(false);
                antwort.EnsureSuccessStatusCode();
                // Uses the count and duration that Messinhalt recorded. A deadline hit during
                // upload lands in the outer catch as "fehler", with no partial result.
                return Ergebnis(inhalt.GemessenBytes, inhalt.Dauer,
                    _uhr.GetElapsedTime(anfragestart));
            }

            using var antwort2 = await _http.GetAsync(
                Endpunkt + "/__down?bytes=" + bytes,
                HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            antwort2.EnsureSuccessStatusCode();
            await using var strom = await antwort2.Content.ReadAsStreamAsync(token)
                .ConfigureAwait(false);
            var puffer = new byte[AufwaermBytes];
            var rest = bytes;
            // A stream shorter than the warm-up block throws and ends as "fehler", as does a
            // deadline hit here.
            await strom.ReadExactlyAsync(puffer, token).ConfigureAwait(false);
            rest -= puffer.Length;
            var start = _uhr.GetTimestamp();
            // The filter below swallows only the deadline during the timed loop, so the bytes read
            // so far still count. Caller cancellation propagates.
            try
            {
                while (rest > 0)
                {
                    var n = await strom.ReadAsync(
                        puffer.AsMemory(0, Math.Min(rest, puffer.Length)), token)
                        .ConfigureAwait(false);
                    if (n == 0) throw new EndOfStreamException();
                    rest -= n;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested
                                                     && abbruch.IsCancellationRequested)
            {
                // Frist erreicht – bis hierher gezählte Bytes / verstrichene Zeit werten.
            }
            // Bytes read after the warm-up. Example: a limit of 16,000,000 with 3,000,000 left
            // gives 12,934,464.
            return Ergebnis(bytes - AufwaermBytes - rest,
                _uhr.GetElapsedTime(start), _uhr.GetElapsedTime(anfragestart));
        }
        catch (OperationCanceledException)
        {
            // Abbruch von außen, oder die Frist lief ohne verwertbare Teilmessung ab.
            return new Durchsatzrichtung(ct.IsCancellationRequested ? "abgebrochen" : "fehler");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException)
        {
            return new Durchsatzrichtung("fehler");
        }
    }

    /// <summary>
    /// "fehler" when nothing was counted, "zu-kurz" when the span is under 0.3 s, otherwise
    /// "gemessen".
    /// </summary>
    private static Durchsatzrichtung Ergebnis(long bytes, TimeSpan dauer, TimeSpan gesamt) =>
        new(bytes <= 0 ? "fehler" : Mbit(bytes, dauer) is null ? "zu-kurz" : "gemessen",
            Mbit(bytes, dauer), bytes, dauer.TotalSeconds, gesamt.TotalSeconds);

    /// <summary>
    /// Request body of zero bytes. It writes the warm-up block untimed, then times the rest;
    /// MissAsync reads its properties after SendAsync returns.
    /// </summary>
    private sealed class Messinhalt(int bytes, TimeProvider uhr) : HttpContent
    {
        public long GemessenBytes { get; private set; }
        public TimeSpan Dauer { get; private set; }

        /// <summary>
        /// Declaring the length up front lets the request carry a Content-Length instead of chunked
        /// encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = bytes;
            return true;
        }

        /// <summary>
        /// The overload without a token delegates with CancellationToken.None.
        /// </summary>
        protected override Task SerializeToStreamAsync(System.IO.Stream stream,
            System.Net.TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(
            System.IO.Stream stream, System.Net.TransportContext? context, CancellationToken ct)
        {
            var puffer = new byte[AufwaermBytes];
            await stream.WriteAsync(puffer, ct).ConfigureAwait(false);
            var start = uhr.GetTimestamp();
            var rest = bytes - AufwaermBytes;
            while (rest > 0)
            {
                var n = Math.Min(rest, puffer.Length);
                await stream.WriteAsync(puffer.AsMemory(0, n), ct).ConfigureAwait(false);
                GemessenBytes += n;
                rest -= n;
            }
            // Flushes before stopping the clock so buffered bytes count toward the duration.
            await stream.FlushAsync(ct).ConfigureAwait(false);
            Dauer = uhr.GetElapsedTime(start);
        }
    }
}
