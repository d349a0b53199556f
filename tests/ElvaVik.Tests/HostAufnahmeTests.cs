/*
 * Drives the host capture loops against a live X display and checks what they send by decoding it
 * with the test H.264 decoder. Each test collects frames from the capture callback, which passes
 * data, a keyframe flag and a generation, into a concurrent queue and polls that queue with a
 * deadline. The tests share the HostBildTests collection, so they never run alongside the other
 * screen tests that repaint the root window or replace the desktop layout.
 */
extern alias host;

using System.Collections.Concurrent;
using host::ElvaVik.Probe.MacHost;
using static ElvaVik.Tests.HostBildTests;

namespace ElvaVik.Tests;

/// <summary>Die Aufnahmeschleifen unter Xvfb: Einzelbildschirm und Verbund (Auswahl 99).</summary>
[Collection(nameof(HostBildTests))]
public class HostAufnahmeTests
{
    /// <summary>
    /// One frame as the callback hands it over: encoded bytes, the keyframe flag and the generation
    /// value delivered with it.
    /// </summary>
    private sealed record Bild(byte[] Daten, bool Schluessel, long Generation);

    /// <summary>
    /// Polls every 10 ms and fails with "kein Bild" once ms milliseconds have passed, so a stalled
    /// loop cannot hang the run. The default of 3000 ms covers start-up, and callers pass 600 where
    /// a frame must arrive well before the next one-second tick.
    /// </summary>
    private static async Task<Bild> NaechstesAsync(ConcurrentQueue<Bild> bilder, int ms = 3000)
    {
        var ende = Environment.TickCount64 + ms;
        Bild? bild;
        while (!bilder.TryDequeue(out bild))
        {
            Assert.True(Environment.TickCount64 < ende, "kein Bild");
            await Task.Delay(10);
        }
        return bild;
    }

    [MitAnzeige]
    public async Task Aufnahme_sendet_Schluesselbild_dann_nur_Aenderungen_Sekundentakt_und_Angefordertes()
    {
        var bilder = new ConcurrentQueue<Bild>();
        // Display 0, a generation that stays 0 and a no-op log callback. The callback runs on the
        // capture side, which is why the queue is concurrent.
        var aufnahme = await Aufnahme.StarteGeschuetztAsync(0, (d, k, g) => bilder.Enqueue(new(d, k, g)), () => 0, _ => { });
        using var dekoder = new H264Dekoder();
        try
        {
            var erstes = await NaechstesAsync(bilder);
            Assert.True(erstes.Schluessel);
            Assert.Equal((aufnahme.Breite, aufnahme.Hoehe), dekoder.Lies(erstes.Daten).Groesse);
            // Ruhiges Bild: in 2,5 s nur der Sekundentakt, keine 50 Bilder.
            await Task.Delay(2500);
            // About 2.5 ticks fit into the wait, so 1 to 3 delta frames are accepted. More would
            // mean unchanged frames are being sent.
            Assert.InRange(bilder.Count, 1, 3);
            Assert.All(bilder, b => Assert.False(b.Schluessel));
            bilder.Clear();
            // Gleich nach einem Taktbild geändert: das nächste Bild kommt lange vor dem nächsten Takt.
            await NaechstesAsync(bilder);
            try
            {
                // The repaint is the change. The finally block restores the background even when
                // the 600 ms deadline fails.
                Hintergrund(0x3366cc);
                await NaechstesAsync(bilder, 600);
            }
            finally { Hintergrund(null); }
            // Angefordert gleich nach einem Taktbild, bei ruhigem Bild: ein Schlüsselbild vor dem nächsten Takt.
            await Task.Delay(300);
            bilder.Clear();
            await NaechstesAsync(bilder);
            aufnahme.FordereSchluesselbild();
            Assert.True((await NaechstesAsync(bilder, 600)).Schluessel);
        }
        finally { await aufnahme.StoppeAsync(); }
    }

    [MitAnzeige]
    public async Task Ungerade_Schutzgeneration_schwaerzt_das_Bild_und_erzwingt_ein_Schluesselbild()
    {
        var bilder = new ConcurrentQueue<Bild>();
        long generation = 0;
        Hintergrund(0x3366cc);
        // The test writes the local and the capture loop reads it from another thread, so both
        // sides go through Interlocked.
        var aufnahme = await Aufnahme.StarteGeschuetztAsync(0, (d, k, g) => bilder.Enqueue(new(d, k, g)), () => Interlocked.Read(ref generation), _ => { });
        using var dekoder = new H264Dekoder();
        try
        {
            // The blue background decodes to luma near 100 (see the encoding test), checked here
            // as 90 to 110.
            Assert.InRange(dekoder.Lies((await NaechstesAsync(bilder)).Daten).Helligkeit.Min, 90, 110);
            Interlocked.Exchange(ref generation, 1);
            Bild bild;
            // Frames still tagged with generation 0 are skipped until one tagged 1 arrives.
            do bild = await NaechstesAsync(bilder); while (bild.Generation != 1);
            var (_, (min, max)) = dekoder.Lies(bild.Daten);
            // Black in limited-range luma is 16, so both the minimum and the maximum in 14 to 18
            // means the whole frame is black.
            Assert.InRange(min, 14, 18);
            Assert.InRange(max, 14, 18);
            // Eine neue Generation bei unverändert schwarzem Bild: sofort ein Schlüsselbild.
            Interlocked.Exchange(ref generation, 3);
            // Generation 3 is odd as well, so the picture stays black and unchanged. Only the
            // generation change can bring a keyframe within 600 ms.
            do bild = await NaechstesAsync(bilder, 600); while (bild.Generation != 3);
            Assert.True(bild.Schluessel);
        }
        finally
        {
            await aufnahme.StoppeAsync();
            Hintergrund(null);
        }
    }

    [MitAnzeige]
    public async Task Verbund_aus_zwei_Bildschirmen_ergibt_ein_gemeinsames_Bild()
    {
        var (schirm, _) = ZweiHaelften();
        var bilder = new ConcurrentQueue<Bild>();
        var aufnahme = await Aufnahme.StarteDesktopAsync(99, (d, k, g) => bilder.Enqueue(new(d, k, g)), () => 0, _ => { });
        using var dekoder = new H264Dekoder();
        try
        {
            Assert.True(aufnahme.IstVerbund);
            Assert.Equal(99u, aufnahme.DisplayId);
            Assert.Equal(new DesktopBildbereich(0, 0, schirm.Width, schirm.Height), aufnahme.Desktopbereich);
            var erstes = await NaechstesAsync(bilder);
            Assert.True(erstes.Schluessel);
            // Both sides are rounded down to even numbers because & ~1 clears the lowest bit; for
            // example, 1025 becomes 1024.
            Assert.Equal((schirm.Width & ~1, schirm.Height & ~1), dekoder.Lies(erstes.Daten).Groesse);
        }
        finally
        {
            await aufnahme.StoppeAsync();
            // An empty layout stamped DateTime.MinValue replaces the two-half layout, so later
            // tests see none of its monitors.
            LinuxDesktoplage.Uebernehme(new LinuxAnordnung(DateTime.MinValue, []));
        }
    }

}
