using System.Runtime.InteropServices;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Zwei virtuelle Eingabegeräte über <c>/dev/uinput</c> (Systemweg): eine Tastatur und ein
/// absoluter Zeiger mit Tasten und Rad. Der Zeigerbereich 0..65535 deckt den ganzen Desktop.
/// </summary>
internal sealed unsafe class Uinput : IDisposable
{
    private const ulong UI_SET_EVBIT = 0x40045564, UI_SET_KEYBIT = 0x40045565, UI_SET_RELBIT = 0x40045566,
        UI_SET_ABSBIT = 0x40045567, UI_DEV_SETUP = 0x405c5503, UI_ABS_SETUP = 0x401c5504, UI_DEV_CREATE = 0x5501, UI_DEV_DESTROY = 0x5502;
    private const ushort EV_SYN = 0, EV_KEY = 1, EV_REL = 2, EV_ABS = 3, REL_X = 0, REL_WHEEL = 8, ABS_X = 0, ABS_Y = 1;
    /// <summary>Erste Maustaste (BTN_LEFT); bis BTN_EXTRA (0x114) gehen die Tasten an den Zeiger.</summary>
    internal const ushort ErsteMaustaste = 0x110;
    internal const string Tastaturname = "elvavik Tastatur", Zeigername = "elvavik Zeiger";

    // Eingabe (Sitzungsfaden) und Wecke (Aufnahmefaden) schreiben gleichzeitig.
    private readonly object _schloss = new();
    private readonly int _tastatur, _zeiger;
    private int _geschlossen;

    /// <summary>Die Tastaturbelegung, z. B. „de (nodeadkeys)“.</summary>
    internal string Beschreibung { get; }

    /// <summary>XKB-Regelnamen der Belegung: Regeln, Modell, Belegung, Variante, Optionen.</summary>
    internal string[] Regeln { get; }

    private Uinput(int tastatur, int zeiger, string[] regeln)
    {
        _tastatur = tastatur;
        _zeiger = zeiger;
        Regeln = regeln;
        Beschreibung = regeln[2] + (regeln[3].Length > 0 ? $" ({regeln[3]})" : "");
    }

    /// <summary>Legt beide Geräte an; wirft <see cref="InvalidOperationException"/>, wenn
    /// <c>/dev/uinput</c> fehlt, nicht schreibbar ist oder ein ioctl scheitert.</summary>
    internal static Uinput Erzeuge()
    {
        var tastatur = Oeffne(Tastaturname, fd =>
        {
            Setze(fd, UI_SET_EVBIT, EV_KEY);
            for (var code = 1; code < 256; code++) Setze(fd, UI_SET_KEYBIT, code);
        }, absolut: false);
        try
        {
            var zeiger = Oeffne(Zeigername, fd =>
            {
                Setze(fd, UI_SET_EVBIT, EV_KEY);
                for (var code = ErsteMaustaste; code <= 0x114; code++) Setze(fd, UI_SET_KEYBIT, code);
                Setze(fd, UI_SET_EVBIT, EV_REL);
                Setze(fd, UI_SET_RELBIT, REL_X);
                Setze(fd, UI_SET_RELBIT, REL_WHEEL);
                Setze(fd, UI_SET_EVBIT, EV_ABS);
                Setze(fd, UI_SET_ABSBIT, ABS_X);
                Setze(fd, UI_SET_ABSBIT, ABS_Y);
            }, absolut: true);
            return new Uinput(tastatur, zeiger, LiesRegeln());
        }
        catch
        {
            Schliesse(tastatur);
            throw;
        }
    }

    private static int Oeffne(string name, Action<int> faehigkeiten, bool absolut)
    {
        var fd = Libc.open("/dev/uinput", Libc.O_WRONLY | Libc.O_NONBLOCK | Libc.O_CLOEXEC);
        if (fd < 0) throw Fehler("/dev/uinput öffnen");
        try
        {
            faehigkeiten(fd);
            // uinput_setup: input_id (bustype, vendor, product, version), name[80], ff_effects_max.
            var setup = stackalloc byte[92];
            new Span<byte>(setup, 92).Clear();
            ((ushort*)setup)[0] = 0x06; // BUS_VIRTUAL
            ((ushort*)setup)[1] = 0x1209;
            ((ushort*)setup)[2] = absolut ? (ushort)2 : (ushort)1;
            ((ushort*)setup)[3] = 1;
            System.Text.Encoding.ASCII.GetBytes(name, new Span<byte>(setup + 8, 79));
            if (Libc.ioctl(fd, UI_DEV_SETUP, setup) < 0) throw Fehler("UI_DEV_SETUP");
            // uinput_abs_setup: code, dann input_absinfo (value, minimum, maximum, …).
            var abs = stackalloc int[7];
            new Span<int>(abs, 7).Clear();
            abs[3] = 65535;
            if (absolut)
                foreach (var achse in new[] { ABS_X, ABS_Y })
                {
                    *(ushort*)abs = achse;
                    if (Libc.ioctl(fd, UI_ABS_SETUP, abs) < 0) throw Fehler("UI_ABS_SETUP");
                }
            if (Libc.ioctlWert(fd, UI_DEV_CREATE, 0) < 0) throw Fehler("UI_DEV_CREATE");
            return fd;
        }
        catch
        {
            Libc.close(fd);
            throw;
        }
    }

    private static void Setze(int fd, ulong anfrage, int wert)
    {
        if (Libc.ioctlWert(fd, anfrage, wert) < 0) throw Fehler($"ioctl 0x{anfrage:x} {wert}");
    }

    private static InvalidOperationException Fehler(string schritt)
    {
        var nummer = Marshal.GetLastPInvokeError();
        return new InvalidOperationException($"uinput: {schritt} fehlgeschlagen (errno {nummer}: {Marshal.GetPInvokeErrorMessage(nummer)})");
    }

    /// <summary>Belegung aus <c>/etc/default/keyboard</c>; ohne Datei „us“.</summary>
    private static string[] LiesRegeln()
    {
        var werte = new Dictionary<string, string>();
        try
        {
            foreach (var zeile in File.ReadLines("/etc/default/keyboard"))
                if (zeile.Split('=', 2) is [var name, var wert]) werte[name.Trim()] = wert.Trim().Trim('"');
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        string Wert(string name, string sonst) => werte.TryGetValue(name, out var w) && w.Length > 0 ? w : sonst;
        return ["evdev", Wert("XKBMODEL", "pc105"), Wert("XKBLAYOUT", "us"), Wert("XKBVARIANT", ""), Wert("XKBOPTIONS", "")];
    }

    /// <summary>Taste oder Maustaste (ab <see cref="ErsteMaustaste"/>) drücken, lösen oder wiederholen.</summary>
    internal void Taste(ushort code, bool unten, bool wiederholt = false)
        => Sende(code >= ErsteMaustaste ? _zeiger : _tastatur, (EV_KEY, code, wiederholt ? 2 : unten ? 1 : 0));

    /// <summary>Zeiger auf den Gerätewert 0..65535 je Achse setzen.</summary>
    internal void Zeige(int ax, int ay) => Sende(_zeiger, (EV_ABS, ABS_X, ax), (EV_ABS, ABS_Y, ay));

    /// <summary>Ein Radschritt; positiv = vom Benutzer weg.</summary>
    internal void Rad(int schritt) => Sende(_zeiger, (EV_REL, REL_WHEEL, schritt));

    /// <summary>
    /// Weckt einen abgeschalteten Bildschirm: ein Zeigerschritt hin und zurück, damit der Zeiger
    /// bleibt, wo er ist (ein absolutes oder leeres Ereignis würde ihn versetzen oder verworfen).
    /// </summary>
    internal void Wecke()
    {
        Sende(_zeiger, (EV_REL, REL_X, 1));
        Sende(_zeiger, (EV_REL, REL_X, -1));
    }

    private void Sende(int fd, params ReadOnlySpan<(ushort Art, ushort Code, int Wert)> ereignisse)
    {
        lock (_schloss)
        {
            if (_geschlossen != 0) return;
            foreach (var e in ereignisse) Schreibe(fd, e.Art, e.Code, e.Wert);
            Schreibe(fd, EV_SYN, 0, 0);
        }
    }

    private static void Schreibe(int fd, ushort art, ushort code, int wert)
    {
        // input_event: timeval (16 Bytes, 0: der Kern stempelt), type, code, value.
        var ereignis = stackalloc byte[24];
        new Span<byte>(ereignis, 16).Clear();
        *(ushort*)(ereignis + 16) = art;
        *(ushort*)(ereignis + 18) = code;
        *(int*)(ereignis + 20) = wert;
        Libc.write(fd, ereignis, 24);
    }

    private static void Schliesse(int fd)
    {
        Libc.ioctlWert(fd, UI_DEV_DESTROY, 0);
        Libc.close(fd);
    }

    public void Dispose()
    {
        lock (_schloss)
        {
            if (Interlocked.Exchange(ref _geschlossen, 1) != 0) return;
            Schliesse(_tastatur);
            Schliesse(_zeiger);
        }
    }
}
