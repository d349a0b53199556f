using System.Runtime.InteropServices;

namespace ElvaVik.Probe.MacHost;

/// <summary>Schmale Xlib-Anbindung (libX11, libXrandr, libXtst): Anzeige öffnen, Bildschirme
/// auflisten, Bild lesen und Eingaben über XTEST einspeisen. Jeder Nutzer öffnet seine eigene
/// Verbindung und nutzt sie aus einer Aufgabe zur Zeit.</summary>
internal static unsafe class X11
{
    private const string Lib = "libX11.so.6";
    private const string Randr = "libXrandr.so.2";
    private const string Test = "libXtst.so.6";

    /// <summary>Der vordere Teil von Xlibs <c>XImage</c> (x86-64); nur über den Zeiger gelesen.</summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct XImage
    {
        [FieldOffset(0)] public int Width;
        [FieldOffset(4)] public int Height;
        [FieldOffset(16)] public nint Data;
        [FieldOffset(40)] public int Depth;
        [FieldOffset(44)] public int BytesPerLine;
        [FieldOffset(48)] public int BitsPerPixel;
    }

    /// <summary>Öffnet die Anzeige aus <c>DISPLAY</c>; wirft, wenn das nicht geht.</summary>
    internal static nint Oeffne()
    {
        var anzeige = XOpenDisplay(0);
        if (anzeige == 0)
            throw new InvalidOperationException($"X-Anzeige \"{Environment.GetEnvironmentVariable("DISPLAY")}\" lässt sich nicht öffnen.");
        return anzeige;
    }

    [DllImport(Lib)] internal static extern nint XOpenDisplay(nint name);
    [DllImport(Lib)] internal static extern int XCloseDisplay(nint anzeige);
    [DllImport(Lib)] internal static extern int XDefaultScreen(nint anzeige);
    [DllImport(Lib)] internal static extern int XDisplayWidth(nint anzeige, int schirm);
    [DllImport(Lib)] internal static extern int XDisplayHeight(nint anzeige, int schirm);
    [DllImport(Lib)] internal static extern nint XDefaultRootWindow(nint anzeige);
    [DllImport(Lib)] internal static extern nint XGetImage(nint anzeige, nint zeichnung, int x, int y, uint breite, uint hoehe, ulong ebenen, int format);
    /// <summary>Gibt ein Bild aus <see cref="XGetImage"/> frei.</summary>
    [DllImport(Lib, EntryPoint = "XDestroyImage")] internal static extern int Freigeben(nint abbild);
    [DllImport(Lib)] internal static extern int XFlush(nint anzeige);
    [DllImport(Lib)] internal static extern int XSync(nint anzeige, int verwerfen);
    [DllImport(Lib)] internal static extern int XFree(nint daten);
    [DllImport(Lib)] internal static extern nint XInternAtom(nint anzeige, string name, int nurVorhandene);
    [DllImport(Lib)] internal static extern int XGetWindowProperty(nint anzeige, nint fenster, nint eigenschaft, long versatz, long laenge,
        int loeschen, nint art, out nint echteArt, out int echtesFormat, out ulong anzahl, out ulong rest, out nint daten);
    [DllImport(Lib)] internal static extern int XQueryPointer(nint anzeige, nint fenster, out nint wurzel, out nint kind,
        out int wurzelX, out int wurzelY, out int fensterX, out int fensterY, out uint maske);
    [DllImport(Lib)] internal static extern byte XKeysymToKeycode(nint anzeige, nuint zeichen);
    /// <summary>Füllt 32 Bytes: je ein Bit pro Tastencode, gesetzt = gedrückt.</summary>
    [DllImport(Lib)] internal static extern int XQueryKeymap(nint anzeige, byte[] tasten);

    [DllImport(Test)] internal static extern int XTestQueryExtension(nint anzeige, out int ereignis, out int fehler, out int haupt, out int neben);
    [DllImport(Test)] internal static extern int XTestFakeMotionEvent(nint anzeige, int schirm, int x, int y, ulong verzug);
    [DllImport(Test)] internal static extern int XTestFakeButtonEvent(nint anzeige, uint knopf, int gedrueckt, ulong verzug);
    [DllImport(Test)] internal static extern int XTestFakeKeyEvent(nint anzeige, uint tastencode, int gedrueckt, ulong verzug);

    [DllImport(Randr)] private static extern nint XRRGetMonitors(nint anzeige, nint fenster, int aktive, out int anzahl);
    [DllImport(Randr)] private static extern void XRRFreeMonitors(nint monitore);
    [DllImport(Randr)] private static extern nint XRRGetScreenResourcesCurrent(nint anzeige, nint fenster);
    [DllImport(Randr)] private static extern void XRRFreeScreenResources(nint mittel);
    [DllImport(Randr)] private static extern nint XRRGetOutputInfo(nint anzeige, nint mittel, nint ausgang);
    [DllImport(Randr)] private static extern void XRRFreeOutputInfo(nint info);
    [DllImport(Randr)] private static extern nint XRRGetCrtcInfo(nint anzeige, nint mittel, nint crtc);
    [DllImport(Randr)] private static extern void XRRFreeCrtcInfo(nint info);

    /// <summary>Die Monitore in RandR-Reihenfolge (diese Reihenfolge ist die Bildschirmnummer).
    /// Nie leer: ohne RandR oder Monitore gilt der ganze Standardbildschirm.</summary>
    internal static Bildschirm[] Bildschirme(nint anzeige)
    {
        var liste = new List<Bildschirm>();
        try
        {
            var monitore = XRRGetMonitors(anzeige, XDefaultRootWindow(anzeige), 1, out var anzahl);
            if (monitore != 0)
            {
                // XRRMonitorInfo: 56 Bytes; primary @8, x @20, y @24, width @28, height @32.
                var m = (byte*)monitore;
                for (var i = 0; i < anzahl; i++, m += 56)
                    liste.Add(new Bildschirm(*(int*)(m + 20), *(int*)(m + 24), *(int*)(m + 28), *(int*)(m + 32), *(int*)(m + 8) != 0));
                XRRFreeMonitors(monitore);
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        if (liste.Count == 0)
        {
            var schirm = XDefaultScreen(anzeige);
            return [new Bildschirm(0, 0, XDisplayWidth(anzeige, schirm), XDisplayHeight(anzeige, schirm), true)];
        }
        // Ohne ausgewiesenen Hauptschirm gilt der erste als Hauptschirm.
        if (!liste.Exists(b => b.Haupt)) liste[0] = liste[0] with { Haupt = true };
        return liste.ToArray();
    }

    /// <summary>Die angeschlossenen, eingeschalteten Ausgänge mit Namen und Fläche (schon gedreht);
    /// leer, wenn RandR nichts meldet.</summary>
    internal static LinuxMonitorlage[] BenannteBildschirme(nint anzeige)
    {
        var mittel = XRRGetScreenResourcesCurrent(anzeige, XDefaultRootWindow(anzeige));
        if (mittel == 0) return [];
        var liste = new List<LinuxMonitorlage>();
        // Ein CRTC, der während des Lesens verschwindet, gibt BadRRCrtc: ohne Handler endete der Prozess.
        using var fehler = new X11Bildfehler(anzeige);
        try
        {
            var anzahl = *(int*)((byte*)mittel + 32);
            var ausgaenge = *(nint**)((byte*)mittel + 40);
            for (var i = 0; i < anzahl; i++)
            {
                var ausgang = XRRGetOutputInfo(anzeige, mittel, ausgaenge[i]);
                if (ausgang == 0) continue;
                try
                {
                    var a = (byte*)ausgang;
                    var crtc = *(nint*)(a + 8);
                    if (*(ushort*)(a + 48) != 0 || crtc == 0) continue;
                    var info = XRRGetCrtcInfo(anzeige, mittel, crtc);
                    if (info == 0) continue;
                    var c = (byte*)info;
                    if (*(nint*)(c + 24) != 0)
                        liste.Add(new LinuxMonitorlage(Marshal.PtrToStringUTF8(*(nint*)(a + 16), *(int*)(a + 24)),
                            new DesktopBildbereich(*(int*)(c + 8), *(int*)(c + 12), (int)*(uint*)(c + 16), (int)*(uint*)(c + 20))));
                    XRRFreeCrtcInfo(info);
                }
                finally { XRRFreeOutputInfo(ausgang); }
            }
        }
        finally { XRRFreeScreenResources(mittel); }
        return liste.ToArray();
    }
}
