namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Liest über die X-Anzeige der Sitzung, ob Escape gerade gedrückt ist. Nach <see cref="Dispose"/>
/// bleibt das Objekt nutzbar: das nächste <see cref="Pruefe"/> öffnet die Anzeige neu.
/// </summary>
/// <param name="systemweg">Ohne X-Anzeige des Benutzers (Systemweg): dort gibt es hier keine
/// Quelle, <see cref="Bereit"/> bleibt false.</param>
/// <param name="unten">Bekommt bei jeder Prüfung den Zustand der Taste.</param>
internal sealed class LokalesEsc(bool systemweg, Action<bool> unten) : IDisposable
{
    private const uint Escape = 0xff1b;
    private readonly byte[] _tasten = new byte[32];
    private nint _anzeige;
    private byte _esc;

    /// <summary>Ob der Zustand der Taste zuletzt gelesen werden konnte.</summary>
    public bool Bereit { get; private set; }

    public void Pruefe()
    {
        if (_anzeige == 0)
        {
            // Ohne Anzeige (etwa reines Wayland) bleibt Bereit false, und es gibt keinen Rückruf.
            if (systemweg || (_anzeige = X11.XOpenDisplay(0)) == 0) { Bereit = false; return; }
            _esc = X11.XKeysymToKeycode(_anzeige, Escape);
        }
        if (_esc == 0 || X11.XQueryKeymap(_anzeige, _tasten) == 0) { Bereit = false; return; }
        Bereit = true;
        unten((_tasten[_esc >> 3] & (1 << (_esc & 7))) != 0);
    }

    public void Dispose()
    {
        if (_anzeige != 0) X11.XCloseDisplay(_anzeige);
        _anzeige = 0;
        Bereit = false;
    }
}
