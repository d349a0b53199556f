using ElvaVik.Probe.MacHost;
using ElvaVik.Transport.WebRtc;

namespace ElvaVik.Host.Sitzung;

/// <summary>
/// Alles, was der Dienst zu einer Betrachterverbindung der Vermittlung hält, vom <c>access</c> bis
/// zum Ende. <see cref="Verbindung"/> ist die Kennung der Verbindung am Hub, <see cref="Betrachter"/>
/// die eigene Kennung des Betrachters aus <c>access</c>.
/// </summary>
internal sealed class Betrachtersitzung(string verbindung)
{
    private readonly List<IceCandidate> _kandidaten = new();

    internal string Verbindung { get; } = verbindung;
    internal string? Betrachter { get; set; }
    internal string? Konto { get; set; }
    internal bool EigenesKonto { get; set; }
    internal bool NurZusehen { get; set; }

    /// <summary>Die angenommene Freigabe; gesetzt mit dem Angebot.</summary>
    internal DesktopSitzungen.Zugang? Zugang { get; set; }

    /// <summary>Die Rechte gelten ab der nächsten Nachricht; das Menü schaltet sie um.</summary>
    internal DesktopRechte Rechte { get; set; } = new();

    internal WebRtcVideoSender? Sender { get; private set; }
    internal DateiEmpfang? Empfang { get; set; }
    internal DateiVersand? Versand { get; set; }

    /// <summary>Der Weg steht, Bild und Steuerung laufen.</summary>
    internal bool Live { get; set; }
    internal bool Beendet { get; set; }

    /// <summary>Ein Kandidat kann vor dem Angebot kommen: dann bleibt er, bis der Sender da ist.</summary>
    internal void Kandidat(IceCandidate kandidat)
    {
        lock (_kandidaten)
        {
            if (Sender is null) _kandidaten.Add(kandidat);
            else Sender.AddIceCandidate(kandidat);
        }
    }

    /// <summary>Setzt den Sender und gibt ihm die gehaltenen Kandidaten.</summary>
    internal void Setze(WebRtcVideoSender sender)
    {
        lock (_kandidaten)
        {
            Sender = sender;
            foreach (var k in _kandidaten) sender.AddIceCandidate(k);
            _kandidaten.Clear();
        }
    }
}
