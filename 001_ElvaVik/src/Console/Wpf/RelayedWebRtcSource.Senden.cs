using Microsoft.AspNetCore.SignalR.Client;

namespace ElvaVik.Console.Wpf;

public sealed partial class RelayedWebRtcSource
{
    /// <summary>
    /// Eine Signalisierung über den Vermittlungsdienst an den Rechner. Ohne verbundenen Dienst
    /// geschieht nichts; ein Fehler wird nur mitgeschrieben, nie geworfen.
    /// </summary>
    private async Task SendSafeAsync(string kind, string payload)
    {
        try
        {
            if (_signaling is { State: HubConnectionState.Connected } signalisierung)
                _ = await signalisierung.InvokeAsync<bool>("SignalToHost", _hostId, kind, payload);
        }
        catch (Exception ex)
        {
            Mitschreiben("× " + kind + ": " + ex.GetType().Name);
        }
    }
}
