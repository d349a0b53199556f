using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Gemeinsame Form einer Bildquelle. Die Quelle kennt ihre eigene Größe; Verbund bedeutet
/// dagegen: eine Aufnahme je Einzelbildschirm plus 99 als vorbereitete Zusammenfügung.
/// </summary>
internal interface IDesktopAufnahme
{
    int Breite { get; }
    int Hoehe { get; }
    int Bilder { get; }
    uint DisplayId { get; }
    DesktopBildbereich Bereich { get; }
    /// <summary>
    /// Der Bereich, in <b>Desktopkoordinaten</b> gemessen — derselbe Raum wie der Zeiger 
    /// und die auswählbaren einzelnen Monitore. 
    /// 
    /// <see cref="Bereich"/> baut die zusammengesetzte Bildfläche Baustein für Baustein 
    /// auf, beginnt also bei 0. Sie ist die richtige Grösse für die Bilddaten, aber die 
    /// falsche Grundlage für eine Hitzone, deren Punkte im Desktopraum liegen.
    /// </summary>
    DesktopBildbereich Desktopbereich { get; }
    void FordereSchluesselbild();
    Task StoppeAsync();
    bool GeometrieGueltig => true;
    bool IstVerbund => false;
    Task<bool> PruefeGeometrieAsync() => Task.FromResult(GeometrieGueltig);
}

/// <summary>
/// Hält genau eine aktive Bildquelle. Das Wechselprotokoll ist aus den Scopen gelöst, damit die
/// heikle Reihenfolge ohne Avalonia- oder Medienkern prüfbar bleibt.
/// </summary>
internal sealed class DesktopAufnahmewahl
{
    private readonly Func<int, Action<byte[], bool, long>, Task<IDesktopAufnahme>> _starte;
    private readonly Action<IDesktopAufnahme> _uebernehme;
    private readonly Action<byte[], bool, long> _ausgabe;
    private readonly Action<string> _melde;
    private long _zaehler;
    private long _aktiv;
    private readonly object _bildschloss = new();

    public DesktopAufnahmewahl(Func<int, Action<byte[], bool, long>, Task<IDesktopAufnahme>> starte,
        Action<IDesktopAufnahme> uebernehme, Action<byte[], bool, long> ausgabe, Action<string> melde)
    {
        _starte = starte;
        _uebernehme = uebernehme;
        _ausgabe = ausgabe;
        _melde = melde;
    }

    internal IDesktopAufnahme? Aufnahme { get; private set; }
    internal int Nummer { get; private set; }

    internal async Task StarteAsync(int nummer)
    {
        // Starting while a capture exists is a no-op, so switching must stop first.
        if (Aufnahme is not null) return;
        // Der Bezeichner ist pro Aufnahmelauf einmalig, damit Bilder einer bereits
        // beendeten Aufnahme nicht mehr ausgegeben werden.
        var id = Interlocked.Increment(ref _zaehler);
        IDesktopAufnahme neu;
        neu = await _starte(nummer, (pixel, keyframe, frameId) =>
        {
            // The callback exists before its id becomes active, so frames arriving before the
            // handover or after a stop are dropped. Output runs inside the lock, so a StoppeAsync
            // clearing _aktiv waits for a frame already being delivered.
            lock (_bildschloss) if (_aktiv == id) _ausgabe(pixel, keyframe, frameId);
        });
        try
        {
            // Übergabe *vor* dem Erzwingen des Schlüsselbilds: Der Rahmen liest den
            // Codec; der Auftrag läuft aber im Lesefaden. Wäre sein Lauf schneller
            // fertig, als die Übernahme den Stecker verdrahtet hätte, bliebe der
            // Schlüsselbild-Auftrag stumm.
            _uebernehme(neu);
            Aufnahme = neu;
            Nummer = nummer;
            lock (_bildschloss) _aktiv = id;
            neu.FordereSchluesselbild();
        }
        catch (Exception)
        {
            // A failed handover is unwired completely before the new source is stopped, and then
            // the error is rethrown.
            lock (_bildschloss) _aktiv = 0;
            Aufnahme = null;
            _uebernehme(null);
            await neu.StoppeAsync();
            throw;
        }
    }

    /// <summary>
    /// Beendet die laufende Aufnahme und startet die gewünschte Bildschirmnummer (99 = Verbund).
    /// Die Reihenfolge ist die Sperre: erst stoppen, erst dann Scope und Copier umschalten, erst
    /// danach neu starten. Scheitert der neue Start, wird die vorherige Aufnahme wiederhergestellt,
    /// ersatzweise der erste Bildschirm; der ursprüngliche Fehler wird danach weitergegeben.
    /// </summary>
    internal async Task WechsleAsync(int nummer, bool aufnehmen)
    {
        // Selecting the running single screen again does nothing, but 99 (combined) always
        // restarts.
        if (nummer == Nummer && nummer != 99 && Aufnahme is not null) return;
        var vorher = Nummer;
        var lief = Aufnahme is not null;
        await StoppeAsync();
        // Without capturing, the number is only remembered. Nothing starts until StarteAsync is
        // called with it.
        if (!aufnehmen) { Nummer = nummer; return; }
        try { await StarteAsync(nummer); }
        catch
        {
            if (lief)
            {
                // A restore is tried only if something was running; vorher holds the number from
                // before the stop.
                try { await StarteAsync(vorher); }
                catch (Exception versuch)
                {
                    _melde("Vorherige Aufnahme nicht wiederherstellbar: " + versuch.GetType().Name);
                }
            }
            // Screen 0 is the last resort. It is skipped when screen 0 was the one that just
            // failed to restore.
            if (lief && Aufnahme is null && vorher != 0)
            {
                try { await StarteAsync(0); }
                catch (Exception letzter)
                {
                    _melde("Erster Bildschirm nicht wiederherstellbar: " + letzter.GetType().Name);
                }
            }
            // Restore failures are only reported; the caller always receives the original start
            // error.
            throw;
        }
    }

    internal async Task StoppeAsync()
    {
        // Vor dem Stoppen vom Bild lösen: Der Copier-Lesefaden darf in der
        // Stoppphase und danach kein einziges Mal mehr in den (gleich entsorgten)
        // Encoder greifen.
        lock (_bildschloss) _aktiv = 0;
        // Aufnahme is cleared before awaiting the old source, so the selection already reports no
        // capture while that source is stopping.
        var alt = Aufnahme; Aufnahme = null;
        _uebernehme(null);
        if (alt is not null) await alt.StoppeAsync();
    }
}
