/*
 * Tests the viewer library's offline parts: the HostBook address book, per-account custom tools,
 * UI texts, candidate filtering, connection rules, sign-in handling and the session protocol. Each
 * test points XDG_CONFIG_HOME at a fresh temp folder, so constructing a new HostBook with the same
 * account name rereads what was written. Static language and helper settings are restored in
 * finally blocks, and the Betrachter collection keeps these tests from running in parallel.
 * Session tests connect a real receiver and sender in process and wire a Fernsitzung to them by
 * reflection; the sender answers as the remote computer.
 */
extern alias host;
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ElvaVik.Console.Wpf;
using ElvaVik.Probe.Kern;
using ElvaVik.Transport.WebRtc;
using host::ElvaVik.Shell.Windows;

namespace ElvaVik.Tests;

/// <summary>Die Tests verändern Umgebung und Sprachwahl des Prozesses und laufen deshalb allein.</summary>
[CollectionDefinition("Betrachter", DisableParallelization = true)]
public sealed class BetrachterSammlung;

/// <summary>Die Aufgaben der Betrachterbibliothek, die ohne laufenden Rechner gehen: Adressbuch, eigene
/// Werkzeuge, Texte, Meldungen des Rechners.</summary>
[Collection("Betrachter")]
public sealed class BetrachterTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder.
    /// </summary>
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
        // Each character becomes an entry whose id and name are that character and whose address
        // is "adr-" plus it, added in string order.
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
        // The same data with id and address in upper case reports no change, so both are matched
        // case-insensitively.
        Assert.False(buch.UpsertDirectoryEntry("D1", "Büro", "U1", "", "111"));
        // Die erste Kurzkennung zählt als Änderung; mit neuer Adresse wandert der Eintrag.
        Assert.True(buch.UpsertDirectoryEntry("d2", "Lager", "u3", "Notiz", "222"));

        // A fresh HostBook rereads the file, which proves that the writes persisted; the Order
        // values follow insertion.
        buch = new HostBook("verzeichnis");
        Assert.Equal(["d1 u1 111 0", "d2 u3 222 1"], buch.Entries.Select(e => $"{e.DirectoryId} {e.Url} {e.ShortId} {e.Order}"));
        // Gerät 222 behält seine Adresse; die von 111 ist an ein fremdes Gerät gegangen.
        Assert.False(buch.VergissAdresse("u3", "222"));
        // Forgetting clears only the address: Url becomes empty in memory, while ShortId 111
        // survives a reload.
        Assert.True(buch.VergissAdresse("u1", "999"));
        Assert.Equal(("", "111"), (buch.Entries[0].Url, new HostBook("verzeichnis").Entries[0].ShortId));

        // Pruning keeps entries whose id is in the list, ignoring case, and returns true only when
        // something was removed.
        Assert.False(buch.PruneDirectoryEntries(["D1", "d2"]));
        Assert.True(buch.PruneDirectoryEntries(["d2"]));
        buch.RemoveDirectoryEntry("D2");
        Assert.Empty(new HostBook("verzeichnis").Entries);
    }

    [Fact]
    public void Adressbuch_benennt_auch_ueber_einen_veralteten_Eintrag_um()
    {
        var buch = Buch("namen", "A");
        // The entry object from before the address update is kept to show that Rename still finds
        // the current entry.
        var alt = buch.Entries[0];
        buch.UpsertDirectoryEntry("A", "A", "neu", "");
        // Surrounding spaces are trimmed before the custom name is stored.
        buch.Rename(alt, "  Oma  ");
        Assert.Equal(("Oma", "neu"), (new HostBook("namen").Entries[0].DisplayName, buch.Entries[0].Url));
        // A blank name clears the custom name, so the display falls back to the directory name
        // "A".
        buch.Rename(buch.Entries[0], " ");
        Assert.Equal("A", new HostBook("namen").Entries[0].DisplayName);
    }

    [Fact]
    public void Adressbuch_Reihenfolge_SetzeVor_Move_und_sichtbare_Reihe()
    {
        var buch = Buch("reihe", "ABCD");
        // SetzeVor takes A out and inserts it before C: ABCD becomes BCD, then BACD.
        buch.SetzeVor(E(buch, "A"), E(buch, "C"));
        Assert.Equal("BACD", Reihe(buch));
        buch.SetzeVor(E(buch, "D"), E(buch, "B"));
        Assert.Equal("DBAC", Reihe(buch));
        // Moving by -1 swaps C with its predecessor, turning DBAC into DBCA. D is already first
        // and stays there, and the result is persisted.
        buch.Move(E(buch, "C"), -1);
        buch.Move(E(buch, "D"), -1);
        Assert.Equal("DBCA", Reihe(new HostBook("reihe")));
        // The listed entries go first in the listed order, and the repeated A counts once. The
        // rest keep their order, and Order is renumbered 0 to 3.
        buch.UebernimmReihenfolge([E(buch, "A"), E(buch, "D"), E(buch, "A")]);
        Assert.Equal(("ADBC", "0123"), (Reihe(buch), string.Concat(buch.Entries.Select(e => e.Order))));
    }

    [Fact]
    public void Adressbuch_Gruppen_anlegen_umbenennen_vergessen()
    {
        var buch = Buch("gruppen", "A");
        // The name is trimmed and inner runs of spaces collapse to one, giving "Familie Meier";
        // duplicates are found ignoring case.
        Assert.True(buch.GruppeAnlegen("  Familie   Meier "));
        Assert.False(buch.GruppeAnlegen("familie meier"));
        Assert.False(buch.GruppeAnlegen(" "));
        buch.Entries[0].Gruppe = "Arbeit";
        buch.Save();
        // AlleGruppen merges the created groups with those that are only named on entries.
        Assert.Equal(["Arbeit", "Familie Meier"], buch.AlleGruppen);
        Assert.True(buch.GruppeUmbenennen("FAMILIE MEIER", "Meiers"));
        // "Arbeit" gibt es nur über den Eintrag: sie ist nicht angelegt.
        Assert.False(buch.GruppeVergessen("Arbeit"));
        Assert.Equal(["Arbeit", "Meiers"], new HostBook("gruppen").AlleGruppen);
        // Forgetting the created group leaves "Arbeit", which is still named on the entry.
        Assert.True(buch.GruppeVergessen("meiers"));
        Assert.Equal(["Arbeit"], new HostBook("gruppen").AlleGruppen);
    }

    [Fact]
    public void Adressbuch_Gruppensymbole_nur_bekannte_und_sie_wandern_beim_Umbenennen()
    {
        var buch = new HostBook("symbole");
        buch.GruppeAnlegen("Verein");
        // A created group without its own symbol reports the default.
        Assert.Equal(HostBook.Standardgruppensymbol, buch.GruppenSymbol("Verein"));
        Assert.True(buch.SetzeGruppenSymbol("verein", "Sym.Flagge"));
        // Setting the same symbol again reports no change; lookups ignore case and surrounding
        // spaces.
        Assert.False(buch.SetzeGruppenSymbol("Verein", "Sym.Flagge"));
        Assert.Equal("Sym.Flagge", new HostBook("symbole").GruppenSymbol(" VEREIN "));
        buch.GruppeUmbenennen("Verein", "Club");
        // The symbol follows the renamed group, and the old name falls back to the default.
        Assert.Equal(("Sym.Flagge", HostBook.Standardgruppensymbol), (buch.GruppenSymbol("Club"), buch.GruppenSymbol("Verein")));
        // The setter accepts an unknown symbol id, but after a reload it reads back as the
        // default.
        Assert.True(buch.SetzeGruppenSymbol("Club", "Sym.Unbekannt"));
        Assert.Equal(HostBook.Standardgruppensymbol, new HostBook("symbole").GruppenSymbol("Club"));
    }

    [Fact]
    public void Adressbuch_heftet_hoechstens_drei_vorhandene_Gruppen_an()
    {
        var buch = new HostBook("anheften");
        foreach (var g in new[] { "A", "B", "C", "D" }) buch.GruppeAnlegen(g);
        // Only existing groups can be pinned, and their names are matched ignoring case.
        Assert.Equal(HostBook.Anheftergebnis.Unbekannt, buch.GruppeAnheften("Z"));
        Assert.Equal(HostBook.Anheftergebnis.Angeheftet, buch.GruppeAnheften("a"));
        buch.GruppeAnheften("B");
        buch.GruppeAnheften("C");
        Assert.Equal(HostBook.Anheftergebnis.SchonAngeheftet, buch.GruppeAnheften("A"));
        // Three pins fill the limit, so a fourth reports Voll until one is released.
        Assert.Equal(HostBook.Anheftergebnis.Voll, buch.GruppeAnheften("D"));
        Assert.True(buch.GruppeLoesen("b"));
        Assert.False(buch.GruppeLoesen("b"));
        Assert.Equal(HostBook.Anheftergebnis.Angeheftet, buch.GruppeAnheften("D"));
        // Forgetting a pinned group also unpins it, as the reloaded list shows.
        buch.GruppeVergessen("C");
        Assert.Equal(["A", "D"], new HostBook("anheften").AngehefteteGruppen);
        Assert.True(buch.IstAngeheftet(" d ") && !buch.IstAngeheftet("C"));
    }

    [Fact]
    public void Adressbuch_Abgleich_zwischen_zwei_Geraeten_im_Dreiweg()
    {
        var hier = Buch("sync-hier", "AB");
        var dort = Buch("sync-dort", "AB");
        // The remote side differs in name, group, favourite flag and order, and the first sync
        // must carry all of these over.
        dort.Rename(E(dort, "A"), "Oma");
        E(dort, "B").Gruppe = "Familie";
        E(dort, "B").Favorit = true;
        dort.SetzeVor(E(dort, "B"), E(dort, "A"));

        // Ohne gemeinsamen Stand trägt die ferne Seite.
        Assert.True(hier.ApplyFromSync(dort.ExportForSync()));
        // Returns true when remote data was applied; the order BA comes from the remote SetzeVor.
        Assert.Equal("BA", Reihe(hier));
        Assert.Equal(("Oma", "Familie", true), (E(hier, "A").CustomName, E(hier, "B").Gruppe, E(hier, "B").Favorit));
        Assert.False(hier.LetzterAbgleichBehieltEigenes);

        // Hier geändert, dort nicht: das Eigene bleibt und muss ins Profil.
        hier.Rename(E(hier, "A"), "Omi");
        // The remote export is unchanged since the last sync, so the local rename wins. Nothing is
        // applied, and the flag says local data was kept.
        Assert.False(hier.ApplyFromSync(dort.ExportForSync()));
        Assert.True(hier.LetzterAbgleichBehieltEigenes);
        // Dort geändert, hier nicht: das Ferne kommt an, auch nach dem Neustart.
        E(dort, "B").Favorit = false;
        // Only the remote favourite changed since the last sync, so it is applied while the local
        // name stays; both survive a reload.
        Assert.True(hier.ApplyFromSync(dort.ExportForSync()));
        Assert.Equal(("Omi", false), (E(new HostBook("sync-hier"), "A").DisplayName, E(new HostBook("sync-hier"), "B").Favorit));

        // Gruppenliste und Symbole des Profils.
        hier.GruppeAnlegen("Nachbarn");
        // Before any group sync is recorded, the local-only group is kept next to the profile's
        // group, and the flag reports this.
        Assert.True(hier.GruppenAusProfil(["Verein"]));
        Assert.Equal(["Nachbarn", "Verein"], hier.GruppenFuerProfil());
        Assert.True(hier.LetzterGruppenabgleichBehieltEigenes);
        hier.MerkeGruppenabgleich(hier.GruppenFuerProfil(), hier.GruppensymboleFuerProfil());
        // Recording the merged state put "Nachbarn" into the common base. The profile still lacks
        // it, so it now counts as removed remotely and drops out.
        Assert.True(hier.GruppenAusProfil(["Verein"]));
        Assert.Equal(["Verein"], hier.GruppenFuerProfil());
        // The "Club" entry is not kept, and the "verein" key comes back in the profile's spelling.
        Assert.True(hier.GruppensymboleAusProfil(new() { ["verein"] = "Sym.Stern", ["Club"] = "Sym.Unbekannt" }));
        Assert.Equal(new Dictionary<string, string> { ["verein"] = "Sym.Stern" }, hier.GruppensymboleFuerProfil());
    }

    [Fact]
    public void Eigene_Werkzeuge_je_Konto_speichern_und_lesen()
    {
        // The account file is the same regardless of a trailing slash or host case in the server
        // URL, or case and surrounding spaces in the user name.
        var datei = EigeneWerkzeuge.KontoDatei("https://turn.vermittlung.example/", "Anna");
        Assert.Equal(datei, EigeneWerkzeuge.KontoDatei("https://TURN.vermittlung.example", " anna "));
        Assert.NotEqual(datei, EigeneWerkzeuge.KontoDatei("https://turn.vermittlung.example", "Ben"));
        // A blank user name has no account file and throws.
        Assert.Throws<InvalidOperationException>(() => EigeneWerkzeuge.KontoDatei("https://turn.vermittlung.example", " "));
        Assert.Empty(EigeneWerkzeuge.Lesen(datei));
        EigenesWerkzeug[] liste = [new("Protokolle", "/var/log", true, "linux"), new("Ablage", @"\\srv\ablage", false, "windows")];
        EigeneWerkzeuge.Speichern(datei, [], liste);
        Assert.Equal(liste, EigeneWerkzeuge.Lesen(datei));
        // Wer einen älteren Stand gelesen hat, überschreibt nichts.
        Assert.Throws<IOException>(() => EigeneWerkzeuge.Speichern(datei, [], []));
        // After the refused save, the account folder holds only the tools file, with no leftover
        // side files.
        Assert.Equal(["hilfsaktionen.json"], Directory.GetFiles(Path.GetDirectoryName(datei)!).Select(f => Path.GetFileName(f)));
        // A JSON array holding null is refused as invalid data instead of being read as an entry.
        File.WriteAllText(datei, "[null]");
        Assert.Throws<InvalidDataException>(() => EigeneWerkzeuge.Lesen(datei));
    }

    [Fact]
    public void Eigene_Werkzeuge_Regeln_fuer_Pfad_System_und_Start()
    {
        // Valid paths are absolute Linux paths, home-relative macOS paths, Windows drive paths
        // with either slash, and UNC paths that name a share.
        foreach (var (pfad, system) in new[] { ("/var/log", "linux"), ("~/Bilder", "macos"), (@"C:\Daten", "windows"),
                     ("D:/x", "windows"), (@"\\srv\share", "windows") })
            Assert.True(EigeneWerkzeuge.PfadGueltig(pfad, system), pfad);
        // Invalid cases are a relative path, a pipe, a line break, an unknown system, a UNC server
        // without a share, the \\?\ prefix, a drive-relative path, a colon after the drive, and a
        // 261-character path.
        foreach (var (pfad, system) in new[] { ("var/log", "linux"), ("/a|b", "linux"), ("/a\nb", "linux"), ("/x", "beos"),
                     (@"\\srv", "windows"), (@"\\?\C:\x", "windows"), ("C:x", "windows"), (@"C:\a:b", "windows"),
                     ("/" + new string('a', 260), "linux") })
            Assert.False(EigeneWerkzeuge.PfadGueltig(pfad, system), pfad);
        // A tool without a system fits any system; one tied to Windows does not fit Linux.
        Assert.True(EigeneWerkzeuge.Passt(new("a", "/", false), "macos"));
        Assert.False(EigeneWerkzeuge.Passt(new("a", "/", false, "windows"), "linux"));
        // The third record value picks the action: true gives "ordner-inhalt" and false gives
        // "explorer-pfad".
        Assert.Equal(("ordner-inhalt", "explorer-pfad"),
            (EigeneWerkzeuge.Aktion(new("a", "/", true)), EigeneWerkzeuge.Aktion(new("a", "/", false))));
        // Starting needs both the first and the last flag set, and even then the "terminal" action
        // is refused.
        Assert.True(EigeneWerkzeuge.DarfStarten(true, "linux", "ordner-inhalt", "/tmp", true));
        Assert.False(EigeneWerkzeuge.DarfStarten(false, "linux", "ordner-inhalt", "/tmp", true));
        Assert.False(EigeneWerkzeuge.DarfStarten(true, "linux", "terminal", "/tmp", true));
        Assert.False(EigeneWerkzeuge.DarfStarten(true, "linux", "ordner-inhalt", "/tmp", false));
        // A name one character longer than Maximum is invalid, and so is a tool without a system.
        Assert.False(EigeneWerkzeuge.Gueltig(new(new string('n', EigeneWerkzeuge.Maximum + 1), "/tmp", false, "linux")));
        Assert.False(EigeneWerkzeuge.Gueltig(new("a", "/tmp", false)));
    }

    [Fact]
    public void Texte_deutsch_als_Grundfassung_und_englisch_wenn_gewaehlt()
    {
        // Both static settings are captured here and restored in finally, so later tests see the
        // previous language.
        var (kuerzel, wahl) = (Sprachmanager.Kuerzel, Sprachmanager.Sprachwahl);
        try
        {
            Sprachmanager.Sprachwahl = null;
            Sprachmanager.Kuerzel = "de";
            Assert.Equal("Getrennt.", Sprachmanager.Text("T.Status.Getrennt"));
            // A regional tag such as en-GB selects the English texts, and "15" fills the text's
            // placeholder.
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
        // Climbs from the test output folder to the application's src folder, so the test only
        // runs inside the source tree.
        var wurzel = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../001_ElvaVik/src"));
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // Reads each resource dictionary into pairs of key and text, keyed by the XAML x:Key
        // attribute.
        Dictionary<string, string> Lies(string sprache) => XDocument.Load(Path.Combine(wurzel, $"Console/Wpf/Sprachen/Texte.{sprache}.xaml"))
            .Root!.Elements().ToDictionary(e => e.Attribute(x + "Key")!.Value, e => e.Value);
        var (de, en) = (Lies("de"), Lies("en"));
        // Gives a sorted list of {n} placeholders, so "{1},{0}" becomes "{0},{1}"; the order
        // within the sentence may differ between languages.
        string Platzhalter(string t) => string.Join(",", Regex.Matches(t, @"\{\d+\}").Select(m => m.Value).Order());
        Assert.Equal(de.Keys.Order(), en.Keys.Order());
        Assert.All(de, p => Assert.Equal(Platzhalter(p.Value), Platzhalter(en[p.Key])));
        // Collects every string literal of the form T.something in the source. The pattern must
        // end in a letter, so a prefix such as "T.Gast.Fehler." that is joined with a word at run
        // time is skipped.
        var imCode = Directory.GetFiles(wurzel, "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"(T\\.[A-Za-z.]+[A-Za-z])\"").Select(m => m.Groups[1].Value));
        Assert.All(imCode, k => Assert.Contains(k, de.Keys));
        // Die Ablehnungswörter des Rechners werden zu T.Gast.Fehler.<Wort>; anderer Text bleibt, wie er ist.
        foreach (var wort in new[] { "Abgelehnt", "Belegt", "Gesperrt", "Widerrufen", "PinFalsch", "PinAbgelaufen", "ZuVieleVersuche" })
            Assert.True(Fremdzugangsmeldung.Schluessel(wort) == wort && de.ContainsKey("T.Gast.Fehler." + wort), wort);
        // Matching of the rejection words is case-sensitive.
        Assert.Null(Fremdzugangsmeldung.Schluessel("abgelehnt"));
    }

    [Fact]
    public async Task Verbindung_verwirft_nur_aussichtslose_Wegkandidaten()
    {
        var eigener = new TaskCompletionSource<IceCandidate>();
        await using var empfaenger = new WebRtcVideoReceiver(Verbindungsprotokoll.Logger, k => { eigener.TrySetResult(k); return Task.CompletedTask; }, []);
        await empfaenger.CreateOfferAsync();
        // Der Kandidat des Stand-in-Transports (Schleife, tcp passiv) und ein aktiver auf Port 9 bleiben.
        Assert.False(Netzwegfilter.IstAussichtslos((await eigener.Task.WaitAsync(TimeSpan.FromSeconds(10))).Candidate));
        // Port 9 on loopback does not make a candidate hopeless, and neither does a relay
        // candidate with a zero related address.
        Assert.False(Netzwegfilter.IstAussichtslos("candidate:2 1 tcp 1518280447 127.0.0.1 9 typ host tcptype active"));
        Assert.False(Netzwegfilter.IstAussichtslos("candidate:3 1 UDP 41885439 203.0.113.7 3478 typ relay raddr 0.0.0.0 rport 0"));
        // Hopeless cases are null, blank or non-candidate text, IPv4 and IPv6 link-local
        // addresses, .local host names, an sctp transport, and a port above 65535.
        foreach (var k in new[] { null, " ", "kein Kandidat", "candidate:1 1 udp 1 169.254.3.4 5000 typ host",
                     "candidate:1 1 udp 1 fe80::1 5000 typ host", "candidate:1 1 udp 1 a1b2.local 5000 typ host",
                     "candidate:1 1 sctp 1 10.0.0.1 5000 typ host", "candidate:1 1 udp 1 10.0.0.1 70000 typ host" })
            Assert.True(Netzwegfilter.IstAussichtslos(k), k);
    }

    [Fact]
    public void Verbindung_Abrissregel_und_Empfangsbericht()
    {
        static TimeSpan Ms(int ms) => TimeSpan.FromMilliseconds(ms);
        // These pin the rule down by its outcomes: with these durations, 2000 counts as a break
        // unless the channel is busy, and 5000 counts even then.
        Assert.True(RelayedWebRtcSource.AbrissErkannt(2000, Ms(7000), Ms(1600)));
        Assert.False(RelayedWebRtcSource.AbrissErkannt(2000, Ms(7000), Ms(1600), kanalBelegt: true));
        Assert.True(RelayedWebRtcSource.AbrissErkannt(5000, Ms(7000), Ms(1600), kanalBelegt: true));
        // No break is detected at 9000 with these durations, none when steuerStille is 1000 ms,
        // and none without a second value.
        Assert.False(RelayedWebRtcSource.AbrissErkannt(9000, Ms(6000), Ms(9000)));
        Assert.False(RelayedWebRtcSource.AbrissErkannt(9000, Ms(9000), Ms(9000), steuerStille: Ms(1000)));
        Assert.False(RelayedWebRtcSource.AbrissErkannt(9000, null));

        var werte = new Betrachterwerte();
        // Two shown frames give gezeigt 2; Felder receives a tick count one second ahead of now.
        werte.BildGezeigt();
        werte.BildGezeigt();
        // The arguments map to JSON fields: 1200 to bytes, the four measured counts to pakete,
        // fehlend, nachzuegler and unvollstaendig, and 350 to erstesBildMs.
        using var bericht = JsonDocument.Parse(RelayedWebRtcSource.Empfangsbericht(1200,
            new WebRtcVideoReceiver.Empfangsmesswerte(10, 1, 2, 3), 350, werte.Felder(Environment.TickCount64 + 1000)));
        var b = bericht.RootElement;
        Assert.Equal(("report", 1200, 10, 1, 2, 3, 350, 2), (b.GetProperty("kind").GetString(), b.GetProperty("bytes").GetInt32(),
            b.GetProperty("pakete").GetInt32(), b.GetProperty("fehlend").GetInt32(), b.GetProperty("nachzuegler").GetInt32(),
            b.GetProperty("unvollstaendig").GetInt32(), b.GetProperty("erstesBildMs").GetInt32(), b.GetProperty("gezeigt").GetInt32()));
    }

    [Fact]
    public void Zugang_Helfername_aus_der_Anmeldung_und_abgewiesene_Anmeldung()
    {
        // Builds a three-part token whose middle part is base64url: padding is removed, and + and
        // / become - and _.
        static string Jwt(string nutzlast) => "kopf." + Convert.ToBase64String(Encoding.UTF8.GetBytes(nutzlast))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".signatur";
        var (vorgabe, name) = (Helferangaben.Vorgabe, Helferangaben.Name);
        var gemeldet = new List<string>();
        void Merke(string t) => gemeldet.Add(t);
        Zugangspruefung.TokenAbgelehnt += Merke;
        try
        {
            // The token's name claim becomes the default helper name.
            Helferangaben.Vorgabe = Helfername.AusToken(Jwt("""{"name":"Anna Äberle ?","sub":"7"}"""), "anna@example.org");
            // With a blank chosen name, ViewerIdentity.Label falls back to the default taken from
            // the token.
            Helferangaben.Name = " ";
            Assert.Equal("Anna Äberle ?", ViewerIdentity.Label);
            Helferangaben.Name = "Praxis-Support";
            Assert.Equal("Praxis-Support", ViewerIdentity.Label);
            // Without a name claim the fallback is used, and it is trimmed when the payload cannot
            // be decoded. With neither a token nor a fallback the result is null.
            Assert.Equal("anna@example.org", Helfername.AusToken(Jwt("""{"sub":"7"}"""), "anna@example.org"));
            Assert.Equal("anna", Helfername.AusToken("a.%%%.c", " anna "));
            Assert.Null(Helfername.AusToken("undurchsichtig", ""));

            // A fresh Guid token keeps earlier rejections out of this check.
            var token = Guid.NewGuid().ToString("N");
            // Only Unauthorized with a non-blank token counts as a rejection; Forbidden does not.
            Assert.False(Zugangspruefung.PruefeAblehnung(HttpStatusCode.Forbidden, token));
            Assert.False(Zugangspruefung.PruefeAblehnung(HttpStatusCode.Unauthorized, " "));
            Assert.True(Zugangspruefung.PruefeAblehnung(HttpStatusCode.Unauthorized, token));
            // A repeated rejection of the same token still returns true, but TokenAbgelehnt is
            // raised only once.
            Assert.True(Zugangspruefung.PruefeAblehnung(HttpStatusCode.Unauthorized, token));
            Assert.Equal([token], gemeldet);
        }
        finally
        {
            (Helferangaben.Vorgabe, Helferangaben.Name) = (vorgabe, name);
            // The event is static, so the handler must be removed or it would outlive the test.
            Zugangspruefung.TokenAbgelehnt -= Merke;
        }
    }

    /// <summary>
    /// Eine offene Sitzung über den Stand-in-Transport, wie <c>TryConnectAsync</c> sie zusammensetzt; der
    /// Sender spielt den Rechner, <c>anfragen</c> sind die Steuermeldungen des Betrachters an ihn.
    /// </summary>
    private static async Task<(Fernsitzung Sitzung, WebRtcVideoSender Rechner, BlockingCollection<JsonElement> Anfragen)> OffeneSitzungAsync()
    {
        const BindingFlags Verborgen = BindingFlags.NonPublic | BindingFlags.Instance;
        var rechner = new WebRtcVideoSender(_ => { });
        // The receiver's candidates go straight to the sender, with no relay in between.
        var empfaenger = new WebRtcVideoReceiver(Verbindungsprotokoll.Logger, k => { rechner.AddIceCandidate(k); return Task.CompletedTask; }, []);
        empfaenger.AcceptAnswer(await rechner.AcceptOfferAsync((await empfaenger.CreateOfferAsync()).Sdp));
        // Waits at most 500 polls of 20 ms, which is ten seconds, and does not fail here if the
        // channel stays shut.
        for (var i = 0; i < 500 && !empfaenger.IsControlChannelOpen; i++) await Task.Delay(20);
        var quelle = new RelayedWebRtcSource("https://turn.vermittlung.example", "token", "host");
        // Fills the private _receiver field, so the source never opens its own relay connection.
        typeof(RelayedWebRtcSource).GetField("_receiver", Verborgen)!.SetValue(quelle, empfaenger);
        var sitzung = (Fernsitzung)Activator.CreateInstance(typeof(Fernsitzung), Verborgen, null, [quelle], null)!;
        // Binds the private EmpfangeSteuermeldung as a delegate so that control texts from the
        // sender reach the session.
        var steuermeldung = typeof(Fernsitzung).GetMethod("EmpfangeSteuermeldung", Verborgen)!.CreateDelegate<Action<string>>(sitzung);
        empfaenger.ControlMessageReceived += steuermeldung;
        var anfragen = new BlockingCollection<JsonElement>();
        // Clone detaches each element from its JsonDocument so that it stays usable in the queue.
        rechner.ControlMessageReceived += m => anfragen.Add(JsonDocument.Parse(m).RootElement.Clone());
        Assert.True(sitzung.IstOffen);
        return (sitzung, rechner, anfragen);
    }

    private static JsonElement Anfrage(BlockingCollection<JsonElement> anfragen, string art)
    {
        // Discards queued messages of other kinds; once a ten-second wait goes by without a
        // message, TimeoutException names the kind.
        while (anfragen.TryTake(out var a, 10_000))
            if (a.GetProperty("kind").GetString() == art) return a;
        throw new TimeoutException(art);
    }

    private static void Antworte(WebRtcVideoSender rechner, object nachricht) =>
        Assert.True(rechner.SendControl(JsonSerializer.Serialize(nachricht)));

    [Fact]
    public async Task Sitzung_Aktionen_und_Werkzeuge_mit_den_Antworten_des_Rechners()
    {
        var (sitzung, rechner, anfragen) = await OffeneSitzungAsync();
        await using var h = rechner;
        await using var s = sitzung;
        var liste = sitzung.HoleSitzungsaktionenAsync();
        Anfrage(anfragen, "sa-list");
        // The malformed entries, a bare number and one without an id, are skipped, so only the
        // complete action comes back.
        Antworte(rechner, new { kind = "sa-list", aktionen = new object[] { 1, new { titel = "ohne Kennung" },
            new { id = "neustart", titel = "Neu starten", beschreibung = "Startet neu", bestaetigen = true, trennt = true, kommtZurueck = true, danach = "warten" } } });
        Assert.Equal([new Fernsitzung.Sitzungsaktion("neustart", "Neu starten", "Startet neu", true, true, true, "warten")], await liste);
        var lauf = sitzung.FuehreSitzungsaktionAsync("neustart");
        var tag = Anfrage(anfragen, "sa-run").GetProperty("tag").GetString();
        // A result with a foreign tag is ignored; only the tag the session sent completes the run.
        Antworte(rechner, new { kind = "sa-ergebnis", tag = "fremd", gelungen = false, meldung = "nicht meins" });
        Antworte(rechner, new { kind = "sa-ergebnis", tag, gelungen = true, meldung = "Wird neu gestartet" });
        Assert.Equal(new Fernsitzung.Aktionantwort(true, "Wird neu gestartet"), await lauf);

        var werkzeuge = sitzung.HoleWerkzeugeAsync();
        Anfrage(anfragen, "qf-list");
        // Werkzeugangebot records are serialised as the computer sends them, and the session maps
        // them to Fernsitzung.Werkzeug.
        Antworte(rechner, new { kind = "qf-list", werkzeuge = new[] { new Werkzeugangebot("netz", "Netzwerk", "Diagnose", CapturesOutput: true),
            new Werkzeugangebot("ordner-inhalt", "Ordner", "Dateien", AcceptsPath: true) } });
        Assert.Equal([new Fernsitzung.Werkzeug("netz", "Netzwerk", "Diagnose", true), new Fernsitzung.Werkzeug("ordner-inhalt", "Ordner", "Dateien", false, true)],
            await werkzeuge);
        var werkzeuglauf = sitzung.FuehreWerkzeugAsync("netz");
        tag = Anfrage(anfragen, "qf-run").GetProperty("tag").GetString();
        Antworte(rechner, new { kind = "qf-ergebnis", tag, angenommen = true, gelungen = true, ausgabe = new string('a', 16_000) });
        Assert.Equal(new Fernsitzung.Werkzeugergebnis(true, true, new string('a', 16_000)), await werkzeuglauf);
    }

    [Fact]
    public async Task Sitzung_Chat_mit_Zustellstand_und_Zeilen_vom_Rechner()
    {
        var (sitzung, rechner, anfragen) = await OffeneSitzungAsync();
        await using var h = rechner;
        await using var s = sitzung;
        var gemeldet = new BlockingCollection<Fernsitzung.Chatzeile>();
        sitzung.Chat += gemeldet.Add;
        // The text is trimmed before sending, and a blank text returns false.
        Assert.True(sitzung.SendeChat("  Hallo  "));
        Assert.False(sitzung.SendeChat(" "));
        var tag = Anfrage(anfragen, "chat").GetProperty("tag").GetString()!;
        Antworte(rechner, new { kind = "chat", text = "Wer ist da?", tag = "h1" });
        Antworte(rechner, new { kind = "chat", text = "" });
        Antworte(rechner, new { kind = "chat-stand", tag, stand = "zugestellt" });
        for (var i = 0; i < 3; i++) Assert.True(gemeldet.TryTake(out _, 10_000));
        // The history holds two lines: the empty incoming text adds none, and the delivery status
        // updates the own line instead of adding one.
        Assert.Equal([new Fernsitzung.Chatzeile(true, "Hallo", tag, "zugestellt"), new Fernsitzung.Chatzeile(false, "Wer ist da?", "h1")],
            sitzung.Chatverlauf);
    }

    [Fact]
    public async Task Sitzung_andere_Meldungen_laufen_an_den_Antworten_vorbei()
    {
        var (sitzung, rechner, anfragen) = await OffeneSitzungAsync();
        await using var h = rechner;
        await using var s = sitzung;
        var meldungen = new BlockingCollection<string>();
        sitzung.Steuermeldung += (art, text) => meldungen.Add(art + ":" + text);
        sitzung.AblageHolen();
        Anfrage(anfragen, "clip-get");
        // Unlesbares und Fremdes bleibt bei den Antworten hängen, ohne zu werfen.
        Antworte(rechner, new { kind = "qf-ergebnis", tag = 5 });
        Antworte(rechner, new { kind = "sa-list", aktionen = "keine" });
        Antworte(rechner, new { kind = "clip", text = "aus der Ablage" });
        Antworte(rechner, new { kind = "netzlage", text = "gut" });
        // Only clip and netzlage reach Steuermeldung as kind and text; this blocks until two of
        // them have arrived.
        Assert.Equal(["clip:aus der Ablage", "netzlage:gut"], meldungen.GetConsumingEnumerable().Take(2).ToArray());
    }

    [Fact]
    public void Sitzung_liest_Bildschirmliste_und_Zielzeiger()
    {
        // The "alle" index adds a combined screen. Its width is 1920 + 1280 = 3200 and its height
        // is 1080, the larger of the two; it has an empty name and is not the main screen.
        var (schirme, aktiv) = Fernsitzung.LiesBildschirme(
            """{"kind":"disp-list","aktiv":1,"alle":99,"displays":[{"i":0,"name":"DP-1","w":1920,"h":1080,"haupt":true},{"i":1,"name":"HDMI-1","w":1280,"h":1024}]}""");
        Assert.Equal(1, aktiv);
        Assert.Equal([new Fernsitzung.Bildschirm(0, "DP-1", 1920, 1080, true), new Fernsitzung.Bildschirm(1, "HDMI-1", 1280, 1024, false),
            new Fernsitzung.Bildschirm(99, "", 3200, 1080, false)], schirme);
        // A display whose name is a number still leaves exactly one screen, and text that is not
        // JSON leaves none.
        Assert.Single(Fernsitzung.LiesBildschirme("""{"alle":99,"displays":[{"i":0,"name":3}]}""").Schirme);
        Assert.Empty(Fernsitzung.LiesBildschirme("kein json").Schirme);
        // Needs two invariant decimals split by a semicolon, each from 0 to 1. A comma decimal, a
        // single value, a value above 1 or three values give null.
        Assert.Equal((0.5, 0.25), Fernsitzung.LiesZeiger("0.5;0.25"));
        foreach (var falsch in new[] { null, "0,5;0.25", "0.5", "1.5;0", "0.1;0.2;0.3" })
            Assert.Null(Fernsitzung.LiesZeiger(falsch));
    }
}
