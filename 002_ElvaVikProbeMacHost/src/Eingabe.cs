/*
 * Turns each JSON control line from a viewer into input events, either through the uinput devices
 * taken from Systemgeraete or through an X11 connection with XTEST opened by the constructor. The
 * constructor also loads an xkb keymap from rule names (the devices' Regeln or the root window's
 * property), which the character path uses to find a key plus Shift/AltGr state for each
 * character. Bearbeite parses a line under one lock and dispatches to Bewege, Druecke, Tippe or
 * Rolle, while Druecke records held codes in _unten so AbschliessenAsync can release them in
 * reverse order. After AbschliessenAsync or Dispose, every further line is ignored.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Spielt die Eingaben des Betrachters ein: je Zeile eine Steuermeldung (<c>move</c>,
/// <c>button</c>, <c>key</c>, <c>char</c>, <c>wheel</c>, <c>cad</c>). Mit
/// <see cref="Systemgeraete"/> über uinput, sonst über X11/XTEST. Zeichen werden nach der
/// aktuellen Tastaturbelegung getippt.
/// </summary>
internal sealed class Eingabe : IDisposable
{
    /// <summary>Die uinput-Geräte des Systemwegs; null = X11.</summary>
    internal static Uinput? Systemgeraete { get; set; }

    /// <summary>
    /// evdev codes pressed directly by Tippe and Umschaltplan; Umschaltplan treats the two shift
    /// codes as one modifier but AltGr as a single key.
    /// </summary>
    private const ushort Umschalt = 42, UmschaltRechts = 54, AltGr = 100, Enter = 28, Tab = 15;
    /// <summary>X-Tastennummer je Maustaste 0..4 (links, rechts, Mitte, zurück, vor).</summary>
    private static readonly uint[] XKnoepfe = [1, 3, 2, 8, 9];

    private readonly Action<string> _melde;
    private readonly object _schloss = new();
    /// <summary>
    /// Copied from the static property at construction, so later changes to Systemgeraete do not
    /// affect this instance.
    /// </summary>
    private readonly Uinput? _geraete;
    /// <summary>
    /// Native handles where 0 means absent; Bearbeite drops every line when _anzeige is 0 and no
    /// devices exist, and only the character path needs _belegung.
    /// </summary>
    private nint _anzeige, _kontext, _belegung;
    // Gedrückte Tasten und Maustasten (evdev-Codes) in der Reihenfolge des Drückens.
    private readonly List<ushort> _unten = [];
    /// <summary>
    /// Only touched under _schloss, either through Bereich or from Bewege, which runs inside
    /// Bearbeite's lock.
    /// </summary>
    private DesktopBildbereich? _bereich;
    /// <summary>
    /// Set once by AbschliessenAsync; Bearbeite and the character loop both check it.
    /// </summary>
    private bool _fertig;
    /// <summary>
    /// Written only under _schloss but read by Ereignisse without the lock, hence the volatile
    /// read.
    /// </summary>
    private int _ereignisse;

    internal int Ereignisse => Volatile.Read(ref _ereignisse);

    /// <summary>Der Zeigerraum in Desktop-Koordinaten; null = der ganze Desktop.</summary>
    internal DesktopBildbereich? Bereich
    {
        get { lock (_schloss) return _bereich; }
        set { lock (_schloss) _bereich = value; }
    }

    internal Eingabe(Action<string> melde)
    {
        _melde = melde;
        _geraete = Systemgeraete;
        string[] regeln;
        if (_geraete is not null) regeln = _geraete.Regeln;
        else
        {
            try
            {
                _anzeige = X11.Oeffne();
                // Without XTEST the display is closed and _anzeige reset, so the keymap is never
                // loaded and every line is dropped.
                if (X11.XTestQueryExtension(_anzeige, out _, out _, out _, out _) == 0)
                {
                    melde("Eingabe: der X-Server kann kein XTEST, Eingaben werden übergangen.");
                    X11.XCloseDisplay(_anzeige);
                    _anzeige = 0;
                    return;
                }
            }
            catch (Exception e) when (e is InvalidOperationException or DllNotFoundException)
            {
                melde("Eingabe: " + e.Message + " Eingaben werden übergangen.");
                _anzeige = 0;
                return;
            }
            // Only reached on the X path; with uinput the rule names come from the devices
            // instead.
            regeln = XkbRegeln(_anzeige);
        }
        try
        {
            // A missing libxkbcommon leaves _belegung at 0 instead of failing construction.
            _kontext = Xkb.xkb_context_new(0);
            if (_kontext != 0) _belegung = Belegung(_kontext, regeln);
        }
        catch (DllNotFoundException) { }
        // A missing keymap only disables "char" lines; keys, buttons, moves and the wheel still
        // work.
        if (_belegung == 0)
            melde($"Eingabe: Tastaturbelegung {string.Join('/', regeln)} nicht ladbar, Zeichen werden übergangen.");
    }

    /// <summary>Die Regelnamen aus <c>_XKB_RULES_NAMES</c> am Wurzelfenster, sonst evdev/pc105/us.</summary>
    private static string[] XkbRegeln(nint anzeige)
    {
        // Slots are rules, model, layout, variant and options, kept as defaults for whatever the
        // property does not supply.
        string[] regeln = ["evdev", "pc105", "us", "", ""];
        var atom = X11.XInternAtom(anzeige, "_XKB_RULES_NAMES", 1);
        // With only_if_exists set to 1 the atom is 0 when the server never defined it.
        if (atom == 0 || X11.XGetWindowProperty(anzeige, X11.XDefaultRootWindow(anzeige), atom, 0, 1024, 0, 0,
                out _, out var format, out var anzahl, out _, out var daten) != 0 || daten == 0)
            return regeln;
        // The property holds NUL-separated strings; any other format yields no parts. For example
        // "a\0b\0c" gives three parts, replacing the first three slots while variant and options
        // stay empty.
        var teile = format == 8 ? Marshal.PtrToStringUTF8(daten, (int)anzahl).Split('\0') : [];
        // Freed only after the managed string has been copied out.
        X11.XFree(daten);
        for (var i = 0; i < Math.Min(5, teile.Length); i++) regeln[i] = teile[i];
        return regeln;
    }

    /// <summary>Übersetzt die Belegung mit libxkbcommon; 0, wenn das nicht geht. Leere Namen
    /// nehmen den Vorgabewert der Bibliothek.</summary>
    internal static nint Belegung(nint kontext, string[] regeln)
    {
        // Empty names become null pointers so libxkbcommon uses its defaults; freeing a zero
        // pointer does nothing.
        var zeiger = regeln.Select(r => r.Length == 0 ? 0 : Marshal.StringToHGlobalAnsi(r)).ToArray();
        try
        {
            var namen = new Xkb.RuleNames { rules = zeiger[0], model = zeiger[1], layout = zeiger[2], variant = zeiger[3], options = zeiger[4] };
            return Xkb.xkb_keymap_new_from_names(kontext, ref namen, 0);
        }
        finally { foreach (var z in zeiger) Marshal.FreeHGlobal(z); }
    }

    /// <summary>Wendet eine Steuermeldung an; eine unlesbare Zeile wird gemeldet und übergangen.</summary>
    internal void Bearbeite(string zeile)
    {
        // One lock orders all events and the _unten bookkeeping against AbschliessenAsync and
        // Dispose.
        lock (_schloss)
        {
            if (_fertig || (_anzeige == 0 && _geraete is null)) return;
            try
            {
                using var dokument = JsonDocument.Parse(zeile);
                var m = dokument.RootElement;
                // An unknown kind matches no case and is ignored without a message.
                switch (m.GetProperty("kind").GetString())
                {
                    case "move":
                        Bewege(m.GetProperty("x").GetDouble(), m.GetProperty("y").GetDouble());
                        break;
                    case "button":
                        // Buttons 0..4 map onto consecutive codes starting at
                        // Uinput.ErsteMaustaste; other numbers are ignored.
                        var knopf = m.GetProperty("button").GetInt32();
                        var unten = m.GetProperty("down").GetBoolean();
                        if (knopf is >= 0 and <= 4) Druecke((ushort)(Uinput.ErsteMaustaste + knopf), unten);
                        break;
                    case "key":
                        // A Windows virtual-key code, translated by Evdev; unknown codes are
                        // reported and no key is sent.
                        var vk = m.GetProperty("key").GetInt32();
                        var gedrueckt = m.GetProperty("down").GetBoolean();
                        if (Evdev(vk) is { } code) Druecke(code, gedrueckt);
                        else _melde($"Eingabe: Tastencode 0x{vk:X2} unbekannt.");
                        break;
                    case "char":
                        Tippe(m.GetProperty("text").GetString() ?? throw new InvalidOperationException("text fehlt"));
                        break;
                    case "wheel":
                        // Each step is one wheel notch, so delta 50 gives 20 upward notches and
                        // delta 0 gives none.
                        var schritte = Math.Clamp(m.GetProperty("delta").GetInt32(), -20, 20);
                        for (var i = 0; i < Math.Abs(schritte); i++) Rolle(schritte > 0);
                        break;
                    case "cad":
                        // The same codes the Tasten table gives for VK 0x11, 0x12 and 0x2E,
                        // pressed in that order and released in reverse.
                        foreach (var c in new ushort[] { 29, 56, 111 }) Druecke(c, true);
                        foreach (var c in new ushort[] { 111, 56, 29 }) Druecke(c, false);
                        break;
                }
                // Xlib buffers XTEST requests, so they are flushed once per line; the uinput path
                // skips this.
                if (_anzeige != 0) X11.XFlush(_anzeige);
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException
                or FormatException or ArgumentException)
            {
                // A malformed line is only reported, so later lines are still handled.
                _melde("Eingabe: Zeile übergangen (" + e.Message + ")");
            }
        }
    }

    private void Bewege(double x, double y)
    {
        if (_geraete is null)
        {
            var schirm = X11.XDefaultScreen(_anzeige);
            // Without a set area, the default screen's full size is used as the pointer space;
            // screen -1 means the current screen.
            var (px, py) = (_bereich ?? new(0, 0, X11.XDisplayWidth(_anzeige, schirm), X11.XDisplayHeight(_anzeige, schirm))).Maus(x, y);
            X11.XTestFakeMotionEvent(_anzeige, -1, (int)Math.Round(px), (int)Math.Round(py), 0);
            _ereignisse++;
            return;
        }
        // Der Gerätebereich 0..65535 deckt die Hülle aller Bildschirme.
        var d = LinuxDesktoplage.Aktuell is { } lage
            ? DesktopBildbereich.Umfasse(lage.Monitore.Select(m => m.Bereich))
            : DesktopBildbereich.Umfasse(Aufnahme.BildschirmeAsync().GetAwaiter().GetResult()
                .Select(b => new DesktopBildbereich(b.X, b.Y, b.Width, b.Height)));
        // Maps into the hull of all monitors, then makes the point relative to the hull's origin.
        var (zx, zy) = (_bereich ?? d).Maus(x, y);
        _geraete.Zeige(Geraetewert(Math.Round(zx) - d.X, d.Breite), Geraetewert(Math.Round(zy) - d.Y, d.Hoehe));
        _ereignisse += 2;
    }

    /// <summary>
    /// Scales a pixel position to 0..65535 across the size: with width 1920, position 1919 gives
    /// 65535 and 960 gives 32785. Max(1, ...) avoids dividing by zero for widths of 0 or 1, and the
    /// clamp catches points outside the hull.
    /// </summary>
    private static int Geraetewert(double lage, int groesse)
        => (int)Math.Clamp(Math.Round(lage * 65535 / Math.Max(1, groesse - 1)), 0, 65535);

    /// <summary>Drückt oder löst eine Taste (evdev-Code) oder Maustaste (ab BTN_LEFT) und führt den Zustand nach.</summary>
    private void Druecke(ushort code, bool unten)
    {
        // Removing before re-adding moves a pressed code to the end of the release order; war
        // marks a second press without release, which the devices receive as a repeat.
        var war = _unten.Remove(code);
        if (unten) _unten.Add(code);
        if (_geraete is not null) _geraete.Taste(code, unten, wiederholt: unten && war);
        else if (code >= Uinput.ErsteMaustaste) X11.XTestFakeButtonEvent(_anzeige, XKnoepfe[code - Uinput.ErsteMaustaste], unten ? 1 : 0, 0);
        else X11.XTestFakeKeyEvent(_anzeige, code + 8u, unten ? 1 : 0, 0);
        // X buttons come from XKnoepfe, and X keycodes are the evdev code plus 8.
        _ereignisse++;
    }

    private void Rolle(bool weg)
    {
        if (_geraete is not null)
        {
            _geraete.Rad(weg ? 1 : -1);
            _ereignisse++;
            return;
        }
        // X reports the wheel as buttons 4 and 5, each notch being a press and release.
        X11.XTestFakeButtonEvent(_anzeige, weg ? 4u : 5u, 1, 0);
        X11.XTestFakeButtonEvent(_anzeige, weg ? 4u : 5u, 0, 0);
        _ereignisse += 2;
    }

    private void Tippe(string text)
    {
        // CRLF and lone CR become LF so each line break types one Enter; runes keep characters
        // outside the BMP whole.
        foreach (var zeichen in text.Replace("\r\n", "\n").Replace('\r', '\n').EnumerateRunes())
        {
            if (zeichen.Value == '\n') { Tippe(Enter); continue; }
            if (zeichen.Value == '\t') { Tippe(Tab); continue; }
            // Other control characters are skipped, as is all text when no keymap loaded.
            if (Rune.IsControl(zeichen) || _belegung == 0) continue;
            if (Suche(_belegung, zeichen.Value) is not { } treffer)
            {
                _melde($"Eingabe: Zeichen U+{zeichen.Value:X4} ist in der Belegung nicht erreichbar.");
                continue;
            }
            // The plan is built from the modifiers currently held in _unten; the last delegate
            // turns false once _fertig is set.
            var plan = Umschaltplan(treffer.Umschalt, treffer.AltGr, _unten.Contains);
            TextUmschalt.Ausfuehren(plan, Druecke, () => Tippe(treffer.Code), () => !_fertig);
        }
    }

    private void Tippe(ushort code)
    {
        // Goes through Druecke so the tap also passes through _unten bookkeeping.
        Druecke(code, true);
        Druecke(code, false);
    }

    /// <summary>Die Schritte an Umschalt und AltGr, die ein Zeichen braucht, bei gegebenem Tastenzustand.</summary>
    internal static (ushort Code, bool Druecken)[] Umschaltplan(bool umschalt, bool altGr, Func<ushort, bool> unten)
        => [.. TextUmschalt.Plane(Umschalt, UmschaltRechts, unten(Umschalt), unten(UmschaltRechts), umschalt),
            .. TextUmschalt.Plane(AltGr, AltGr, unten(AltGr), unten(AltGr), altGr)];

    /// <summary>
    /// Sucht die Taste (evdev-Code) und die Umschaltung, mit der die erste Gruppe der Belegung
    /// das Zeichen liefert; nur Umschalt und AltGr (Mod5) zählen, ohne Umschaltung zuerst.
    /// Null, wenn es so nicht erreichbar ist (auch nur über Tottasten).
    /// </summary>
    internal static unsafe (ushort Code, bool Umschalt, bool AltGr)? Suche(nint belegung, int zeichen)
    {
        // Keysym 0 means the character has no keysym at all.
        var symbol = Xkb.xkb_utf32_to_keysym((uint)zeichen);
        if (symbol == 0) return null;
        // Modifier indices become bit masks so they can be compared with the level masks below.
        var umschalt = 1u << (int)Xkb.xkb_keymap_mod_get_index(belegung, "Shift");
        var altGr = 1u << (int)Xkb.xkb_keymap_mod_get_index(belegung, "Mod5");
        var masken = stackalloc uint[16];
        // Scans every keycode and level of layout 0; the first acceptable match wins.
        for (var taste = Xkb.xkb_keymap_min_keycode(belegung); taste <= Xkb.xkb_keymap_max_keycode(belegung); taste++)
            for (var stufe = 0u; stufe < Xkb.xkb_keymap_num_levels_for_key(belegung, taste, 0); stufe++)
            {
                // Only levels that produce exactly this one keysym count.
                if (Xkb.xkb_keymap_key_get_syms_by_level(belegung, taste, 0, stufe, out var syms) != 1 || syms[0] != symbol) continue;
                var anzahl = (int)Xkb.xkb_keymap_key_get_mods_for_level(belegung, taste, 0, stufe, masken, 16);
                uint? gewaehlt = null;
                for (var i = 0; i < anzahl; i++)
                    if ((masken[i] & ~(umschalt | altGr)) == 0 && (gewaehlt is null || masken[i] == 0)) gewaehlt = masken[i];
                // xkb keycodes are evdev codes plus 8, so keycode 38 becomes evdev 30; codes below
                // 8 have no evdev code.
                if (gewaehlt is { } maske && taste >= 8)
                    return ((ushort)(taste - 8), (maske & umschalt) != 0, (maske & altGr) != 0);
            }
        return null;
    }

    /// <summary>Windows-Tastencode → evdev-Code (Tastenlage einer US-Belegung); null = unbekannt.</summary>
    internal static ushort? Evdev(int vk) => vk switch
    {
        >= 0x30 and <= 0x39 => Ziffern[vk - 0x30],
        >= 0x41 and <= 0x5A => Buchstaben[vk - 0x41],
        >= 0x60 and <= 0x69 => Ziffernblock[vk - 0x60],
        >= 0x70 and <= 0x79 => (ushort)(59 + vk - 0x70),
        0x7A => 87,
        0x7B => 88,
        >= 0x7C and <= 0x87 => (ushort)(183 + vk - 0x7C),
        _ => Tasten.TryGetValue(vk, out var code) ? code : null,
    };

    /// <summary>
    /// Indexed by the VK offset in Evdev: VK 0x30 reads Ziffern[0] = 11, VK 0x41 reads
    /// Buchstaben[0] = 30.
    /// </summary>
    private static readonly ushort[] Ziffern = [11, 2, 3, 4, 5, 6, 7, 8, 9, 10];
    private static readonly ushort[] Buchstaben = [30, 48, 46, 32, 18, 33, 34, 35, 23, 36, 37, 38, 50, 49, 24, 25, 16, 19, 31, 20, 22, 47, 17, 45, 21, 44];
    private static readonly ushort[] Ziffernblock = [82, 79, 80, 81, 75, 76, 77, 71, 72, 73];
    /// <summary>
    /// Codes outside the ranges in Evdev; anything absent here makes Evdev return null.
    /// </summary>
    private static readonly Dictionary<int, ushort> Tasten = new()
    {
        [0x08] = 14, [0x09] = 15, [0x0D] = 28, [0x10] = 42, [0xA0] = 42, [0xA1] = 54, [0x11] = 29, [0xA2] = 29,
        [0xA3] = 97, [0x12] = 56, [0xA4] = 56, [0xA5] = 100, [0x13] = 119, [0x14] = 58, [0x1B] = 1, [0x20] = 57,
        [0x21] = 104, [0x22] = 109, [0x23] = 107, [0x24] = 102, [0x25] = 105, [0x26] = 103, [0x27] = 106, [0x28] = 108,
        [0x2C] = 99, [0x2D] = 110, [0x2E] = 111, [0x5B] = 125, [0x5C] = 126, [0x5D] = 127, [0x6A] = 55, [0x6B] = 78,
        [0x6D] = 74, [0x6E] = 83, [0x6F] = 98, [0x90] = 69, [0x91] = 70, [0xBA] = 39, [0xBB] = 13, [0xBC] = 51,
        [0xBD] = 12, [0xBE] = 52, [0xBF] = 53, [0xC0] = 41, [0xDB] = 26, [0xDC] = 43, [0xDD] = 27, [0xDE] = 40,
        [0xE2] = 86, [0xAD] = 113, [0xAE] = 114, [0xAF] = 115, [0xB0] = 163, [0xB1] = 165, [0xB2] = 166, [0xB3] = 164,
    };

    /// <summary>Löst alle noch gedrückten Tasten (in umgekehrter Reihenfolge) und nimmt danach keine Zeilen mehr an.</summary>
    internal Task AbschliessenAsync()
    {
        lock (_schloss)
        {
            if (_fertig) return Task.CompletedTask;
            // Walking backwards keeps indices valid while each release removes its code from
            // _unten.
            for (var i = _unten.Count - 1; i >= 0; i--) Druecke(_unten[i], false);
            // Waits until the X server has handled the releases before the connection can be
            // closed.
            if (_anzeige != 0) X11.XSync(_anzeige, 0);
            _fertig = true;
        }
        return Task.CompletedTask;
    }

    /// <summary>Schließt ab und gibt X-Verbindung und Belegung frei; die Systemgeräte bleiben.</summary>
    public void Dispose()
    {
        // The returned task is already complete, so all releases are done before the handles are
        // freed.
        AbschliessenAsync();
        lock (_schloss)
        {
            if (_anzeige != 0) X11.XCloseDisplay(_anzeige);
            if (_belegung != 0) Xkb.xkb_keymap_unref(_belegung);
            if (_kontext != 0) Xkb.xkb_context_unref(_kontext);
            // Zeroing the handles makes a second Dispose free nothing twice; the devices are not
            // disposed here.
            _anzeige = _belegung = _kontext = 0;
        }
    }
}
