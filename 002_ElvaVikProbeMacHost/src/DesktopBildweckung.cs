namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Weckt das Warten auf ein frisches Bild. Mehrere Meldungen vor dem
/// Warten fallen zu einer zusammen.
/// </summary>
internal sealed class DesktopBildweckung
{
    /// <summary>
    /// A maximum count of 1 makes repeated signals collapse into one.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    internal void Melde()
    {
        // Eine ausstehende Meldung reicht.
        if (_signal.CurrentCount > 0) return;
        // The check and Release can race, so a full semaphore is ignored.
        try { _signal.Release(); }
        catch (SemaphoreFullException) { }
    }

    internal Task<bool> WarteAsync(TimeSpan spaetestens, CancellationToken ct) =>
        _signal.WaitAsync(spaetestens, ct);
}
