/*
 * Captures all screens as one combined frame and encodes it as H.264 with OpenH264 on a
 * long-running loop. StarteAsync picks a DRM source when Aufnahme.Drm is set and an X11 source
 * otherwise, and builds the combined layout from that source's areas. It then makes sure the
 * OpenH264 library is available and starts LaufeAsync. Each pass of the loop reads into one buffer
 * and encodes only when something requires a frame. The instance owns the source, and StoppeAsync
 * releases it after the loop has ended.
 */
using System.Diagnostics;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Codec.OpenH264;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Aufnahme aller Bildschirme in einem Bild (Auswahl 99), unter X11 oder DRM, als H.264 mit OpenH264.
/// </summary>
internal sealed class LinuxVerbundaufnahme : IDesktopAufnahme
{
    /// <summary>
    /// At 20 frames per second the loop aims for one pass every 50 ms.
    /// </summary>
    const int Bildrate = 20;
    readonly CancellationTokenSource _ende = new();
    readonly ILinuxVerbundquelle _quelle;
    readonly DesktopVerbund _plan;
    readonly Action<byte[], bool, long> _ausgabe;
    readonly Func<long> _vorKodieren;
    readonly Action<string> _melde;
    Task? _lauf;
    /// <summary>
    /// Only the loop increments this counter; Bilder reads it with Volatile from other threads.
    /// </summary>
    int _bilder;
    /// <summary>Beginnt bei 1, damit das erste Bild ein Schlüsselbild ist.</summary>
    int _schluesselbild = 1;

    LinuxVerbundaufnahme(ILinuxVerbundquelle quelle, Action<byte[], bool, long> ausgabe, Func<long> vorKodieren, Action<string> melde)
    {
        _quelle = quelle; _ausgabe = ausgabe; _vorKodieren = vorKodieren; _melde = melde;
        _plan = new DesktopVerbund(quelle.Bereiche);
    }

    public int Breite => _plan.Breite;
    public int Hoehe => _plan.Hoehe;
    public int Bilder => Volatile.Read(ref _bilder);
    public uint DisplayId => DesktopVerbund.Auswahl;
    public DesktopBildbereich Bereich => new(0, 0, Breite, Hoehe);
    public DesktopBildbereich Desktopbereich => _quelle.Desktopbereich;
    public bool IstVerbund => true;
    public bool GeometrieGueltig => _quelle.GeometrieGueltig;
    /// <summary>
    /// Other threads can call this; the loop atomically resets the flag to 0 and makes its next
    /// encoded frame a keyframe.
    /// </summary>
    public void FordereSchluesselbild() => Interlocked.Exchange(ref _schluesselbild, 1);

    /// <summary>
    /// Startet die Verbundaufnahme. Passt die Anordnung nicht zur Quelle, wirft der Start; der
    /// Aufrufer stellt dann die vorige Aufnahme wieder her.
    /// </summary>
    internal static async Task<LinuxVerbundaufnahme> StarteAsync(Action<byte[], bool, long> ausgabe, Func<long> vorKodieren,
        Action<string> melde)
    {
        var drm = Aufnahme.Drm;
        ILinuxVerbundquelle quelle = drm is not null ? new DrmVerbundquelle(drm) : new X11Verbundquelle();
        try
        {
            var aufnahme = new LinuxVerbundaufnahme(quelle, ausgabe, vorKodieren, melde);
            var packer = await OpenH264Beschaffung.StelleSicherAsync();
            melde("OpenH264: " + packer.Meldung);
            if (packer.Erfolg == false || packer.Pfad is null)
                throw new InvalidOperationException("Ohne OpenH264 kein Bild: " + packer.Meldung);
            // StartNew with an async lambda returns a Task of Task. Unwrap makes _lauf stand for
            // the whole loop, so StoppeAsync waits for it to finish and not just for its first
            // synchronous part.
            aufnahme._lauf = Task.Factory.StartNew(() => aufnahme.LaufeAsync(packer.Pfad, drm is not null),
                TaskCreationOptions.LongRunning).Unwrap();
            melde($"Aufnahme Bildschirmverbund: {aufnahme.Breite}×{aufnahme.Hoehe} aus {quelle.Bereiche.Count} Bildschirm(en)");
            return aufnahme;
        }
        catch
        {
            // On any failure the caller never receives the instance and so cannot stop it, which
            // is why the source is released here before rethrowing.
            quelle.Dispose();
            throw;
        }
    }

    public async Task StoppeAsync()
    {
        _ende.Cancel();
        // Only cancellation needs swallowing here, because the loop already catches every other
        // exception and reports it through _melde.
        if (_lauf is { } lauf) try { await lauf; } catch (OperationCanceledException) { }
        // The source is released only after the loop has ended, so no read can still be using it.
        _quelle.Dispose();
    }

    async Task LaufeAsync(string bibliothek, bool drm)
    {
        var packer = new OpenH264VideoEncoder(bibliothek);
        try
        {
            await packer.InitializeAsync(new VideoEncoderOptions
            {
                Width = Breite, Height = Hoehe, TargetFps = Bildrate,
                TargetBitrateBps = 6_000_000, KeyframeIntervalFrames = 1200, LowLatency = true,
            });
            var abstand = TimeSpan.FromSeconds(1.0 / Bildrate);
            var takt = Stopwatch.StartNew();
            // Teile, die eine Lieferung auslässt, behalten ihr Bild; darum wird verglichen und kopiert statt getauscht.
            var bild = new byte[_plan.Bytes];
            var vorher = new byte[_plan.Bytes];
            var letzteAusgabe = TimeSpan.Zero;
            // Starting at -30 s means that on the first DRM pass Elapsed minus this value exceeds
            // 25 s, so the devices are woken at once.
            var letztesWecken = TimeSpan.FromSeconds(-30);
            // No real generation equals -1, so the first frame always counts as a generation
            // change and is forced to be a keyframe.
            long schutzGeneration = -1;
            try
            {
                while (!_ende.IsCancellationRequested)
                {
                    var start = takt.Elapsed;
                    var begonnen = _vorKodieren();
                    var gelesen = _quelle.Lies(_plan, bild);
                    // Unter DRM werden die Geräte bei jedem Fehlschlag und sonst spätestens alle 25 s geweckt.
                    if (drm && (gelesen == 0 || takt.Elapsed - letztesWecken > TimeSpan.FromSeconds(25)))
                    {
                        Eingabe.Systemgeraete?.Wecke();
                        letztesWecken = takt.Elapsed;
                    }
                    // When nothing was read, the loop waits 150 ms under DRM or 500 ms under X11
                    // instead of the normal frame interval.
                    if (gelesen == 0) { await Task.Delay(drm ? 150 : 500, _ende.Token); continue; }
                    // Null: die Sperre endete während des Lesens, das geschwärzte Bild wird nicht gesendet.
                    if (DesktopVerbund.PruefeGeneration(bild, begonnen, _vorKodieren()) is { } generation)
                    {
                        var vollstaendig = Interlocked.Exchange(ref _schluesselbild, 0) == 1;
                        if (generation != schutzGeneration) { vollstaendig = true; schutzGeneration = generation; }
                        // An unchanged screen is still encoded roughly once per second. For
                        // example, if the last output was 1.2 s ago, an identical frame is sent
                        // anyway.
                        if (!vorher.AsSpan().SequenceEqual(bild) || vollstaendig || takt.Elapsed - letzteAusgabe > TimeSpan.FromSeconds(1))
                        {
                            if (vollstaendig) packer.RequestKeyframe();
                            var paket = await packer.EncodeAsync(EncoderInputFrame.FromCpuBuffer(bild, Breite, Hoehe, Breite * 4,
                                (long)takt.Elapsed.TotalMicroseconds));
                            if (paket is not null && paket.Payload.Length > 0)
                            {
                                _ausgabe(paket.Payload.ToArray(), paket.IsKeyframe, generation);
                                Interlocked.Increment(ref _bilder);
                                letzteAusgabe = takt.Elapsed;
                            }
                            // The buffer is copied even when the encoder returned no payload, so
                            // the next comparison is made against the frame that was just
                            // processed.
                            bild.CopyTo(vorher, 0);
                        }
                    }
                    // For example, if reading and encoding took 30 ms, the loop waits 20 ms; if
                    // they took more than 50 ms, it does not wait at all.
                    var rest = abstand - (takt.Elapsed - start);
                    if (rest > TimeSpan.Zero) await Task.Delay(rest, _ende.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ausnahme) { _melde("Aufnahme abgebrochen: " + ausnahme.Message); }
        }
        finally { await packer.DisposeAsync(); }
    }
}
