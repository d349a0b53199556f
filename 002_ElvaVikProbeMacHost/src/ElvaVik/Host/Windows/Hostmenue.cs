using ElvaVik.Shell.Windows;

namespace ElvaVik.Host.Windows;

/// <summary>Was das Hostmenü zeigt: Fassung, laufende Sitzungen, Freigaben und getrennte Helfer.</summary>
internal sealed class Menuezustand
{
    public string Fassung { get; init; } = "";
    public bool AustauschordnerVorhanden { get; init; }
    public bool AktualisierungMoeglich { get; init; }
    public Sitzungseintrag[] Sitzungen { get; init; } = [];
    public Freigabeeintrag[] Freigaben { get; init; } = [];
    /// <summary>Namen der getrennten Helfer, die wieder zugelassen werden können.</summary>
    public string[] Getrennte { get; init; } = [];
}

/// <summary>Eine laufende Sitzung: Betrachter-Id, Name, Rückruf und ihre Rechte in der Reihenfolge von <c>DesktopRechte</c>.</summary>
internal sealed record Sitzungseintrag(string Id, string Name, string Rueckruf, bool Eingabe, bool System, bool Zwischenablage, bool Dateien);

/// <summary>Eine gespeicherte 12-Stunden-Freigabe eines Betrachters.</summary>
internal sealed record Freigabeeintrag(string Id, string Name, DateTime BisUtc);

/// <summary>Baut das Hostmenü (Tray und Rechte-Seite) nach dem gemeinsamen Menüvertrag.</summary>
internal static class Hostmenue
{
    /// <summary>Die vier Rechte in der Reihenfolge von <c>DesktopRechte</c>: Feld für <c>DesktopRechte.Schalte</c> und Textschlüssel.</summary>
    internal static readonly (string, string)[] Rechtefelder =
        [("eingabe", "H.Recht.Eingabe"), ("system", "H.Recht.System"), ("zwischenablage", "H.Recht.Zwischenablage"), ("dateien", "H.Recht.Dateien")];

    private static readonly Menuepunkt Trenner = new() { Trenner = true };

    /// <summary>
    /// Die Einträge immer mit "fassung" (die Über-Seite liest ihn). Die Texte kommen aus
    /// <see cref="Hostsprache"/>; der Aufrufer hat sie zuvor auf <paramref name="sprache"/> bestimmt.
    /// </summary>
    internal static Menuepunkt[] Baue(Menuezustand zustand, Hostsprachwahl sprache)
    {
        var punkte = new List<Menuepunkt>
        {
            new() { Id = "fassung", Beschriftung = T("H.Menue.Fassung", zustand.Fassung), Infozeile = true, Aktiviert = false },
            new() { Id = "kennung", Beschriftung = T("H.Menue.Kennung"), Hervorgehoben = true },
            Trenner,
        };
        foreach (var s in zustand.Sitzungen)
        {
            bool[] an = [s.Eingabe, s.System, s.Zwischenablage, s.Dateien];
            punkte.Add(new()
            {
                Id = "rechte." + s.Id, Beschriftung = T("H.Menue.Rechte", s.Name),
                Untermenue = Rechtefelder.Select((f, i) => new Menuepunkt
                    { Id = $"rechte.{s.Id}.{f.Item1}", Beschriftung = T(f.Item2), Ankreuzbar = true, Angehakt = an[i] }).ToArray(),
            });
            punkte.Add(new() { Id = "trennen." + s.Id, Beschriftung = T("H.Menue.Trennen", s.Name) });
        }
        // Eine Freigabe ohne laufende Sitzung lässt sich ebenso widerrufen.
        foreach (var f in zustand.Freigaben.Where(f => zustand.Sitzungen.All(s => s.Id != f.Id)))
            punkte.Add(new() { Id = "trennen." + f.Id, Beschriftung = T("H.Menue.Widerrufen", f.Name, f.BisUtc.ToLocalTime()) });
        if (zustand.Getrennte.Length > 0)
            punkte.Add(new() { Id = "wiederzulassen", Beschriftung = T("H.Menue.WiederZulassen", string.Join(", ", zustand.Getrennte)) });
        if (punkte.Count > 3) punkte.Add(Trenner);
        if (zustand.AustauschordnerVorhanden) punkte.Add(new() { Id = "austausch", Beschriftung = T("H.Menue.Austausch") });
        if (zustand.AktualisierungMoeglich) punkte.Add(new() { Id = "aktualisieren", Beschriftung = T("H.Menue.Aktualisieren") });
        punkte.Add(new() { Id = "schutzengel", Beschriftung = T("H.Engel.Fenstertitel") });
        punkte.Add(new() { Id = "einstellungen", Beschriftung = T("H.Einst.Kopf") });
        return punkte.ToArray();
    }

    private static string T(string schluessel, params object?[] werte) => Hostsprache.Text(schluessel, werte);
}
