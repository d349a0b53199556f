namespace ElvaVik.Probe.MacHost;

internal sealed partial class DesktopFamilienalarm
{
    /// <summary>So oft und so lange wird ein unbestätigtes Ende nachgemeldet.</summary>
    private const int HoechsteEndversuche = 20;
    private static readonly TimeSpan HoechstesAlter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Ein Beobachtungsschritt: Sitzungen, die nicht mehr laufen, melden ihr Ende an "stand", bis
    /// es bestätigt ist (oder nach 20 Versuchen bzw. 10 Minuten); bei der laufenden Sitzung geht
    /// eine geänderte Liste der verbundenen Konten als Zwischenstand hinaus. Ist gerade eine
    /// Meldung unterwegs, entfällt der Schritt.
    /// </summary>
    private async Task PruefeAsync()
    {
        if (!await _senden.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            var aktuell = _aktuell();
            foreach (var (kennung, beobachtung) in _offen.ToArray())
            {
                if (aktuell?.Kennung != kennung) beobachtung.Beendet = true;
                if (beobachtung.Beendet)
                {
                    beobachtung.Endversuche++;
                    var antwort = await SendeAsync(beobachtung.Sitzung, true, false, _ende.Token).ConfigureAwait(false);
                    if (antwort?.AlarmId is not null || beobachtung.Endversuche >= HoechsteEndversuche
                        || _uhr() - beobachtung.Seit >= HoechstesAlter)
                        _offen.Remove(kennung);
                    continue;
                }
                var konten = Konten(aktuell!.Verbunden);
                if (konten.SequenceEqual(beobachtung.Sitzung.Verbunden)) continue;
                var neu = new Beobachtung(beobachtung.Sitzung with { Verbunden = konten }, beobachtung.Seit);
                _offen[kennung] = neu;
                await SendeAsync(neu.Sitzung, false, false, _ende.Token).ConfigureAwait(false);
            }
        }
        finally { _senden.Release(); }
    }
}
