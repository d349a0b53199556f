using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ElvaVik.Console.Wpf;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Tests;

/// <summary>Die Tests verändern Umgebung und Sprachwahl des Prozesses und laufen deshalb allein.</summary>
[CollectionDefinition("Betrachter", DisableParallelization = true)]
public sealed class BetrachterSammlung;

/// <summary>Die Aufgaben der Betrachterbibliothek, die ohne laufenden Rechner gehen: Adressbuch, eigene
/// Werkzeuge, Texte, Meldungen des Rechners.</summary>
[Collection("Betrachter")]
public sealed class BetrachterTests : IDisposable
{
    private readonly string _ordner = Directory.CreateTempSubdirectory("elvavik-betrachter-").FullName;
    private readonly string? _vorher = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    // Die Kontodateien liegen unter ApplicationData, unter Linux also in XDG_CONFIG_HOME.
    public BetrachterTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _ordner);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _vorher);
        Directory.Delete(_ordner, true);
    }

    /// <summary>Ein Adressbuch mit je einem Verzeichniseintrag pro Buchstabe (Kennung = Name = Buchstabe).</summary>
    private static HostBook Buch(string konto, string namen)
    {
        var buch = new HostBook(konto);
        foreach (var n in namen) buch.UpsertDirectoryEntry(n.ToString(), n.ToString(), "adr-" + n, "");
        return buch;
    }

    private static HostEntry E(HostBook buch, string id) => buch.Entries.Single(e => e.DirectoryId == id);
    private static string Reihe(HostBook buch) => string.Concat(buch.Entries.Select(e => e.DirectoryId));

    [Fact]
    public void Adressbuch_fuehrt_Verzeichniseintraege_und_kennt_ihre_Kurzkennung_nach_dem_Neustart()
    {
        var buch = new HostBook("verzeichnis");
        Assert.True(buch.UpsertDirectoryEntry("d1", "Büro", "u1", "", "111"));
        Assert.True(buch.UpsertDirectoryEntry("d2", "Lager", "u2", "Notiz"));
        Assert.False(buch.UpsertDirectoryEntry("D1", "Büro", "U1", "", "111"));
        // Die erste Kurzkennung zählt als Änderung; mit neuer Adresse wandert der Eintrag.
        Assert.True(buch.UpsertDirectoryEntry("d2", "Lager", "u3", "Notiz", "222"));

        buch = new HostBook("verzeichnis");
        Assert.Equal(["d1 u1 111 0", "d2 u3 222 1"], buch.Entries.Select(e => $"{e.DirectoryId} {e.Url} {e.ShortId} {e.Order}"));
        // Gerät 222 behält seine Adresse; die von 111 ist an ein fremdes Gerät gegangen.
        Assert.False(buch.VergissAdresse("u3", "222"));
        Assert.True(buch.VergissAdresse("u1", "999"));
        Assert.Equal(("", "111"), (buch.Entries[0].Url, new HostBook("verzeichnis").Entries[0].ShortId));

        Assert.False(buch.PruneDirectoryEntries(["D1", "d2"]));
        Assert.True(buch.PruneDirectoryEntries(["d2"]));
        buch.RemoveDirectoryEntry("D2");
        Assert.Empty(new HostBook("verzeichnis").Entries);
    }

    [Fact]
    public void Adressbuch_benennt_auch_ueber_einen_veralteten_Eintrag_um()
    {
        var buch = Buch("namen", "A");
        var alt = buch.Entries[0];
        buch.UpsertDirectoryEntry("A", "A", "neu", "");
        buch.Rename(alt, "  Oma  ");
        Assert.Equal(("Oma", "neu"), (new HostBook("namen").Entries[0].DisplayName, buch.Entries[0].Url));
        buch.Rename(buch.Entries[0], " ");
        Assert.Equal("A", new HostBook("namen").Entries[0].DisplayName);
    }

    [Fact]
    public void Adressbuch_Reihenfolge_SetzeVor_Move_und_sichtbare_Reihe()
    {
        var buch = Buch("reihe", "ABCD");
        buch.SetzeVor(E(buch, "A"), E(buch, "C"));
        Assert.Equal("BACD", Reihe(buch));
        buch.SetzeVor(E(buch, "D"), E(buch, "B"));
        Assert.Equal("DBAC", Reihe(buch));
        buch.Move(E(buch, "C"), -1);
        buch.Move(E(buch, "D"), -1);
        Assert.Equal("DBCA", Reihe(new HostBook("reihe")));
        buch.UebernimmReihenfolge([E(buch, "A"), E(buch, "D"), E(buch, "A")]);
        Assert.Equal(("ADBC", "0123"), (Reihe(buch), string.Concat(buch.Entries.Select(e => e.Order))));
    }

    [Fact]
    public void Adressbuch_Gruppen_anlegen_umbenennen_vergessen()
    {
        var buch = Buch("gruppen", "A");
        Assert.True(buch.GruppeAnlegen("  Familie   Meier "));
        Assert.False(buch.GruppeAnlegen("familie meier"));
        Assert.False(buch.GruppeAnlegen(" "));
        buch.Entries[0].Gruppe = "Arbeit";
        buch.Save();
        Assert.Equal(["Arbeit", "Familie Meier"], buch.AlleGruppen);
        Assert.True(buch.GruppeUmbenennen("FAMILIE MEIER", "Meiers"));
        // "Arbeit" gibt es nur über den Eintrag: sie ist nicht angelegt.
        Assert.False(buch.GruppeVergessen("Arbeit"));
        Assert.Equal(["Arbeit", "Meiers"], new HostBook("gruppen").AlleGruppen);
        Assert.True(buch.GruppeVergessen("meiers"));
        Assert.Equal(["Arbeit"], new HostBook("gruppen").AlleGruppen);
    }

    [Fact]
    public void Adressbuch_Gruppensymbole_nur_bekannte_und_sie_wandern_beim_Umbenennen()
    {
        var buch = new HostBook("symbole");
        buch.GruppeAnlegen("Verein");
        Assert.Equal(HostBook.Standardgruppensymbol, buch.GruppenSymbol("Verein"));
        Assert.True(buch.SetzeGruppenSymbol("verein", "Sym.Flagge"));
        Assert.False(buch.SetzeGruppenSymbol("Verein", "Sym.Flagge"));
        Assert.Equal("Sym.Flagge", new HostBook("symbole").GruppenSymbol(" VEREIN "));
        buch.GruppeUmbenennen("Verein", "Club");
        Assert.Equal(("Sym.Flagge", HostBook.Standardgruppensymbol), (buch.GruppenSymbol("Club"), buch.GruppenSymbol("Verein")));
        Assert.True(buch.SetzeGruppenSymbol("Club", "Sym.Unbekannt"));
        Assert.Equal(HostBook.Standardgruppensymbol, new HostBook("symbole").GruppenSymbol("Club"));
    }

    [Fact]
    public void Adressbuch_heftet_hoechstens_drei_vorhandene_Gruppen_an()
    {
        var buch = new HostBook("anheften");
        foreach (var g in new[] { "A", "B", "C", "D" }) buch.GruppeAnlegen(g);
        Assert.Equal(HostBook.Anheftergebnis.Unbekannt, buch.GruppeAnheften("Z"));
        Assert.Equal(HostBook.Anheftergebnis.Angeheftet, buch.GruppeAnheften("a"));
        buch.GruppeAnheften("B");
        buch.GruppeAnheften("C");
        Assert.Equal(HostBook.Anheftergebnis.SchonAngeheftet, buch.GruppeAnheften("A"));
        Assert.Equal(HostBook.Anheftergebnis.Voll, buch.GruppeAnheften("D"));
        Assert.True(buch.GruppeLoesen("b"));
        Assert.False(buch.GruppeLoesen("b"));
        Assert.Equal(HostBook.Anheftergebnis.Angeheftet, buch.GruppeAnheften("D"));
        buch.GruppeVergessen("C");
        Assert.Equal(["A", "D"], new HostBook("anheften").AngehefteteGruppen);
        Assert.True(buch.IstAngeheftet(" d ") && !buch.IstAngeheftet("C"));
    }

    [Fact]
    public void Adressbuch_Abgleich_zwischen_zwei_Geraeten_im_Dreiweg()
    {
        var hier = Buch("sync-hier", "AB");
        var dort = Buch("sync-dort", "AB");
        dort.Rename(E(dort, "A"), "Oma");
        E(dort, "B").Gruppe = "Familie";
        E(dort, "B").Favorit = true;
        dort.SetzeVor(E(dort, "B"), E(dort, "A"));

        // Ohne gemeinsamen Stand trägt die ferne Seite.
        Assert.True(hier.ApplyFromSync(dort.ExportForSync()));
        Assert.Equal("BA", Reihe(hier));
        Assert.Equal(("Oma", "Familie", true), (E(hier, "A").CustomName, E(hier, "B").Gruppe, E(hier, "B").Favorit));
        Assert.False(hier.LetzterAbgleichBehieltEigenes);

        // Hier geändert, dort nicht: das Eigene bleibt und muss ins Profil.
        hier.Rename(E(hier, "A"), "Omi");
        Assert.False(hier.ApplyFromSync(dort.ExportForSync()));
        Assert.True(hier.LetzterAbgleichBehieltEigenes);
        // Dort geändert, hier nicht: das Ferne kommt an, auch nach dem Neustart.
        E(dort, "B").Favorit = false;
        Assert.True(hier.ApplyFromSync(dort.ExportForSync()));
        Assert.Equal(("Omi", false), (E(new HostBook("sync-hier"), "A").DisplayName, E(new HostBook("sync-hier"), "B").Favorit));

        // Gruppenliste und Symbole des Profils.
        hier.GruppeAnlegen("Nachbarn");
        Assert.True(hier.GruppenAusProfil(["Verein"]));
        Assert.Equal(["Nachbarn", "Verein"], hier.GruppenFuerProfil());
        Assert.True(hier.LetzterGruppenabgleichBehieltEigenes);
        hier.MerkeGruppenabgleich(hier.GruppenFuerProfil(), hier.GruppensymboleFuerProfil());
        Assert.True(hier.GruppenAusProfil(["Verein"]));
        Assert.Equal(["Verein"], hier.GruppenFuerProfil());
        Assert.True(hier.GruppensymboleAusProfil(new() { ["verein"] = "Sym.Stern", ["Club"] = "Sym.Unbekannt" }));
        Assert.Equal(new Dictionary<string, string> { ["verein"] = "Sym.Stern" }, hier.GruppensymboleFuerProfil());
    }

    [Fact]
    public void Eigene_Werkzeuge_je_Konto_speichern_und_lesen()
    {
        var datei = EigeneWerkzeuge.KontoDatei("https://turn.vermittlung.example/", "Anna");
        Assert.Equal(datei, EigeneWerkzeuge.KontoDatei("https://TURN.vermittlung.example", " anna "));
        Assert.NotEqual(datei, EigeneWerkzeuge.KontoDatei("https://turn.vermittlung.example", "Ben"));
        Assert.Throws<InvalidOperationException>(() => EigeneWerkzeuge.KontoDatei("https://turn.vermittlung.example", " "));
        Assert.Empty(EigeneWerkzeuge.Lesen(datei));
        EigenesWerkzeug[] liste = [new("Protokolle", "/var/log", true, "linux"), new("Ablage", @"\\srv\ablage", false, "windows")];
        EigeneWerkzeuge.Speichern(datei, [], liste);
        Assert.Equal(liste, EigeneWerkzeuge.Lesen(datei));
        // Wer einen älteren Stand gelesen hat, überschreibt nichts.
        Assert.Throws<IOException>(() => EigeneWerkzeuge.Speichern(datei, [], []));
        Assert.Equal(["hilfsaktionen.json"], Directory.GetFiles(Path.GetDirectoryName(datei)!).Select(f => Path.GetFileName(f)));
        File.WriteAllText(datei, "[null]");
        Assert.Throws<InvalidDataException>(() => EigeneWerkzeuge.Lesen(datei));
    }

    [Fact]
    public void Eigene_Werkzeuge_Regeln_fuer_Pfad_System_und_Start()
    {
        foreach (var (pfad, system) in new[] { ("/var/log", "linux"), ("~/Bilder", "macos"), (@"C:\Daten", "windows"),
                     ("D:/x", "windows"), (@"\\srv\share", "windows") })
            Assert.True(EigeneWerkzeuge.PfadGueltig(pfad, system), pfad);
        foreach (var (pfad, system) in new[] { ("var/log", "linux"), ("/a|b", "linux"), ("/a\nb", "linux"), ("/x", "beos"),
                     (@"\\srv", "windows"), (@"\\?\C:\x", "windows"), ("C:x", "windows"), (@"C:\a:b", "windows"),
                     ("/" + new string('a', 260), "linux") })
            Assert.False(EigeneWerkzeuge.PfadGueltig(pfad, system), pfad);
        Assert.True(EigeneWerkzeuge.Passt(new("a", "/", false), "macos"));
        Assert.False(EigeneWerkzeuge.Passt(new("a", "/", false, "windows"), "linux"));
        Assert.Equal(("ordner-inhalt", "explorer-pfad"),
            (EigeneWerkzeuge.Aktion(new("a", "/", true)), EigeneWerkzeuge.Aktion(new("a", "/", false))));
        Assert.True(EigeneWerkzeuge.DarfStarten(true, "linux", "ordner-inhalt", "/tmp", true));
        Assert.False(EigeneWerkzeuge.DarfStarten(false, "linux", "ordner-inhalt", "/tmp", true));
        Assert.False(EigeneWerkzeuge.DarfStarten(true, "linux", "terminal", "/tmp", true));
        Assert.False(EigeneWerkzeuge.DarfStarten(true, "linux", "ordner-inhalt", "/tmp", false));
        Assert.False(EigeneWerkzeuge.Gueltig(new(new string('n', EigeneWerkzeuge.Maximum + 1), "/tmp", false, "linux")));
        Assert.False(EigeneWerkzeuge.Gueltig(new("a", "/tmp", false)));
    }

    [Fact]
    public void Texte_deutsch_als_Grundfassung_und_englisch_wenn_gewaehlt()
    {
        var (kuerzel, wahl) = (Sprachmanager.Kuerzel, Sprachmanager.Sprachwahl);
        try
        {
            Sprachmanager.Sprachwahl = null;
            Sprachmanager.Kuerzel = "de";
            Assert.Equal("Getrennt.", Sprachmanager.Text("T.Status.Getrennt"));
            Sprachmanager.Sprachwahl = () => "en-GB";
            Assert.Equal("Disconnected.", Sprachmanager.Text("T.Status.Getrennt"));
            Assert.Equal("The computer did not answer within 15 s.", Sprachmanager.Text("T.Relay.KeineAntwort", "15"));
            // Ohne eigene Datei zeigt eine unterstützte Sprache die deutsche Grundfassung.
            Sprachmanager.Sprachwahl = () => "fr";
            Assert.Equal("Der Besitzer von 123456789 hat den Zugang beendet.", Sprachmanager.Text("T.Meld.Zugang.Widerrufen", "123456789"));
        }
        finally { (Sprachmanager.Kuerzel, Sprachmanager.Sprachwahl) = (kuerzel, wahl); }
    }

    [Fact]
    public void Texte_jeder_Schluessel_des_Codes_in_beiden_Sprachen_mit_gleichen_Platzhaltern()
    {
        var wurzel = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../001_ElvaVik/src"));
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        Dictionary<string, string> Lies(string sprache) => XDocument.Load(Path.Combine(wurzel, $"Console/Wpf/Sprachen/Texte.{sprache}.xaml"))
            .Root!.Elements().ToDictionary(e => e.Attribute(x + "Key")!.Value, e => e.Value);
        var (de, en) = (Lies("de"), Lies("en"));
        string Platzhalter(string t) => string.Join(",", Regex.Matches(t, @"\{\d+\}").Select(m => m.Value).Order());
        Assert.Equal(de.Keys.Order(), en.Keys.Order());
        Assert.All(de, p => Assert.Equal(Platzhalter(p.Value), Platzhalter(en[p.Key])));
        var imCode = Directory.GetFiles(wurzel, "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"(T\\.[A-Za-z.]+[A-Za-z])\"").Select(m => m.Groups[1].Value));
        Assert.All(imCode, k => Assert.Contains(k, de.Keys));
    }

    [Fact]
    public async Task Hochladen_setzt_am_Dateiende_fort_und_sendet_nur_das_Ende()
    {
        var gesendet = new BlockingCollection<string>();
        var weg = new Dateiweg(gesendet.Add);
        string Naechste() => gesendet.TryTake(out var n, 10_000) ? n : throw new TimeoutException();
        var lauf = weg.SendeAsync("a.bin", new MemoryStream(new byte[100]), 100);
        Assert.Contains("\"file-begin\"", Naechste());
        weg.Bearbeite("file-ready", """{"kind":"file-ready","offset":100}""");
        Assert.Equal("""{"kind":"file-end"}""", Naechste());
        weg.Bearbeite("file-result", """{"kind":"file-result","dir":"up","ok":true,"text":"Empfangen"}""");
        Assert.Equal((true, "Empfangen"), await lauf);
        Assert.Equal(100, weg.Fortgesetzt);
    }
}
