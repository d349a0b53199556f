using ElvaVik.Codec.Abstractions;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ElvaVik.Probe.MacHost;

/// <summary>Sucht unter Linux offene Fenster mit Banktiteln (X11 über XCB, Wayland über AT-SPI).</summary>
internal static class BankfensterLinux
{
    /// <summary>
    /// Under Wayland, window titles come from AT-SPI. At most 129 matching windows are reported.
    /// </summary>
    public static string[] Lies() => ((Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") == "wayland"
        ? Atspi() : Xcb())
        .Where(p => BankfensterErkennung.IstBanktitel(p.Titel))
        .Take(129)
        .Select(p => BankfensterErkennung.Kennung(p.Kennung, p.Titel)).ToArray());

    static List<(string Kennung, string Titel)> Xcb()
    {
        var c = xcb_connect(0, out int bildschirm);
        try
        {
            if (c == 0 || xcb_connection_has_error(c) != 0)
                throw new IOException("X11 nicht verfügbar");
            var iterator = xcb_setup_roots_iterator(xcb_get_setup(c));
            // Moves to the screen number that xcb_connect reported. A number beyond the list fails
            // below.
            for (int i = 0; i < bildschirm && iterator.Rest > 0; i++) xcb_screen_next(ref iterator);
            if (iterator.Rest == 0)
                throw new IOException("X11 ohne Bildschirm");
            // The root window is the first field of the screen record.
            int wurzel = Marshal.ReadInt32(iterator.Daten);
            uint liste = Atom("_NET_CLIENT_LIST"), breit = Atom("_NET_WM_NAME"), schmal = Atom("WM_NAME");
            // A missing list, a list not in 32-bit format or more than 256 windows is treated as
            // an error, not as "no windows".
            var fenster = Eigenschaft((uint)wurzel, liste, out byte format) is { } geteilt && format == 32 && geteilt.Length / 4 <= 256
                ? geteilt : throw new IOException("X11-Fensterliste fehlt");
            var befunde = new List<(string Kennung, string Titel)>();
            for (int o = 0; o + 4 <= fenster.Length; o += 4)
            {
                uint id = BitConverter.ToUInt32(fenster, o);
                var titel = Eigenschaft(id, breit, out format) ?? [];
                // Falls back to WM_NAME only when _NET_WM_NAME is empty or missing. Only 8-bit
                // titles are kept.
                if (titel.Length == 0) titel = Eigenschaft(id, schmal, out format) ?? [];
                if (format == 8) befunde.Add(($"x:{id}", Encoding.UTF8.GetString(titel).TrimEnd('\0')));
            }
            return befunde;
        }
        finally { if (c != 0) xcb_disconnect(c); }

        uint Atom(string name)
        {
            // The atom is created if it does not exist yet. free on a null reply or error does
            // nothing.
            nint r = xcb_intern_atom_reply(c, xcb_intern_atom(c, 0, (ushort)name.Length, name), out nint e);
            try
            {
                if (r == 0 || e != 0) throw new IOException("X11-Atom nicht lesbar");
                return (uint)Marshal.ReadInt32(r, 8);
            }
            finally { free(r); free(e); }
        }

        byte[] Eigenschaft(uint fenster, uint atom, out byte format)
        {
            // Reads at most 4096 32-bit units, which is 16384 bytes, of any type.
            nint r = xcb_get_property_reply(c, xcb_get_property(c, 0, fenster, atom, 0, 0, 4096), out nint e);
            format = 0;
            try
            {
                if (r == 0 || e != 0) return null;
                format = Marshal.ReadByte(r, 1);
                int value = xcb_get_property_value_length(r);
                // A nonzero bytes_after at offset 12 means the value was cut off. That throws
                // instead of returning a partial title.
                if (value < 0 || value > 16384 || Marshal.ReadInt32(r, 12) != 0) throw new IOException("X11-Befund zu groß");
                byte[] ergebnis = new byte[value]; Marshal.Copy(xcb_get_property_value(r), ergebnis, 0, value);
                return ergebnis;
            }
            finally { free(r); free(e); }
        }
    }

    static bool _atspiInitialisiert;

    static List<(string Kennung, string Titel)> Atspi()
    {
        // Unter Wayland liefert X11 die Fenster anderer Anwendungen nicht; AT-SPI schon.
        if (!_atspiInitialisiert)
        {
            // Initialised only once per process. Return values other than 0 and 1 count as
            // failure.
            int rueckgabe = atspi_init();
            if (rueckgabe is < 0 or > 1) throw new IOException("AT-SPI nicht verfügbar");
            // Eine hängende Bedienungshilfen-Verbindung darf die Prüfung höchstens 1,2 Sekunden aufhalten.
            atspi_set_timeout(150, 500);
            _atspiInitialisiert = true;
        }
        nint schreibtisch = atspi_get_desktop(0);
        if (schreibtisch == 0) throw new IOException("AT-SPI ohne Desktop");
        Stopwatch zeit = Stopwatch.StartNew();
        List<(string Kennung, string Titel)> befunde = [];
        try
        {
            int anzahl = atspi_accessible_get_child_count(schreibtisch, out nint fehler); Wacheprüfen(fehler);
            // No application at all, or more than 128, is an error, not an empty result.
            if (anzahl is <= 0 or > 128) throw new IOException("AT-SPI-Anwendungsliste fehlt");
            for (int a = 0; a < anzahl; a++)
            {
                nint anwendung = atspi_accessible_get_child_at_index(schreibtisch, a, out fehler); Wacheprüfen(fehler);
                if (anwendung == 0) throw new IOException("AT-SPI-Anwendung fehlt");
                try
                {
                    string name = AtspiName(anwendung); int fenster = atspi_accessible_get_child_count(anwendung, out fehler);
                    Wacheprüfen(fehler);
                    if (fenster is < 0 or > 128) throw new IOException("AT-SPI-Fensterliste unvollständig");
                    for (int f = 0; f < fenster; f++)
                    {
                        nint objekt = atspi_accessible_get_child_at_index(anwendung, f, out fehler); Wacheprüfen(fehler);
                        if (objekt == 0) throw new IOException("AT-SPI-Fenster fehlt");
                        // The ID is built from the application name and window index, so it is not
                        // stable across changes to the window order.
                        try { befunde.Add(($"a:{name}:{f}", AtspiName(objekt))); }
                        finally { g_object_unref(objekt); }
                        if (befunde.Count > 256) throw new IOException("AT-SPI-Fensterliste zu groß");
                    }
                }
                finally { g_object_unref(anwendung); }
            }
            return befunde;
        }
        finally { g_object_unref(schreibtisch); }

        // Each call checks for a GError first. After that, the whole scan may take at most 1200 ms
        // from its start.
        void Wacheprüfen(nint e) { if (e != 0) { g_error_free(e); throw new IOException("AT-SPI-Befund unvollständig"); } if (zeit.ElapsedMilliseconds > 1200) throw new IOException("AT-SPI-Befund veraltet"); }
        string AtspiName(nint a) { nint p = atspi_accessible_get_name(a, out nint e); try { Wacheprüfen(e); return Marshal.PtrToStringUTF8(p) ?? ""; } finally { g_free(p); } }
    }

    struct Iterator { public nint Daten; public int Rest, Index; }

    [DllImport("libxcb.so.1")] static extern nint xcb_connect(nint display, out int screen);
    [DllImport("libxcb.so.1")] static extern void xcb_disconnect(nint c);
    [DllImport("libxcb.so.1")] static extern int xcb_connection_has_error(nint c);
    [DllImport("libxcb.so.1")] static extern nint xcb_get_setup(nint c);
    [DllImport("libxcb.so.1")] static extern Iterator xcb_setup_roots_iterator(nint setup);
    [DllImport("libxcb.so.1")] static extern void xcb_screen_next(ref Iterator it);
    [DllImport("libxcb.so.1")] static extern uint xcb_intern_atom(nint c, byte only, ushort len, string name);
    [DllImport("libxcb.so.1")] static extern nint xcb_intern_atom_reply(nint c, uint cookie, out nint error);
    [DllImport("libxcb.so.1")] static extern uint xcb_get_property(nint c, byte delete, uint window,
        uint property, uint type, uint offset, uint length);
    [DllImport("libxcb.so.1")] static extern nint xcb_get_property_reply(nint c, uint cookie, out nint error);
    [DllImport("libxcb.so.1")] static extern int xcb_get_property_value_length(nint reply);
    [DllImport("libxcb.so.1")] static extern nint xcb_get_property_value(nint reply);
    [DllImport("libc")] static extern void free(nint p);
    [DllImport("libatspi.so.0")] static extern int atspi_init();
    [DllImport("libatspi.so.0")] static extern void atspi_set_timeout(int val, int startup);
    [DllImport("libatspi.so.0")] static extern nint atspi_get_desktop(int i);
    [DllImport("libatspi.so.0")] static extern int atspi_accessible_get_child_count(nint a, out nint error);
    [DllImport("libatspi.so.0")] static extern nint atspi_accessible_get_child_at_index(nint a, int i, out nint error);
    [DllImport("libatspi.so.0")] static extern nint atspi_accessible_get_name(nint a, out nint error);
    [DllImport("libgobject-2.0.so.0")] static extern void g_object_unref(nint p);
    [DllImport("libglib-2.0.so.0")] static extern void g_free(nint p);
    [DllImport("libglib-2.0.so.0")] static extern void g_error_free(nint p);
}
