namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Bildquelle des Verbunds unter X11: liest jeden Monitorbereich aus dem Wurzelfenster. X liefert
/// den Desktop schon gedreht, darum wird nur skaliert.
/// </summary>
internal sealed unsafe class X11Verbundquelle : ILinuxVerbundquelle
{
    private readonly nint _anzeige, _wurzel;
    private readonly X11Bildfehler _fehler;
    private readonly LinuxAnordnung _lage;
    private readonly object _schloss = new();
    private long _geprueft = Environment.TickCount64;
    private bool _gueltig = true;

    public IReadOnlyList<DesktopBildbereich> Bereiche { get; }
    public DesktopBildbereich Desktopbereich { get; }

    internal X11Verbundquelle()
    {
        _anzeige = X11.Oeffne();
        try
        {
            _wurzel = X11.XDefaultRootWindow(_anzeige);
            _lage = LinuxDesktoplage.Aktuell ?? new LinuxAnordnung(DateTime.UtcNow, X11.BenannteBildschirme(_anzeige));
            if (!LinuxDesktoplage.Pruefe(_lage, DateTime.UtcNow))
                throw new InvalidOperationException("Die X11-Bildschirmanordnung ist nicht verwendbar.");
            Desktopbereich = DesktopBildbereich.Umfasse(_lage.Monitore.Select(m => m.Bereich));
            // Wie beim DRM-Verbund: nach X, dann Y geordnet, jeder Bereich einmal, höchstens vier.
            Bereiche = _lage.Monitore.Select(m => m.Bereich).OrderBy(b => b.X).ThenBy(b => b.Y).Distinct().Take(4).ToArray();
            _fehler = new X11Bildfehler(_anzeige);
        }
        catch
        {
            X11.XCloseDisplay(_anzeige);
            throw;
        }
    }

    /// <summary>
    /// Vergleicht höchstens alle 2 s die Anordnung mit einer frisch gelesenen, über eine eigene
    /// Verbindung, damit der Lesefaden seine nicht teilen muss.
    /// </summary>
    public bool GeometrieGueltig
    {
        get
        {
            lock (_schloss)
            {
                if (Environment.TickCount64 - _geprueft < 2000) return _gueltig;
                _geprueft = Environment.TickCount64;
                var anzeige = X11.Oeffne();
                try { _gueltig = LinuxDesktoplage.GleicheAnordnung(_lage, new LinuxAnordnung(DateTime.UtcNow, X11.BenannteBildschirme(anzeige))); }
                finally { X11.XCloseDisplay(anzeige); }
                return _gueltig;
            }
        }
    }

    public int Lies(DesktopVerbund plan, byte[] bild)
    {
        var gelesen = 0;
        for (var i = 0; i < Bereiche.Count; i++)
        {
            var b = Bereiche[i];
            _fehler.Leere();
            var abbild = X11.XGetImage(_anzeige, _wurzel, b.X, b.Y, (uint)b.Breite, (uint)b.Hoehe, ulong.MaxValue, 2);
            // Ein Bereich außerhalb des Bildschirms (etwa nach einer Verkleinerung) bleibt schwarz.
            if (abbild == 0 || _fehler.Aufgetreten)
            {
                if (abbild != 0) X11.Freigeben(abbild);
                plan.LeereTeil(i, bild, plan.Breite * 4);
                continue;
            }
            try
            {
                var d = (X11.XImage*)abbild;
                if (d->BitsPerPixel != 32) throw new NotSupportedException($"Farbtiefe {d->BitsPerPixel} Bit wird nicht unterstützt (erwartet 32).");
                plan.Kopiere(i, new ReadOnlySpan<byte>((byte*)d->Data, d->BytesPerLine * (d->Height - 1) + d->Width * 4),
                    d->Width, d->Height, d->BytesPerLine, bild, plan.Breite * 4);
                gelesen++;
            }
            finally { X11.Freigeben(abbild); }
        }
        return gelesen;
    }

    public void Dispose()
    {
        _fehler.Dispose();
        X11.XCloseDisplay(_anzeige);
    }
}
