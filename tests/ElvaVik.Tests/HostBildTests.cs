extern alias host;

using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using host::ElvaVik.Probe.MacHost;

namespace ElvaVik.Tests;

/// <summary>
/// Die Bildschirmtests laufen allein: fremde Fenster würden das ruhige Bild stören. Eine gehaltene
/// Verbindung hält Xvfb davon ab, sich zwischen den Tests zurückzusetzen (dann nimmt es keine an).
/// </summary>
[CollectionDefinition(nameof(HostBildTests), DisableParallelization = true)]
public sealed class HostBildFolge : ICollectionFixture<HostBildFolge>, IDisposable
{
    private readonly nint _anzeige = Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 } ? X11.Oeffne() : 0;
    public void Dispose() { if (_anzeige != 0) X11.XCloseDisplay(_anzeige); }
}

/// <summary>Bildaufnahme und H.264-Kodierung des Hosts unter Xvfb, Verbundansicht, Mutter-Lage.</summary>
[Collection(nameof(HostBildTests))]
public class HostBildTests
{
    /// <summary>Übersprungen ohne X-Anzeige (Xvfb).</summary>
    public sealed class MitAnzeigeAttribute : FactAttribute
    {
        public MitAnzeigeAttribute()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) Skip = "keine X-Anzeige (DISPLAY)";
        }
    }

    private sealed record Bild(byte[] Daten, bool Schluessel, long Generation);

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
        var aufnahme = await Aufnahme.StarteGeschuetztAsync(0, (d, k, g) => bilder.Enqueue(new(d, k, g)), () => 0, _ => { });
        using var dekoder = new H264Dekoder();
        try
        {
            var erstes = await NaechstesAsync(bilder);
            Assert.True(erstes.Schluessel);
            Assert.Equal((aufnahme.Breite, aufnahme.Hoehe), dekoder.Lies(erstes.Daten).Groesse);
            // Ruhiges Bild: in 2,5 s nur der Sekundentakt, keine 50 Bilder.
            await Task.Delay(2500);
            Assert.InRange(bilder.Count, 1, 3);
            Assert.All(bilder, b => Assert.False(b.Schluessel));
            bilder.Clear();
            // Gleich nach einem Taktbild geändert: das nächste Bild kommt lange vor dem nächsten Takt.
            await NaechstesAsync(bilder);
            try
            {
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
        var aufnahme = await Aufnahme.StarteGeschuetztAsync(0, (d, k, g) => bilder.Enqueue(new(d, k, g)), () => Interlocked.Read(ref generation), _ => { });
        using var dekoder = new H264Dekoder();
        try
        {
            Assert.InRange(dekoder.Lies((await NaechstesAsync(bilder)).Daten).Helligkeit.Min, 90, 110);
            Interlocked.Exchange(ref generation, 1);
            Bild bild;
            do bild = await NaechstesAsync(bilder); while (bild.Generation != 1);
            var (_, (min, max)) = dekoder.Lies(bild.Daten);
            Assert.InRange(min, 14, 18);
            Assert.InRange(max, 14, 18);
            // Eine neue Generation bei unverändert schwarzem Bild: sofort ein Schlüsselbild.
            Interlocked.Exchange(ref generation, 3);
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
        var anzeige = X11.Oeffne();
        var schirm = X11.Bildschirme(anzeige)[0];
        X11.XCloseDisplay(anzeige);
        var links = schirm.Width / 2;
        LinuxDesktoplage.Uebernehme(new LinuxAnordnung(DateTime.UtcNow, [
            new("L", new DesktopBildbereich(0, 0, links, schirm.Height)),
            new("R", new DesktopBildbereich(links, 0, schirm.Width - links, schirm.Height))]));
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
            Assert.Equal((schirm.Width & ~1, schirm.Height & ~1), dekoder.Lies(erstes.Daten).Groesse);
        }
        finally
        {
            await aufnahme.StoppeAsync();
            LinuxDesktoplage.Uebernehme(new LinuxAnordnung(DateTime.MinValue, []));
        }
    }

    [Fact]
    public void Verbundplan_skaliert_zwei_Bildschirme_auf_4K_und_teilt_das_Bild_lueckenlos()
    {
        var plan = new DesktopVerbund([new(0, 0, 3840, 2160), new(3840, 540, 1920, 1080)]);
        // 5760×2160 mal 2/3 (Kantengrenze 3840).
        Assert.Equal((3840, 1440), (plan.Breite, plan.Hoehe));
        Assert.Equal(new DesktopBildbereich(0, 0, 2560, 1440), plan.Ziel(0));
        Assert.Equal(new DesktopBildbereich(2560, 360, 1280, 720), plan.Ziel(1));
    }

    [Fact]
    public async Task Mutter_Lage_aus_busctl_mit_Massstab_Drehung_und_Spiegelung()
    {
        const string antwort = """
            {"type":"ua((ssss)a(siiddada{sv})a{sv})a(iiduba(ssss)a{sv})a{sv}","data":[7,[
            [["eDP-1","BOE","0x0a1c","0"],[["2880x1800@60",2880,1800,60.0,2.0,[1.0,2.0],{"is-current":{"type":"b","data":true}}],
              ["1920x1200@60",1920,1200,60.0,1.0,[1.0],{}]],{"is-builtin":{"type":"b","data":true}}],
            [["HDMI-1","DEL","U2720Q","1"],[["1920x1080@60",1920,1080,60.0,1.0,[1.0],{"is-current":{"type":"b","data":true}}]],{}],
            [["DP-2","DEL","P2419H","2"],[["1920x1080@60",1920,1080,60.0,1.0,[1.0],{"is-current":{"type":"b","data":true}}]],{}]],
            [[0,0,2.0,0,true,[["eDP-1","BOE","0x0a1c","0"]],{}],
             [1440,0,1.0,1,false,[["HDMI-1","DEL","U2720Q","1"],["DP-2","DEL","P2419H","2"]],{}]],
            {"layout-mode":{"type":"u","data":1}}]}
            """;
        var ordner = Directory.CreateTempSubdirectory("elvavik-mutter-");
        var pfad = Environment.GetEnvironmentVariable("PATH");
        var sitzung = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE");
        try
        {
            var busctl = Path.Combine(ordner.FullName, "busctl");
            File.WriteAllText(busctl, "#!/bin/sh\ncat <<'ENDE'\n" + antwort + "\nENDE\n");
            File.SetUnixFileMode(busctl, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", ordner.FullName + ":" + pfad);
            Environment.SetEnvironmentVariable("XDG_SESSION_TYPE", "wayland");
            var lage = await LinuxDesktoplage.LiesAsync();
            Assert.NotNull(lage);
            // Logisch: 2880×1800 bei Maßstab 2 ist 1440×900; Drehung 1 tauscht; gespiegelte Ausgänge teilen die Fläche.
            LinuxMonitorlage[] erwartet = [
                new("eDP-1", new DesktopBildbereich(0, 0, 1440, 900)),
                new("HDMI-1", new DesktopBildbereich(1440, 0, 1080, 1920)),
                new("DP-2", new DesktopBildbereich(1440, 0, 1080, 1920))];
            Assert.Equal(erwartet, lage.Monitore);
            // Ohne aktuellen Modus eines Anschlusses: keine Lage statt einer Ausnahme.
            File.WriteAllText(busctl, "#!/bin/sh\ncat <<'ENDE'\n" + antwort.Replace("\"is-current\"", "\"x\"") + "\nENDE\n");
            Assert.Null(await LinuxDesktoplage.LiesAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", pfad);
            Environment.SetEnvironmentVariable("XDG_SESSION_TYPE", sitzung);
            ordner.Delete(true);
        }
    }

    /// <summary>Färbt das Wurzelfenster ein; null gibt ihm seinen Vorgabehintergrund zurück.</summary>
    private static void Hintergrund(ulong? farbe)
    {
        var anzeige = X11.Oeffne();
        var wurzel = X11.XDefaultRootWindow(anzeige);
        if (farbe is { } f) XSetWindowBackground(anzeige, wurzel, f);
        else XSetWindowBackgroundPixmap(anzeige, wurzel, 0);
        XClearWindow(anzeige, wurzel);
        X11.XCloseDisplay(anzeige);
    }

    [DllImport("libX11.so.6")] private static extern int XSetWindowBackground(nint anzeige, nint fenster, ulong farbe);
    [DllImport("libX11.so.6")] private static extern int XSetWindowBackgroundPixmap(nint anzeige, nint fenster, nint bild);
    [DllImport("libX11.so.6")] private static extern int XClearWindow(nint anzeige, nint fenster);

    /// <summary>
    /// Der Dekoder derselben Bibliothek (C-Schnittstelle von ISVCDecoder): liefert Größe und den
    /// Helligkeitsumfang (Y) eines dekodierten Bilds.
    /// </summary>
    private sealed unsafe class H264Dekoder : IDisposable
    {
        private readonly nint _bibliothek = NativeLibrary.Load("libopenh264.so.7");
        private nint _dekoder;

        public H264Dekoder()
        {
            nint dekoder;
            Assert.Equal(0, ((delegate* unmanaged[Cdecl]<nint*, long>)NativeLibrary.GetExport(_bibliothek, "WelsCreateDecoder"))(&dekoder));
            _dekoder = dekoder;
            var parameter = stackalloc byte[64];
            new Span<byte>(parameter, 64).Clear();
            Assert.Equal(0, ((delegate* unmanaged[Cdecl]<nint, byte*, long>)Eintrag(0))(_dekoder, parameter));
        }

        private nint Eintrag(int platz) => (*(nint**)_dekoder)[platz];

        public ((int, int) Groesse, (int Min, int Max) Helligkeit) Lies(byte[] daten)
        {
            var ziel = stackalloc byte*[3];
            var info = stackalloc byte[128];
            new Span<byte>(info, 128).Clear();
            fixed (byte* q = daten)
                Assert.Equal(0, ((delegate* unmanaged[Cdecl]<nint, byte*, int, byte**, byte*, int>)Eintrag(3))(_dekoder, q, daten.Length, ziel, info));
            Assert.Equal(1, *(int*)info);
            int breite = *(int*)(info + 24), hoehe = *(int*)(info + 28), stride = *(int*)(info + 36);
            var y = *(byte**)(info + 48);
            int min = 255, max = 0;
            for (var z = 0; z < hoehe; z++)
                for (var s = 0; s < breite; s++)
                    (min, max) = (Math.Min(min, y[z * stride + s]), Math.Max(max, y[z * stride + s]));
            return ((breite, hoehe), (min, max));
        }

        public void Dispose()
        {
            ((delegate* unmanaged[Cdecl]<nint, long>)Eintrag(1))(_dekoder);
            ((delegate* unmanaged[Cdecl]<nint, void>)NativeLibrary.GetExport(_bibliothek, "WelsDestroyDecoder"))(_dekoder);
            NativeLibrary.Free(_bibliothek);
        }
    }
}
