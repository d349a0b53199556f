/*
 * Runs one tool of the remote machine by id, under the lock, and only if the session is open, the
 * id is in the cached tool list and fewer than four runs are pending. For runs that carry a path,
 * EigeneWerkzeuge.DarfStarten must also allow it. Then a qf-run message goes out with a fresh tag,
 * and the result keyed by that tag is awaited for up to 90 seconds.
 */
using System.Text.Json;

namespace ElvaVik.Probe.Kern;

public sealed partial class Fernsitzung
{
    private TaskCompletionSource<IReadOnlyList<Werkzeug>>? _werkzeugliste;

    public bool EigeneWerkzeugeErlaubt { get; private set; }

    /// <summary>
    /// Ein Werkzeug des entfernten Rechners ausfuehren. Gibt <c>Angenommen=false</c>, wenn kein
    /// Befehl geschickt wurde.
    /// </summary>
    public async Task<Werkzeugergebnis> FuehreWerkzeugAsync(string id, string? path = null)
    {
        var antwort = new TaskCompletionSource<Werkzeugergebnis>(TaskCreationOptions.RunContinuationsAsynchronously);
        var tag = Guid.NewGuid().ToString("N");
        lock (_werkzeugSchloss)
        {
            var werkzeug = _werkzeuge.FirstOrDefault(w => w.Id == id);
            if (!IstOffen || werkzeug is null || _werkzeugauftraege.Count >= 4) return new(false, false, "");
            // A run counts as carrying a path if the tool declares one, a path is passed, or the
            // id is one of the two named ids.
            var traegtPfad = werkzeug.MitPfad || path is not null || id is "explorer-pfad" or "ordner-inhalt";
            if (traegtPfad && !EigeneWerkzeuge.DarfStarten(EigeneWerkzeugeErlaubt, Zielsystem, id, path, werkzeug.MitPfad))
                return new(false, false, "");
            _werkzeugauftraege[tag] = antwort;
        }
        try
        {
            _quelle.SendControl(JsonSerializer.Serialize(new { kind = "qf-run", id, path = path?.Trim(), tag }));
            // A timeout gives Angenommen=true, Gelungen=false, because the command was already
            // sent; a session end throws OperationCanceledException instead.
            return await antwort.Task.WaitAsync(TimeSpan.FromSeconds(90), _ende.Token);
        }
        catch (TimeoutException) { return new(true, false, ""); }
        finally { lock (_werkzeugSchloss) _werkzeugauftraege.Remove(tag); }
    }

    public sealed record Werkzeug(string Id, string Titel, string Kategorie, bool MitAusgabe, bool MitPfad = false);
}
