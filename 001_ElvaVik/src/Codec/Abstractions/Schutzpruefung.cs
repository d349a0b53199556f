namespace ElvaVik.Codec.Abstractions;

/// <summary>Momentaufnahme der Schutzprüfung.</summary>
public sealed record Schutzpruefstand(string Kennung, long Revision, bool Gesperrt, bool Bereit, bool EscBereit, Schutzmeldung? Meldung);

/// <summary>
/// Die gemeinsame Schutzprüfung: Solange ein Bankfenster offen ist, das der Nutzer vor Ort nicht
/// durch langes Drücken auf "Ja" freigegeben hat, ist das Bild gesperrt. Esc bei gesperrtem Bild
/// ist die Notbremse. Befunde, Halten und Esc kommen aus dem Schild; alle Zugriffe über eine Sperre.
/// </summary>
public class Schutzpruefung
{
    /// <summary>So lange muss "Ja" gehalten werden, bis die offenen Bankfenster freigegeben sind.</summary>
    private const long HaltezeitMs = 3000;
    /// <summary>Ein Befund, der älter ist, gilt nicht mehr: die Erkennung ist dann nicht bereit.</summary>
    private const long FrischeMs = 3000;

    private readonly object _schloss = new();
    private readonly Action<bool> _setzeSperre;
    private readonly Func<long> _uhr;
    private readonly HashSet<string> _offen = [], _freigegeben = [];
    private string _kennung = "";
    private long _revision, _letzterBefund;
    private bool _gesperrt, _bereit, _escBereit;

    /// <param name="setzeSperre">Schaltet die Bildsperre des Rechners (true = schwärzen).</param>
    /// <param name="uhr">Zeit in Millisekunden; ohne Angabe <see cref="Environment.TickCount64"/>.</param>
    public Schutzpruefung(Action<bool> setzeSperre, Func<long>? uhr = null)
    {
        _setzeSperre = setzeSperre;
        _uhr = uhr ?? (() => Environment.TickCount64);
    }

    public Schutzpruefstand Stand
    {
        get
        {
            lock (_schloss)
                return new(_kennung, _revision, _gesperrt, _bereit, _escBereit, new Schutzmeldung(_gesperrt));
        }
    }

    /// <summary>Beginnt den Schutz einer Folge von Sitzungen unter einer neuen Kennung.</summary>
    public void Beginne(string kennung)
    {
        lock (_schloss)
        {
            if (kennung == _kennung) return;
            Zuruecksetzen();
            _kennung = kennung;
            _letzterBefund = _uhr();
        }
    }

    /// <summary>Beendet den Schutz, wenn die letzte Sitzung vorbei ist; eine Sperre fällt.</summary>
    public void Beende()
    {
        lock (_schloss) Zuruecksetzen();
    }

    /// <summary>Ein Befund, der zu lange aus ist, macht die Erkennung unbereit.</summary>
    public void PruefeFrische()
    {
        lock (_schloss)
            if (_uhr() - _letzterBefund > FrischeMs) _bereit = _escBereit = false;
    }

    /// <summary>
    /// Bankfenster-Befund des Schilds. Ein neues, nicht freigegebenes Fenster sperrt; ohne solche
    /// Fenster fällt die Sperre. Ein Befund ohne funktionierende Erkennung lässt die Sperre, wie sie ist.
    /// </summary>
    public void Befund(string kennung, string[] fenster, bool bereit, bool escBereit, string quelle)
    {
        lock (_schloss)
        {
            if (_kennung.Length == 0 || kennung != _kennung) return;
            _letzterBefund = _uhr();
            _bereit = bereit;
            _escBereit = escBereit;
            if (!bereit) return;
            // Geschlossene Fenster verlieren ihre Freigabe; öffnen sie wieder, sperren sie erneut.
            _freigegeben.IntersectWith(fenster);
            var offen = fenster.Where(f => !_freigegeben.Contains(f)).ToHashSet();
            // Jede Änderung der offenen Fenster gibt eine neue Revision: ein laufendes Halten gilt nur für die alte.
            if (!_offen.SetEquals(offen))
            {
                _offen.Clear();
                _offen.UnionWith(offen);
                if (offen.Count > 0) _revision++;
            }
            Sperre(_offen.Count > 0);
        }
    }

    /// <summary>
    /// Langes Drücken auf "Ja" im Schutzdialog: passen Kennung und Revision und ist die Haltezeit
    /// erreicht, gelten die offenen Fenster als freigegeben.
    /// </summary>
    public void Halten(string kennung, long revision, string? halteId, bool aktiv, long dauerMs)
    {
        lock (_schloss)
        {
            if (!aktiv || halteId is null || kennung != _kennung || revision != _revision
                || !_gesperrt || !_bereit || dauerMs < HaltezeitMs) return;
            _freigegeben.UnionWith(_offen);
            _offen.Clear();
            Sperre(false);
        }
    }

    /// <summary>Esc vor Ort. true = Notbremse: Esc gedrückt, während das Bild gesperrt ist.</summary>
    public bool Esc(bool unten, bool aktiv)
    {
        lock (_schloss) return unten && aktiv && _gesperrt;
    }

    private void Sperre(bool gesperrt)
    {
        if (gesperrt == _gesperrt) return;
        _gesperrt = gesperrt;
        _setzeSperre(gesperrt);
    }

    private void Zuruecksetzen()
    {
        _kennung = "";
        _offen.Clear();
        _freigegeben.Clear();
        _bereit = _escBereit = false;
        Sperre(false);
    }
}
