using System.Linq;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Berechtigungsflächen der Fernsteuerung (Eingabe, System, Zwischenablage, Dateien).
/// Das Bild ist immer erlaubt.
/// </summary>
internal sealed record DesktopRechte(bool Eingabe = true, bool System = true,
                                     bool Zwischenablage = true, bool Dateien = true)
{
    /// <summary>Die erteilten Rechte als kommagetrennte Liste; das Bild ist immer dabei.</summary>
    internal string AlsText()
        => string.Join(",", new (bool An, string Artname)[] { (true, "bild"), (Eingabe, "eingabe"),
            (Zwischenablage, "zwischenablage"), (Dateien, "dateien"), (System, "system") }
            .Where(x => x.An).Select(x => x.Artname));

    /// <summary>Ob die Rechte eine eingehende Nachrichtenart zulassen; unbekannte Arten
    /// sind erlaubt.</summary>
    internal bool Erlaubt(string art) => art switch
    {
        "move" or "char" or "button" or "wheel" or "key" => Eingabe,
        "clip-get" or "clip-set" => Zwischenablage,
        "sa-run" or "qf-run" or "aktion" or "cad" => System,
        not null when art.StartsWith("file-", StringComparison.Ordinal) => Dateien,
        _ => true,
    };

    internal DesktopRechte Schalte(string feld) => feld switch
    {
        "eingabe" => this with { Eingabe = !Eingabe },
        "system" => this with { System = !System },
        "zwischenablage" => this with { Zwischenablage = !Zwischenablage },
        "dateien" => this with { Dateien = !Dateien },
        _ => this,
    };
}
