namespace ElvaVik.Codec.Abstractions;

/// <summary>Schutzstand, wie ihn der Betrachter vom Rechner gemeldet bekommt.</summary>
public sealed record Schutzmeldung(bool Gesperrt);

/// <summary>
/// Drahtform des Schutzstands: Steuermeldung <c>{"kind":"schutz-status","schutz":"gesperrt"|"frei"}</c>.
/// Rechner und Betrachter nutzen dieselbe Kodierung.
/// </summary>
public static class Schutzstatus
{
    /// <summary>Der Wert für das Feld <c>schutz</c>.</summary>
    public static string Text(Schutzmeldung meldung) => meldung.Gesperrt ? "gesperrt" : "frei";

    /// <summary>
    /// Liest eine Steuermeldung der Art <c>schutz-status</c>; jede andere Art und jeder unlesbare
    /// Wert ergibt null.
    /// </summary>
    public static Schutzmeldung? LiesMeldung(string art, string? wert) =>
        art != "schutz-status" ? null
        : string.Equals(wert, "gesperrt", StringComparison.OrdinalIgnoreCase) ? new Schutzmeldung(true)
        : string.Equals(wert, "frei", StringComparison.OrdinalIgnoreCase) ? new Schutzmeldung(false)
        : null;
}
