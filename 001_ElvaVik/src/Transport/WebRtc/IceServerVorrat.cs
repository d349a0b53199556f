namespace ElvaVik.Transport.WebRtc;

/// <summary>
/// Gemeinsamer Vorrat der ICE-Listen je Vermittlungsdienst und Token. Gleichzeitige Abfragen teilen
/// sich einen laufenden Abruf; ein Ergebnis gilt fünf Minuten, weil TURN-Zugangsdaten ablaufen.
/// Eine leere Liste wird nicht behalten. Wirft nie: ein gescheiterter Abruf ergibt eine leere Liste.
/// </summary>
public sealed class IceServerVorrat
{
    private static readonly TimeSpan Haltbarkeit = TimeSpan.FromMinutes(5);
    private readonly Func<string, string, Task<IReadOnlyList<IceServerSetting>>> _abrufen;
    private readonly object _schloss = new();
    private readonly Dictionary<(string Server, string Token), (Task<IReadOnlyList<IceServerSetting>> Abruf, long Seit)> _vorrat = new();

    public IceServerVorrat(Func<string, string, Task<IReadOnlyList<IceServerSetting>>> abrufen) => _abrufen = abrufen;

    public Task<IReadOnlyList<IceServerSetting>> HoleAsync(string serverUrl, string token)
    {
        lock (_schloss)
        {
            var jetzt = Environment.TickCount64;
            if (_vorrat.TryGetValue((serverUrl, token), out var eintrag)
                && !(eintrag.Abruf.IsCompleted && (eintrag.Abruf.Result.Count == 0 || jetzt - eintrag.Seit > Haltbarkeit.TotalMilliseconds)))
            {
                return eintrag.Abruf;
            }

            var abruf = AbrufenAsync(serverUrl, token);
            _vorrat[(serverUrl, token)] = (abruf, jetzt);
            return abruf;
        }
    }

    private async Task<IReadOnlyList<IceServerSetting>> AbrufenAsync(string serverUrl, string token)
    {
        try
        {
            return await _abrufen(serverUrl, token) ?? Array.Empty<IceServerSetting>();
        }
        catch (Exception)
        {
            return Array.Empty<IceServerSetting>();
        }
    }
}
