using ElvaVik.Transport.WebRtc;

namespace ElvaVik.Console.Wpf;

/// <summary>
/// Der Tonanschluss einer Verbindung. Der Rechner sendet keinen Ton; gemerkt wird nur der
/// Empfänger, an dem ein Ton ankäme.
/// </summary>
public sealed class Tonanschluss
{
    private WebRtcVideoReceiver? _empfaenger;

    public void Verbinde(WebRtcVideoReceiver empfaenger) => _empfaenger = empfaenger;
}
