/*
 * Tests Linux input injection against a real X server: Eingabe turns JSON input lines into pointer
 * moves, clicks, typed text and wheel steps, and the test reads them back as X events on its own
 * full-screen window. Further tests cover the table from virtual-key codes to evdev codes, finding
 * a character's key and modifiers in an xkb keymap, the modifier press and release plan, and the
 * screen list. The X tests return early without DISPLAY and share the screen collection, so no
 * other test takes focus or repaints meanwhile.
 */
extern alias host;
using System.Runtime.InteropServices;
using System.Text;
using host::ElvaVik.Probe.MacHost;

namespace ElvaVik.Tests;

[Collection(nameof(HostBildTests))]
public class HostEingabeX11Tests
{
    [Fact]
    public async Task EingabezeilenBewegenDrueckenTippenUndRollen()
    {
        if (Anzeige() is not { } anzeige) return;
        var wurzel = X11.XDefaultRootWindow(anzeige);
        var schirm = X11.XDefaultScreen(anzeige);
        // Ein bildschirmfüllendes Fenster mit Fokus empfängt Tasten und Maustasten (KeyPress, ButtonPress, ButtonRelease).
        var fenster = XCreateSimpleWindow(anzeige, wurzel, 0, 0, (uint)X11.XDisplayWidth(anzeige, schirm), (uint)X11.XDisplayHeight(anzeige, schirm), 0, 0, 0);
        XSelectInput(anzeige, fenster, 1 | 4 | 8);
        XMapWindow(anzeige, fenster);
        // Each XSync makes the server finish the mapping before focus is set, and apply the focus
        // before any input is injected.
        X11.XSync(anzeige, 0);
        XSetInputFocus(anzeige, fenster, 1, 0);
        X11.XSync(anzeige, 0);
        var meldungen = new List<string>();
        try
        {
            using (var eingabe = new Eingabe(meldungen.Add))
            {
                eingabe.Bearbeite("""{"kind":"move","x":0.25,"y":0.75}""");
                X11.XQueryPointer(anzeige, wurzel, out _, out _, out var x, out var y, out _, out _, out _);
                // Normalized coordinates map onto 0 to size − 1. On a 1024 × 768 screen, x =
                // round(0.25 × 1023) = 256 and y = round(0.75 × 767) = 575.
                Assert.Equal(((int)Math.Round(0.25 * (X11.XDisplayWidth(anzeige, schirm) - 1)), (int)Math.Round(0.75 * (X11.XDisplayHeight(anzeige, schirm) - 1))), (x, y));
                eingabe.Bearbeite("""{"kind":"button","button":0,"down":true}""");
                eingabe.Bearbeite("""{"kind":"button","button":0,"down":false}""");
                // A move with a non-numeric x is malformed. The test later expects a message
                // containing "übergangen" for it, not an exception.
                eingabe.Bearbeite("""{"kind":"move","x":"links"}""");
                eingabe.Bearbeite("""{"kind":"char","text":"Hallo Welt@ElvaVik"}""");
                eingabe.Bearbeite("""{"kind":"wheel","delta":-2}""");
                await eingabe.AbschliessenAsync();
            }
            var (text, knoepfe) = Ereignisse(anzeige);
            Assert.Equal("Hallo Welt@ElvaVik", text);
            // Button 0 arrives as X button 1, and delta −2 arrives as two press and release pairs
            // of button 5.
            Assert.Equal([1, -1, 5, -5, 5, -5], knoepfe);
            Assert.Contains(meldungen, m => m.Contains("übergangen"));
        }
        finally
        {
            XDestroyWindow(anzeige, fenster);
            X11.XCloseDisplay(anzeige);
        }
    }

    [Fact]
    public void BildschirmeMeldenDenXvfbSchirm()
    {
        if (Anzeige() is not { } anzeige) return;
        try
        {
            var schirm = X11.XDefaultScreen(anzeige);
            var (breite, hoehe) = (X11.XDisplayWidth(anzeige, schirm), X11.XDisplayHeight(anzeige, schirm));
            // Xvfb reports exactly one screen covering the whole display.
            Assert.Equal(new Bildschirm(0, 0, breite, hoehe, true), Assert.Single(X11.Bildschirme(anzeige)));
            var benannt = Assert.Single(X11.BenannteBildschirme(anzeige));
            Assert.Equal(new DesktopBildbereich(0, 0, breite, hoehe), benannt.Bereich);
        }
        finally { X11.XCloseDisplay(anzeige); }
    }

    [Fact]
    public void TastentabelleUndUmschaltplanEinesZeichens()
    {
        // For example, 0x41 (A) maps to 30, 0x0D (Enter) to 28 and 0x2E (Delete) to 111; an
        // unmapped code such as 0xFF yields null.
        Assert.Equal([30, 44, 11, 10, 82, 59, 88, 194, 100, 28, 111], new[] { 0x41, 0x5A, 0x30, 0x39, 0x60, 0x70, 0x7B, 0x87, 0xA5, 0x0D, 0x2E }.Select(vk => (int)Eingabe.Evdev(vk)!.Value));
        Assert.Null(Eingabe.Evdev(0xFF));
        var kontext = Xkb.xkb_context_new(0);
        // Builds a German pc105 keymap from rules, model, layout, variant and options.
        var de = Eingabe.Belegung(kontext, ["evdev", "pc105", "de", "", ""]);
        try
        {
            Assert.NotEqual(0, de);
            // The tuple is (key, Shift, AltGr): on this layout, @ is key 16 with AltGr, and A is
            // key 30 with Shift.
            Assert.Equal(((ushort)16, false, true), Eingabe.Suche(de, '@'));
            Assert.Equal(((ushort)30, true, false), Eingabe.Suche(de, 'A'));
            Assert.Equal(((ushort)18, false, true), Eingabe.Suche(de, '€'));
            Assert.Null(Eingabe.Suche(de, '^'));
            // Umschalt links drücken, AltGr drücken; eine gehaltene rechte Umschalttaste genügt, ohne Umschalt wird sie gelöst.
            Assert.Equal([(42, true), (100, true)], Eingabe.Umschaltplan(true, true, _ => false));
            Assert.Empty(Eingabe.Umschaltplan(true, false, c => c == 54));
            // When neither modifier is needed, each held one is released, here right Shift 54 and
            // AltGr 100.
            Assert.Equal([(54, false), (100, false)], Eingabe.Umschaltplan(false, false, c => c is 54 or 100));
        }
        finally
        {
            Xkb.xkb_keymap_unref(de);
            Xkb.xkb_context_unref(kontext);
        }
    }

    /// <summary>Null ohne DISPLAY. Xvfb setzt sich zurück, wenn seine letzte Verbindung endet, und
    /// weist so lange neue ab: daher einige Versuche.</summary>
    static nint? Anzeige()
    {
        // Returns null when DISPLAY is unset, and the callers then return without testing.
        if (Environment.GetEnvironmentVariable("DISPLAY") is null) return null;
        nint anzeige = 0;
        SpinWait.SpinUntil(() => (anzeige = X11.XOpenDisplay(0)) != 0, 3000);
        Assert.NotEqual(0, anzeige);
        return anzeige;
    }

    /// <summary>Die getippten Zeichen und die Maustasten (gedrückt +n, gelöst −n) am Testfenster.</summary>
    static unsafe (string, List<int>) Ereignisse(nint anzeige)
    {
        X11.XSync(anzeige, 0);
        var text = new StringBuilder();
        var knoepfe = new List<int>();
        // 192 bytes hold any XEvent, which is 24 longs on 64-bit.
        var ereignis = stackalloc byte[192];
        var zeichen = stackalloc byte[8];
        while (XPending(anzeige) > 0)
        {
            XNextEvent(anzeige, ereignis);
            // XKeyEvent/XButtonEvent: type @0, keycode bzw. button @84.
            var art = *(int*)ereignis;
            // Type 2 is KeyPress. XLookupString turns it into up to 8 bytes of text, with no
            // keysym or compose state passed.
            if (art == 2) text.Append(Encoding.UTF8.GetString(zeichen, XLookupString(ereignis, zeichen, 8, 0, 0)));
            // Types 4 and 5 are ButtonPress and ButtonRelease.
            if (art is 4 or 5) knoepfe.Add(art == 4 ? *(int*)(ereignis + 84) : -*(int*)(ereignis + 84));
        }
        return (text.ToString(), knoepfe);
    }

    [DllImport("libX11.so.6")] static extern nint XCreateSimpleWindow(nint d, nint eltern, int x, int y, uint b, uint h, uint rand, ulong randfarbe, ulong grund);
    [DllImport("libX11.so.6")] static extern int XSelectInput(nint d, nint w, long maske);
    [DllImport("libX11.so.6")] static extern int XMapWindow(nint d, nint w);
    [DllImport("libX11.so.6")] static extern int XDestroyWindow(nint d, nint w);
    [DllImport("libX11.so.6")] static extern int XSetInputFocus(nint d, nint w, int zurueck, ulong zeit);
    [DllImport("libX11.so.6")] static extern int XPending(nint d);
    [DllImport("libX11.so.6")] static extern unsafe int XNextEvent(nint d, byte* ereignis);
    [DllImport("libX11.so.6")] static extern unsafe int XLookupString(byte* ereignis, byte* puffer, int laenge, nint symbol, nint stand);
}
