using Microsoft.AspNetCore.SignalR.Client;

namespace ElvaVik.Console.Wpf;

/// <summary>Zeiten der Signalisierungsverbindung zum Vermittlungsdienst.</summary>
internal static class HubTuning
{
    /// <summary>
    /// Setzt die Fristen und gibt dieselbe Verbindung zurück. Die Serverfrist bleibt mindestens
    /// doppelt so lang wie das Lebenszeichen des Dienstes (15 s); ein Wiederverbinden gibt es nicht.
    /// </summary>
    public static HubConnection Tuned(HubConnection verbindung)
    {
        verbindung.ServerTimeout = TimeSpan.FromSeconds(30);
        verbindung.KeepAliveInterval = TimeSpan.FromSeconds(10);
        verbindung.HandshakeTimeout = TimeSpan.FromSeconds(15);
        return verbindung;
    }
}
