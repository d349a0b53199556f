/*
 * Tests the parts of the host image pipeline: reading a two-monitor desktop from X11, encoding it
 * with OpenH264 and decoding it back, scaling and tiling with the combined-desktop plan, blacking
 * out by protection generation, and parsing a Mutter monitor layout from a fake busctl. It also
 * holds helpers that the capture tests import statically: the MitAnzeige attribute, ZweiHaelften,
 * which installs a layout, Hintergrund, which repaints the X root window, and H264Dekoder, which
 * calls the decoder through its native function table. The helpers change process-wide state, so
 * the tests that use them restore it in finally blocks, and the collection disables parallel runs.
 */
extern alias host;

using System.Runtime.InteropServices;
using ElvaVik.Codec.Abstractions;
using host::ElvaVik.Codec.OpenH264;
using host::ElvaVik.Probe.MacHost;

namespace ElvaVik.Tests;

/// <summary>Die Bildschirmtests laufen allein: fremde Fenster störten das ruhige Bild, PATH wird umgestellt.</summary>
[CollectionDefinition(nameof(HostBildTests), DisableParallelization = true)]
public class HostBildFolge;

/// <summary>H.264-Kodierung, Verbundquelle unter Xvfb, Verbundplan und Mutter-Lage des Hosts.</summary>
[Collection(nameof(HostBildTests))]
public class HostBildTests
{
    /// <summary>Übersprungen ohne X-Anzeige (Xvfb).</summary>
    public sealed class MitAnzeigeAttribute : FactAttribute
    {
        public MitAnzeigeAttribute()
        {
            // Setting Skip in the constructor makes xUnit report the test as skipped, not failed,
            // when DISPLAY is unset or empty.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) Skip = "keine X-Anzeige (DISPLAY)";
        }
    }

    [MitAnzeige]
    public async Task Verbund_zweier_Bildschirme_wird_gelesen_und_dekodierbar_kodiert()
    {
        var (schirm, links) = ZweiHaelften();
        // Ensures the OpenH264 library is available. Its path feeds the encoder, and any failure
        // message becomes the assertion text.
        var packer = await OpenH264Beschaffung.StelleSicherAsync();
        Assert.True(packer.Erfolg, packer.Meldung);
        var kodierer = new OpenH264VideoEncoder(packer.Pfad!);
        using var dekoder = new H264Dekoder();
        Hintergrund(0x3366cc);
        try
        {
            using var quelle = new X11Verbundquelle();
            // ZweiHaelften registers the right half first, so this expected order shows that the
            // source reports its areas left to right.
            Assert.Equal(new DesktopBildbereich[] { new(0, 0, links, schirm.Height), new(links, 0, schirm.Width - links, schirm.Height) }, quelle.Bereiche);
            Assert.Equal(new DesktopBildbereich(0, 0, schirm.Width, schirm.Height), quelle.Desktopbereich);
            var plan = new DesktopVerbund(quelle.Bereiche);
            // The plan fixes the combined frame size in bytes. Lies fills the buffer and returns
            // how many areas it read, here 2.
            var bild = new byte[plan.Bytes];
            Assert.Equal(2, quelle.Lies(plan, bild));
            await kodierer.InitializeAsync(new VideoEncoderOptions
            {
                Width = plan.Breite, Height = plan.Hoehe, TargetFps = 20, TargetBitrateBps = 6_000_000, KeyframeIntervalFrames = 1200, LowLatency = true,
            });
            // Timestamps go in as microseconds (ms * 1000), and the stride is the width times 4
            // bytes per pixel.
            EncodedFrame? Kodiere(long ms) => kodierer.EncodeAsync(EncoderInputFrame.FromCpuBuffer(bild, plan.Breite, plan.Hoehe, plan.Breite * 4, ms * 1000)).Result;
            var erstes = Kodiere(0)!;
            Assert.True(erstes.IsKeyframe);
            // The payload must begin with the Annex B start code 00 00 00 01.
            Assert.Equal(new byte[] { 0, 0, 0, 1 }, erstes.Payload[..4].ToArray());
            // Blau (0x33, 0x66, 0xcc) ergibt Y = 100 im begrenzten Wertebereich.
            var ((breite, hoehe), (min, max)) = dekoder.Lies(erstes.Payload.ToArray());
            Assert.Equal((plan.Breite, plan.Hoehe), (breite, hoehe));
            Assert.InRange(min, 98, 102);
            Assert.InRange(max, 98, 102);
            // The second frame of an unchanged image may be null, but it must not be a keyframe.
            Assert.False(Kodiere(50)?.IsKeyframe ?? false);
            kodierer.RequestKeyframe();
            Assert.True(Kodiere(100)!.IsKeyframe);
        }
        finally
        {
            await kodierer.DisposeAsync();
            Hintergrund(null);
            LinuxDesktoplage.Uebernehme(new LinuxAnordnung(DateTime.MinValue, []));
        }
    }

    [Fact]
    public void Verbundplan_skaliert_zwei_Bildschirme_auf_4K_und_teilt_das_Bild_lueckenlos()
    {
        // A 4K monitor plus a 1080p monitor to its right, shifted down 540 pixels; together they
        // span 5760 × 2160.
        var plan = new DesktopVerbund([new(0, 0, 3840, 2160), new(3840, 540, 1920, 1080)]);
        // 5760×2160 mal 2/3 (Kantengrenze 3840).
        Assert.Equal((3840, 1440), (plan.Breite, plan.Hoehe));
        // Every value is scaled by 2/3. For example, 3840 × 2160 becomes 2560 × 1440, and the
        // second monitor at (3840, 540) becomes (2560, 360) with size 1280 × 720, directly
        // adjoining the first.
        Assert.Equal(new DesktopBildbereich(0, 0, 2560, 1440), plan.Ziel(0));
        Assert.Equal(new DesktopBildbereich(2560, 360, 1280, 720), plan.Ziel(1));
    }

    [Fact]
    public void Schutzgeneration_schwaerzt_den_Verbund_und_verwirft_ein_halb_geschuetztes_Bild()
    {
        // Eight bytes are two 4-byte pixels.
        var bild = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
        // From generation 0 to 0 the buffer is left as it was, and 0 is returned.
        Assert.Equal(0, DesktopVerbund.PruefeGeneration(bild, 0, 0));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, bild);
        // Moving to odd generation 1 blackens each pixel to 0, 0, 0 with 255 in the fourth byte,
        // and returns 1.
        Assert.Equal(1, DesktopVerbund.PruefeGeneration(bild, 0, 1));
        Assert.Equal(new byte[] { 0, 0, 0, 255, 0, 0, 0, 255 }, bild);
        bild[0] = 9;
        // The generation changed from 1 to 2 during the frame, so the frame is rejected with null,
        // yet it is still blackened, which sets bild[0] back to 0.
        Assert.Null(DesktopVerbund.PruefeGeneration(bild, 1, 2));
        Assert.Equal(0, bild[0]);
    }

    [Fact]
    public async Task Mutter_Lage_aus_busctl_mit_Massstab_Drehung_und_Spiegelung()
    {
        // A reply shaped like Mutter's display state: a serial, the physical monitors with their
        // modes and is-current flags, the logical monitors with position, scale, transform,
        // primary flag and member monitors, then properties.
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
            // A script named busctl prints the reply through a quoted heredoc, so the shell does
            // not expand anything inside the JSON.
            File.WriteAllText(busctl, "#!/bin/sh\ncat <<'ENDE'\n" + antwort + "\nENDE\n");
            File.SetUnixFileMode(busctl, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            // Putting the temp folder first in PATH makes LiesAsync run this script instead of any
            // system busctl. PATH and XDG_SESSION_TYPE are restored in finally.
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

    /// <summary>
    /// Legt zwei Bildschirme als linke und rechte Hälfte des Xvfb-Bildschirms fest (in umgekehrter
    /// Reihenfolge gemeldet); liefert den Bildschirm und die Breite der linken Hälfte.
    /// </summary>
    internal static (Bildschirm Schirm, int Links) ZweiHaelften()
    {
        // Opens a separate connection only to read the first screen's size, then closes it.
        var anzeige = X11.Oeffne();
        var schirm = X11.Bildschirme(anzeige)[0];
        X11.XCloseDisplay(anzeige);
        // With an odd width the extra pixel goes to the right half; for example, 1025 splits into
        // 512 and 513.
        var links = schirm.Width / 2;
        LinuxDesktoplage.Uebernehme(new LinuxAnordnung(DateTime.UtcNow, [
            new("R", new DesktopBildbereich(links, 0, schirm.Width - links, schirm.Height)),
            new("L", new DesktopBildbereich(0, 0, links, schirm.Height))]));
        return (schirm, links);
    }

    /// <summary>Färbt das Wurzelfenster ein; null gibt ihm seinen Vorgabehintergrund zurück.</summary>
    internal static void Hintergrund(ulong? farbe)
    {
        var anzeige = X11.Oeffne();
        var wurzel = X11.XDefaultRootWindow(anzeige);
        if (farbe is { } f) XSetWindowBackground(anzeige, wurzel, f);
        else XSetWindowBackgroundPixmap(anzeige, wurzel, 0);
        // XClearWindow repaints the whole root window with the new background right away, not only
        // on the next exposure.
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
    internal sealed unsafe class H264Dekoder : IDisposable
    {
        /// <summary>
        /// Loads the same libopenh264.so.7 that the encoder uses. Dispose frees it.
        /// </summary>
        private readonly nint _bibliothek = NativeLibrary.Load("libopenh264.so.7");
        private nint _dekoder;

        public H264Dekoder()
        {
            nint dekoder;
            // WelsCreateDecoder writes the instance pointer into dekoder, and a return value of 0
            // is required.
            Assert.Equal(0, ((delegate* unmanaged[Cdecl]<nint*, long>)NativeLibrary.GetExport(_bibliothek, "WelsCreateDecoder"))(&dekoder));
            _dekoder = dekoder;
            var parameter = stackalloc byte[64];
            new Span<byte>(parameter, 64).Clear();
            // Slot 0 of the instance's function table is called with a zeroed 64-byte parameter
            // block.
            Assert.Equal(0, ((delegate* unmanaged[Cdecl]<nint, byte*, long>)Eintrag(0))(_dekoder, parameter));
        }

        /// <summary>
        /// The instance points to a table of function pointers, and Eintrag reads entry number
        /// platz from it.
        /// </summary>
        private nint Eintrag(int platz) => (*(nint**)_dekoder)[platz];

        public ((int, int) Groesse, (int Min, int Max) Helligkeit) Lies(byte[] daten)
        {
            // ziel receives three plane pointers, and info is a zeroed 128-byte block that the
            // decode call fills with the status and the picture layout.
            var ziel = stackalloc byte*[3];
            var info = stackalloc byte[128];
            new Span<byte>(info, 128).Clear();
            fixed (byte* q = daten)
                Assert.Equal(0, ((delegate* unmanaged[Cdecl]<nint, byte*, int, byte**, byte*, int>)Eintrag(3))(_dekoder, q, daten.Length, ziel, info));
            Assert.Equal(1, *(int*)info);
            int breite = *(int*)(info + 24), hoehe = *(int*)(info + 28), stride = *(int*)(info + 36);
            var y = *(byte**)(info + 48);
            int min = 255, max = 0;
            // Only the visible width of each row is scanned. Rows are addressed through stride,
            // which can be larger than the width.
            for (var z = 0; z < hoehe; z++)
                for (var s = 0; s < breite; s++)
                    (min, max) = (Math.Min(min, y[z * stride + s]), Math.Max(max, y[z * stride + s]));
            return ((breite, hoehe), (min, max));
        }

        /// <summary>
        /// Releases in reverse order: slot 1 on the instance, then WelsDestroyDecoder, and only
        /// then the library, which both calls still need.
        /// </summary>
        public void Dispose()
        {
            ((delegate* unmanaged[Cdecl]<nint, long>)Eintrag(1))(_dekoder);
            ((delegate* unmanaged[Cdecl]<nint, void>)NativeLibrary.GetExport(_bibliothek, "WelsDestroyDecoder"))(_dekoder);
            NativeLibrary.Free(_bibliothek);
        }
    }
}
