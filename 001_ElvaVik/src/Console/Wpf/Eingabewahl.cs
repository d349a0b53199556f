namespace ElvaVik.Console.Wpf;

/// <summary>Der Weg, auf dem eine Eingabe zum Rechner geht.</summary>
internal enum Eingabeweg
{
    /// <summary>Kein Weg offen: die Eingabe wird nicht gesendet.</summary>
    Keiner,
    /// <summary>Der P2P-Datenkanal.</summary>
    Datenkanal,
    /// <summary>Über den Vermittlungsdienst ("steuerung").</summary>
    Vermittlung,
}

/// <summary>Wahl des Eingabewegs: bevorzugt der P2P-Datenkanal, sonst der Vermittlungsdienst.</summary>
internal static class Eingabewahl
{
    public static Eingabeweg Waehle(bool datenkanalOffen, bool vermittlungVerbunden) =>
        datenkanalOffen ? Eingabeweg.Datenkanal
        : vermittlungVerbunden ? Eingabeweg.Vermittlung
        : Eingabeweg.Keiner;

    /// <summary>Ob überhaupt ein Weg für Eingaben offen ist.</summary>
    public static bool Steuerbar(bool datenkanalOffen, bool vermittlungVerbunden) =>
        Waehle(datenkanalOffen, vermittlungVerbunden) != Eingabeweg.Keiner;
}
