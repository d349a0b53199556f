namespace ElvaVik.Transport.WebRtc;

/// <summary>
/// Takt für Dateien, die der Rechner an den Support schickt, damit sie Bild und Eingaben auf derselben
/// Leitung nicht verdrängen. Beginnt mit 2 MB/s; ein Fenster, das in unter einer Sekunde bestätigt
/// wird, hebt die Rate um die Hälfte (höchstens 16 MB/s), eines, das über drei Sekunden braucht,
/// halbiert sie (mindestens 128 KB/s).
/// </summary>
public sealed class Sendetakt
{
    private const double Anfangsrate = 2_000_000, Hoechstrate = 16_000_000, Mindestrate = 128_000;

    public Sendetakt(Func<long>? uhr = null) => _uhr = uhr ?? (() => Environment.TickCount64);

    /// <summary>Millisekunden-Uhr; Tests setzen eine eigene.</summary>
    private readonly Func<long> _uhr;
    private double _rate = Anfangsrate;
    private long? _naechstesStueck;
    private long? _fensterSeit;

    /// <summary>
    /// Wartezeit vor einem Stück: seine Dauer bei der aktuellen Rate, abzüglich der Zeit seit dem
    /// vorigen Stück, nie unter null.
    /// </summary>
    public TimeSpan Wartezeit(int bytes)
    {
        var jetzt = _uhr();
        // The previous chunk counts from when it was due to go out, i.e. after its own wait.
        var ms = Math.Max(0, bytes * 1000.0 / _rate - (_naechstesStueck is { } vorher ? jetzt - vorher : 0));
        _naechstesStueck = jetzt + (long)ms;
        return TimeSpan.FromMilliseconds(ms);
    }

    /// <summary>Ein Fenster ist hinaus; ab jetzt läuft die Zeit bis zur Bestätigung.</summary>
    public void FensterGesendet() => _fensterSeit = _uhr();

    /// <summary>Das Fenster ist bestätigt: die Dauer bis dahin stellt die Rate nach.</summary>
    public void Quittiert(long bytes)
    {
        if (_fensterSeit is not { } seit)
        {
            return;
        }

        _fensterSeit = null;
        var dauer = _uhr() - seit;
        if (dauer < 1000)
        {
            _rate = Math.Min(_rate * 1.5, Hoechstrate);
        }
        else if (dauer > 3000)
        {
            _rate = Math.Max(_rate / 2, Mindestrate);
        }
    }
}
