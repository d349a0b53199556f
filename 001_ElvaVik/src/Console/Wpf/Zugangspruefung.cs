using System.Net;

namespace ElvaVik.Console.Wpf;

/// <summary>Erkennt, dass der Vermittlungsdienst die eigene Anmeldung nicht mehr annimmt.</summary>
public static class Zugangspruefung
{
    private static readonly HashSet<string> Gemeldet = new(StringComparer.Ordinal);

    /// <summary>Einmal je Anmeldung: der Dienst hat sie abgewiesen, die Oberfläche meldet ab.</summary>
    public static event Action<string>? TokenAbgelehnt;

    /// <summary>
    /// True, wenn der Dienst genau diese Anmeldung abgewiesen hat (401 bei nicht leerer Anmeldung).
    /// Jeder andere Status ändert nichts.
    /// </summary>
    public static bool PruefeAblehnung(HttpStatusCode status, string token)
    {
        if (status != HttpStatusCode.Unauthorized || string.IsNullOrWhiteSpace(token)) return false;
        bool neu;
        lock (Gemeldet) neu = Gemeldet.Add(token);
        if (neu) TokenAbgelehnt?.Invoke(token);
        return true;
    }
}
