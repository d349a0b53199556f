namespace ElvaVik.Console.Wpf;

/// <summary>
/// Die Ablehnungswörter, die der Rechner als <c>Message</c> einer Zugangsantwort schickt. Zu jedem
/// gibt es den Text <c>T.Gast.Fehler.&lt;Wort&gt;</c>.
/// </summary>
internal static class Fremdzugangsmeldung
{
    private static readonly string[] Woerter =
        ["Abgelehnt", "Belegt", "Gesperrt", "Widerrufen", "PinFalsch", "PinAbgelaufen", "ZuVieleVersuche"];

    /// <summary>Das Wort, wenn die Meldung genau eines davon ist; sonst null (freier Text).</summary>
    public static string? Schluessel(string text) =>
        Array.Find(Woerter, w => string.Equals(w, text, StringComparison.Ordinal));
}
