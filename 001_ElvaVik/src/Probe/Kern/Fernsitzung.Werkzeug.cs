using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ElvaVik.Console.Wpf;

namespace ElvaVik.Probe.Kern;

public sealed partial class Fernsitzung
{
    /// <summary>Ergebnis eines Werkzeugs: angenommen, gelungen und seine Ausgabe.</summary>
    public sealed record Werkzeugergebnis(bool Angenommen, bool Gelungen, string Ausgabe);

    /// <summary>
    /// Only a JSON true counts. The string "true" or the number 1 yields false.
    /// </summary>
    internal static bool IstWahr(JsonElement w, string n) => w.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>Die Werkzeuge des entfernten Rechners; leer, wenn die Sitzung nicht offen ist oder keine Antwort kommt.</summary>
    public async Task<IReadOnlyList<Werkzeug>> HoleWerkzeugeAsync()
    {
        TaskCompletionSource<IReadOnlyList<Werkzeug>> anfrage;
        lock (_werkzeugSchloss)
        {
            if (!IstOffen) return Array.Empty<Werkzeug>();
            // Once tools are known, they are returned without asking the remote computer again.
            if (_werkzeuge.Count > 0) return _werkzeuge;
            // Concurrent callers share a single pending request.
            anfrage = _werkzeugliste ?? (_werkzeugliste = new(TaskCreationOptions.RunContinuationsAsynchronously));
        }
        try
        {
            _quelle.SendControl("{\"kind\":\"qf-list\"}");
            // A timeout yields an empty list rather than an exception. The end of the session
            // still throws OperationCanceledException.
            return await anfrage.Task.WaitAsync(TimeSpan.FromSeconds(8), _ende.Token);
        }
        catch (TimeoutException) { return Array.Empty<Werkzeug>(); }
        finally { lock (_werkzeugSchloss) if (ReferenceEquals(_werkzeugliste, anfrage)) _werkzeugliste = null; }
    }

    /// <summary>Ein Textfeld aus der fernen Meldung, auf <paramref name="max"/> Zeichen begrenzt.</summary>
    internal static string Feldtext(JsonElement w, string n, int max = 1000) =>
        w.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "")[..Math.Min((v.GetString() ?? "").Length, max)]
            : "";

    /// <summary>Ein Wahrheitswert aus der fernen Meldung.</summary>
    internal static bool Bejaht(JsonElement w, string n) =>
        w.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>Ein Textfeld aus der fernen Meldung, auf <paramref name="max"/> Zeichen begrenzt.</summary>
    internal static string Kurztext(JsonElement w, string n, int max) => w.TryGetProperty(n, out var v)
        && v.ValueKind == JsonValueKind.String ? (v.GetString()?[..Math.Min(v.GetString()?.Length ?? 0, max)]) ?? "" : "";
}
