using ElvaVik.Codec.Abstractions;
using ElvaVik.Codec.OpenH264;
using System;
using System.Runtime.InteropServices;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Bildschirmaufnahme unter Linux (X11 oder DRM), als H.264 mit OpenH264 kodiert.
/// </summary>
public sealed class Aufnahme : IDesktopAufnahme
{
    const int Bildrate = 20;
    readonly CancellationTokenSource _ende = new();
    readonly Bildschirm _schirm;
    readonly Action<byte[], bool, long> _ausgabe;
    readonly Func<long> _vorKodieren;
    readonly Action<string> _melde;
    Task _lauf;
    int _bilder;

    DesktopBildbereich IDesktopAufnahme.Bereich => new(_schirm.X, _schirm.Y, _schirm.Width, _schirm.Height);
    DesktopBildbereich IDesktopAufnahme.Desktopbereich => ((IDesktopAufnahme)this).Bereich;

    Aufnahme(Bildschirm schirm, Action<byte[], bool, long> ausgabe, Func<long> vorKodieren, Action<string> melde)
    {
        _schirm = schirm; _ausgabe = ausgabe; _vorKodieren = vorKodieren; _melde = melde;
        // H.264 here needs even sizes, so the odd column or row is dropped, e.g. 1366×769 becomes
        // 1366×768.
        Breite = schirm.Width & ~1; Hoehe = schirm.Height & ~1;
    }

    public static Task<Aufnahme> StarteAsync(Action<byte[], bool> ausgabe, Action<string> melde)
        => StarteAsync(0, ausgabe, melde);

    internal static DrmQuelle Drm { get; set; }

    public static int Gesamtbreite()
    {
        var schirme = BildschirmeAsync().GetAwaiter().GetResult();
        // Gives 1 instead of 0 when no screen is found.
        return schirme.Length == 0 ? 1 : schirme.Max(b => b.X + b.Width);
    }

    public static int Gesamthoehe()
    {
        var schirme = BildschirmeAsync().GetAwaiter().GetResult();
        return schirme.Length == 0 ? 1 : schirme.Max(b => b.Y + b.Height);
    }

    public static Task<Bildschirm[]> BildschirmeAsync()
    {
        // The lock serialises DRM access with the capture loops, which lock the same object.
        if (Drm is { } drm) lock (drm) return Task.FromResult(drm.Bildschirme());
        var anzeige = X11.Oeffne();
        try { return Task.FromResult(X11.Bildschirme(anzeige)); }
        finally { X11.XCloseDisplay(anzeige); }
    }

    public static Bildschirm Lage(int nummer)
    {
        var schirme = BildschirmeAsync().GetAwaiter().GetResult();
        return schirme[Math.Clamp(nummer, 0, schirme.Length - 1)];
    }

    public static Task<Aufnahme> StarteAsync(int nummer, Action<byte[], bool> ausgabe, Action<string> melde)
        => StarteGeschuetztAsync(nummer, (p, k, _) => ausgabe(p, k), () => 0L, melde);

    internal static async Task<IDesktopAufnahme> StarteDesktopAsync(int nummer, Action<byte[], bool, long> ausgabe,
        Func<long> vorKodieren, Action<string> melde)
    {
        // Number 99 selects the combined capture instead of a single screen.
        if (nummer == 99) return await LinuxVerbundaufnahme.StarteAsync(ausgabe, vorKodieren, melde);
        return await StarteGeschuetztAsync(nummer, ausgabe, vorKodieren, melde);
    }

    public static async Task<Aufnahme> StarteGeschuetztAsync(int nummer, Action<byte[], bool, long> ausgabe,
        Func<long> vorKodieren, Action<string> melde)
    {
        if (Drm is null && Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") is { } sitzung
            && sitzung.Equals("wayland", StringComparison.OrdinalIgnoreCase))
            melde("Wayland-Sitzung: Das Bild kann schwarz bleiben. Bei der Anmeldung „Xorg“ wählen (Ubuntu: Zahnrad unten rechts → „Ubuntu on Xorg“).");

        var schirme = await BildschirmeAsync();
        nummer = Math.Clamp(nummer, 0, schirme.Length - 1);
        var aufnahme = new Aufnahme(schirme[nummer], ausgabe, vorKodieren, melde) { DisplayId = (uint)nummer };
        var packer = await OpenH264Beschaffung.StelleSicherAsync();
        melde("OpenH264: " + packer.Meldung);
        if (packer.Erfolg == false || packer.Pfad is null)
            throw new InvalidOperationException("Ohne OpenH264 kein Bild: " + packer.Meldung);
        // Unwrap makes _lauf the capture loop itself, so StoppeAsync waits until the loop has
        // ended, not just until it has started.
        aufnahme._lauf = Task.Factory.StartNew(() => aufnahme.LaufeAsync(packer.Pfad),
            TaskCreationOptions.LongRunning).Unwrap();
        melde($"Aufnahme Bildschirm {nummer + 1}: {aufnahme.Breite}×{aufnahme.Hoehe} bei {aufnahme._schirm.X},{aufnahme._schirm.Y}");
        return aufnahme;
    }

    public int Breite { get; }
    public int Hoehe { get; }
    public int Bilder => Volatile.Read(ref _bilder);
    public uint DisplayId { get; private init; }

    /// <summary>
    /// Starts at 1 so the first encoded frame is a keyframe. Exchange takes each request only once.
    /// </summary>
    int _schluesselbild = 1;
    public void FordereSchluesselbild() => Interlocked.Exchange(ref _schluesselbild, 1);

    public async Task StoppeAsync()
    {
        _ende.Cancel();
        if (_lauf is { } lauf) try { await lauf; } catch (OperationCanceledException) { }
    }

    async Task LaufeAsync(string bibliothek)
    {
        // These numbers only describe the settings and must match the constants passed to the
        // encoder below.
        _melde(Bildstreckenwerte.Diagnose("LinuxHost: Bildrate=20 Bilder/s, BitrateBps=6000000 bit/s, " +
            "VollbildSekunden=60 s, RuheSekunden=1 s", typeof(Aufnahme).Assembly.GetName().Version,
            $"encoder=OpenH264; fps={Bildrate}; bitrateBps={6_000_000}; keyframeBilder={1200}; ruheSekunden={1}"));
        var drm = Drm;
        var anzeige = drm is null ? X11.Oeffne() : IntPtr.Zero;
        var wurzel = drm is null ? X11.XDefaultRootWindow(anzeige) : IntPtr.Zero;
        // Fängt X-Fehler ab (etwa XGetImage auf einem geschrumpften Schirm): XGetImage liefert dann 0.
        var xfehler = drm is null ? new X11Bildfehler(anzeige) : null;
        var packer = new OpenH264VideoEncoder(bibliothek);
        try
        {
            await packer.InitializeAsync(new VideoEncoderOptions
            {
                Width = Breite, Height = Hoehe, TargetFps = Bildrate,
                TargetBitrateBps = 6_000_000, KeyframeIntervalFrames = 1200, LowLatency = true,
            });
            var abstand = TimeSpan.FromSeconds(1.0 / Bildrate);
            var takt = System.Diagnostics.Stopwatch.StartNew();
            var vorher = Array.Empty<byte>();
            // BGRA, 4 bytes per pixel, rows packed without padding.
            var bild = new byte[Breite * Hoehe * 4];
            var letzteAusgabe = TimeSpan.Zero;
            // Starting 30 s in the past makes the first DRM pass wake devices at once, because
            // elapsed minus −30 s is already over 25 s.
            var letztesWecken = TimeSpan.FromSeconds(-30);
            long schutzGeneration = -1;
            try
            {
                while (!_ende.IsCancellationRequested)
                {
                    var start = takt.Elapsed;
                    bool gelesen;
                    if (drm is null) gelesen = Hole(anzeige, wurzel, bild);
                    else lock (drm) gelesen = drm.Hole((int)DisplayId, Breite, Hoehe, bild);
                    // With DRM, devices are woken on every failed read, and otherwise at most
                    // every 25 s. A failed DRM read retries after 150 ms, a failed X11 read after
                    // 500 ms.
                    if (drm is { } direkt && (!gelesen || takt.Elapsed - letztesWecken > TimeSpan.FromSeconds(25)))
                    {
                        Eingabe.Systemgeraete?.Wecke();
                        letztesWecken = takt.Elapsed;
                        if (!gelesen) { await Task.Delay(150, _ende.Token); continue; }
                    }
                    if (!gelesen) { await Task.Delay(500, _ende.Token); continue; }
                    var vollstaendig = Interlocked.Exchange(ref _schluesselbild, 0) == 1;
                    var generation = _vorKodieren();
                    // A new protection generation forces a keyframe. An odd generation blacks out
                    // the frame before it is compared or encoded.
                    if (generation != schutzGeneration) { vollstaendig = true; schutzGeneration = generation; }
                    if ((generation & 1) != 0) DesktopBildschutz.SchwaerzeBgra(bild);
                    // Unchanged frames are skipped, but one is still sent at least every second.
                    // It is also sent when a keyframe is due.
                    if (!vorher.AsSpan().SequenceEqual(bild) || vollstaendig || takt.Elapsed - letzteAusgabe > TimeSpan.FromSeconds(1))
                    {
                        if (vollstaendig) packer.RequestKeyframe();
                        var eingabe = EncoderInputFrame.FromCpuBuffer(bild, Breite, Hoehe, Breite * 4,
                            (long)takt.Elapsed.TotalMicroseconds);
                        var paket = await packer.EncodeAsync(eingabe);
                        if (paket is not null && paket.Payload.Length > 0)
                        {
                            _ausgabe(paket.Payload.ToArray(), paket.IsKeyframe, generation);
                            Interlocked.Increment(ref _bilder);
                            letzteAusgabe = takt.Elapsed;
                        }
                        (bild, vorher) = (vorher.Length == bild.Length ? vorher : new byte[bild.Length], bild);
                    }
                    // Pacing to 50 ms per frame: a pass that took 20 ms waits 30 ms, and one that
                    // took 70 ms does not wait.
                    var rest = abstand - (takt.Elapsed - start);
                    if (rest > TimeSpan.Zero) await Task.Delay(rest, _ende.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ausnahme) { _melde("Aufnahme abgebrochen: " + ausnahme.Message); }
            finally { xfehler?.Dispose(); if (anzeige != IntPtr.Zero) X11.XCloseDisplay(anzeige); }
        }
        finally { if (packer is not null) await packer.DisposeAsync(); }
    }

    unsafe bool Hole(IntPtr anzeige, IntPtr wurzel, byte[] bild)
    {
        // All planes, in ZPixmap format.
        var abbild = X11.XGetImage(anzeige, wurzel, _schirm.X, _schirm.Y, (uint)Breite, (uint)Hoehe, ulong.MaxValue, 2);
        if (abbild == IntPtr.Zero) return false;
        try
        {
            var d = (X11.XImage*)abbild;
            if (d->BitsPerPixel != 32) throw new NotSupportedException($"Farbtiefe {d->BitsPerPixel} Bit wird nicht unterstützt (erwartet 32).");
            var zeile = Breite * 4;
            // Rows are copied one by one because BytesPerLine can be larger than Breite*4, through
            // padding or the odd column dropped above.
            fixed (byte* ziel = bild)
                for (var y = 0; y < Hoehe; y++)
                    Buffer.MemoryCopy((byte*)d->Data + y * (long)d->BytesPerLine, ziel + y * (long)zeile, zeile, zeile);
            return true;
        }
        finally { X11.Freigeben(abbild); }
    }

    public static async Task LaufeAsync(int sekunden, string ziel, Action<string> melde)
    {
        await using var datei = File.Create(ziel);
        // The lock keeps encoder callbacks from writing to the file at the same time.
        var aufnahme = await StarteAsync(0, (paket, _) => { lock (datei) datei.Write(paket); }, melde);
        await Task.Delay(TimeSpan.FromSeconds(sekunden));
        await aufnahme.StoppeAsync();
        melde($"Probe: {aufnahme.Bilder} Bilder nach {ziel}");
    }
}
