namespace ElvaVik.Console.Wpf;

/// <summary>
/// Gemeinsamer Anschluss fuer Meldungen dieser Klassenbibliothek.
///
/// <see cref="Protokoll"/> ist ein Anschluss, kein Schreiber: der ausloesende Teil nimmt die
/// Meldung an und zeigt sie, oder tut es nicht.
/// </summary>
public static class App
{
    /// <summary>Der ausloesende Teil nimmt Meldungen an. Unbelegt bleibt sie stumm.</summary>
    public static System.Action<string>? Protokoll { get; set; }

    /// <summary>Eine Meldung, ohne dass ein <c>catch</c> still schluckt; mit Ausnahme
    /// werden deren Typ und Text angehaengt.</summary>
    public static void Diagnose(string text, System.Exception? ex = null) =>
        Protokoll?.Invoke(ex is null ? text : $"{text}: {ex.GetType().Name} {ex.Message}");
}
