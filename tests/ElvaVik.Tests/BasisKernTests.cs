/*
 * Tests for the host's core pieces: the device identity stored in a folder, the saved pairing
 * state, the desktop guard that locks on bank windows, bank-window title recognition, and parsing
 * of the guard's status message. xUnit creates a new instance for each test, so every test gets
 * its own temporary folder, which Dispose deletes recursively. The guard tests pass in a callback
 * that records each lock change in a list and a clock lambda over a local variable, so a test can
 * move time forward and check the exact order of lock and unlock calls.
 */
extern alias host;
using ElvaVik.Codec.Abstractions;
using ElvaVik.DeviceDirectory.Client;
using host::ElvaVik.Probe.MacHost;

namespace ElvaVik.Tests;

public sealed class BasisKernTests : IDisposable
{
    private readonly string _ordner = Directory.CreateTempSubdirectory("elvavik-basis-").FullName;
    public void Dispose() => Directory.Delete(_ordner, true);

    [Fact]
    public void Geraeteidentitaet_wird_einmal_angelegt_und_unveraendert_gelesen()
    {
        // Reading an identity that does not exist must return null and must not create any file.
        Assert.Null(DeviceIdentity.LiesVorhandene(_ordner));
        Assert.Empty(Directory.GetFiles(_ordner));

        // Calling LoadOrCreate twice and then reading must return the same id, secret, short id
        // and pairing code.
        var neu = DeviceIdentity.LoadOrCreate(_ordner);
        var wieder = DeviceIdentity.LoadOrCreate(_ordner);
        var gelesen = DeviceIdentity.LiesVorhandene(_ordner)!;
        foreach (var i in new[] { wieder, gelesen })
            Assert.Equal((neu.Id, neu.Geheimnis, neu.ShortId, neu.Kopplungscode), (i.Id, i.Geheimnis, i.ShortId, i.Kopplungscode));
        // The short id is shown as three groups of three digits and is the same as the plain value
        // once the spaces are removed.
        Assert.Matches("^[0-9]{3} [0-9]{3} [0-9]{3}$", neu.ShortIdDisplay);
        Assert.Equal(neu.ShortId, neu.ShortIdDisplay.Replace(" ", ""));
        // The character class matches the relay stub's Zeichen alphabet: 32 characters, without I,
        // O, 0 or 1.
        Assert.Matches("^[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}$", neu.KopplungscodeAnzeige);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(_ordner, "geraete-geheimnis.txt")));

        // Der Systemdienst übernimmt nur die beiden Dateien; Kennung und Code bleiben dieselben.
        var kopie = Directory.CreateDirectory(Path.Combine(_ordner, "kopie")).FullName;
        // Only these two files are copied, and the short id and pairing code still come out the
        // same, so both depend on these files alone.
        foreach (var name in new[] { "geraete-id.txt", "geraete-geheimnis.txt" })
            File.Copy(Path.Combine(_ordner, name), Path.Combine(kopie, name));
        var uebernommen = DeviceIdentity.LiesVorhandene(kopie)!;
        Assert.Equal((neu.ShortId, neu.Kopplungscode), (uebernommen.ShortId, uebernommen.Kopplungscode));

        // Wer das Geheimnis nicht lesen darf, bekommt den Kopplungscode aus der abgeleiteten Datei.
        File.Delete(Path.Combine(_ordner, "geraete-geheimnis.txt"));
        var ohneGeheimnis = DeviceIdentity.LiesVorhandene(_ordner)!;
        // Without the secret file, Geheimnis reads as an empty string while Id and the displayed
        // code stay the same.
        Assert.Equal((neu.Id, "", neu.KopplungscodeAnzeige), (ohneGeheimnis.Id, ohneGeheimnis.Geheimnis, ohneGeheimnis.KopplungscodeAnzeige));
    }

    [Fact]
    public void Kopplungsstand_wird_gespeichert_und_gelesen()
    {
        var identitaet = DeviceIdentity.LoadOrCreate(_ordner);
        // A new identity has no pairing state yet.
        Assert.Null(identitaet.LiesKopplungsstand());

        identitaet.SchreibeKopplungsstand(new Kopplungsstand(3, [new Kontozugang(17, "anna@example.org")]));
        var stand = DeviceIdentity.LiesVorhandene(_ordner)!.LiesKopplungsstand()!;
        Assert.Equal(3, stand.Generation);
        Assert.Equal(new Kontozugang(17, "anna@example.org"), Assert.Single(stand.Konten));

        // Das Format ist die Nutzlast des Vermittlungsdiensts; Unlesbares ergibt null.
        File.WriteAllText(Path.Combine(_ordner, "kopplung.json"), """{"Generation":4,"Konten":[]}""");
        // The JSON has the same shape that the relay's Kopplungsstand method serializes
        // (Generation plus Konten), and an empty Konten array gives an empty list.
        Assert.Null(identitaet.LiesKopplungsstand()!.Konten.FirstOrDefault());
        File.WriteAllText(Path.Combine(_ordner, "kopplung.json"), "{kaputt");
        // Malformed JSON makes the reader return null instead of throwing.
        Assert.Null(identitaet.LiesKopplungsstand());
    }

    [Fact]
    public void Schutzpruefung_sperrt_bei_Bankfenster_gibt_nach_Halten_frei_und_Esc_bremst()
    {
        var sperren = new List<bool>();
        long jetzt = 1000;
        var schutz = new DesktopSchutzengel(sperren.Add, () => jetzt);
        schutz.Beginne("lauf");
        string[] bank = [BankfensterErkennung.Kennung("x:42", "Sparkasse Online-Banking — Firefox")];

        schutz.Befund("lauf", bank, true, true, "bankfenster");
        var gesperrt = schutz.Stand;
        Assert.True(gesperrt.Gesperrt);
        Assert.Equal(new Schutzmeldung(true), gesperrt.Meldung);
        Assert.Equal([true], sperren);
        // While the guard is locked, Esc(true, true) returns true; after the release the call at
        // 476 returns false.
        Assert.True(schutz.Esc(true, true));

        // Zu kurz gehalten oder mit alter Revision: die Sperre bleibt.
        schutz.Halten("lauf", gesperrt.Revision, "h1", true, 2999);
        schutz.Halten("lauf", gesperrt.Revision - 1, "h1", true, 3000);
        Assert.True(schutz.Stand.Gesperrt);

        schutz.Halten("lauf", gesperrt.Revision, "h1", true, 3000);
        Assert.False(schutz.Stand.Gesperrt);
        Assert.Equal([true, false], sperren);
        Assert.False(schutz.Esc(true, true));

        // Das freigegebene Fenster sperrt nicht erneut, ein weiteres schon.
        schutz.Befund("lauf", bank, true, true, "bankfenster");
        Assert.False(schutz.Stand.Gesperrt);
        schutz.Befund("lauf", [.. bank, BankfensterErkennung.Kennung("x:43", "PayPal: Zahlung")], true, true, "bankfenster");
        Assert.True(schutz.Stand.Gesperrt);
        Assert.True(schutz.Stand.Revision > gesperrt.Revision);
    }

    [Fact]
    public void Schutzpruefung_Befunde_ausserhalb_des_Laufs_und_ohne_Erkennung()
    {
        var sperren = new List<bool>();
        long jetzt = 0;
        var schutz = new DesktopSchutzengel(sperren.Add, () => jetzt);
        string[] bank = ["x:1#00000000"];

        // Ohne Lauf oder mit fremder Kennung zählt kein Befund.
        schutz.Befund("lauf", bank, true, true, "bankfenster");
        schutz.Beginne("lauf");
        schutz.Befund("alt", bank, true, true, "bankfenster");
        Assert.False(schutz.Stand.Gesperrt);

        schutz.Befund("lauf", bank, true, true, "bankfenster");
        Assert.True(schutz.Stand.Bereit);
        // Eine ausgefallene Erkennung hebt die Sperre nicht auf, und Freigeben geht dann nicht.
        schutz.Befund("lauf", [], false, false, "bankfenster");
        // After the detection reports failure, a hold with the current revision still does not
        // release the lock.
        schutz.Halten("lauf", schutz.Stand.Revision, "h", true, 3000);
        Assert.True(schutz.Stand.Gesperrt);
        // Bleiben Befunde aus, gilt die Erkennung als nicht bereit.
        schutz.Befund("lauf", bank, true, true, "bankfenster");
        // Readiness is checked only when PruefeFrische is called; here the fake clock moves
        // forward 3001 first.
        jetzt += 3001;
        schutz.PruefeFrische();
        Assert.False(schutz.Stand.Bereit);
        // Ohne Bankfenster fällt die Sperre; mit dem Ende des Laufs ebenso.
        schutz.Befund("lauf", [], true, true, "bankfenster");
        Assert.False(schutz.Stand.Gesperrt);
        schutz.Befund("lauf", bank, true, true, "bankfenster");
        // Beende clears the run id to an empty string and unlocks, so the callback list holds two
        // lock and unlock pairs.
        schutz.Beende();
        Assert.Equal(("", false), (schutz.Stand.Kennung, schutz.Stand.Gesperrt));
        Assert.Equal([true, false, true, false], sperren);
    }

    [Fact]
    public void Bankfenster_werden_am_Titel_erkannt_und_stabil_benannt()
    {
        Assert.True(BankfensterErkennung.IstBanktitel("Sparkasse Online-Banking — Mozilla Firefox"));
        Assert.True(BankfensterErkennung.IstBanktitel("Überweisung – Volksbank"));
        Assert.False(BankfensterErkennung.IstBanktitel("Purchase order – LibreOffice"));
        var a = BankfensterErkennung.Kennung("x:42", "PayPal");
        Assert.Equal(a, BankfensterErkennung.Kennung("x:42", "PayPal"));
        Assert.NotEqual(a, BankfensterErkennung.Kennung("x:42", "PayPal – Zahlung"));
        // The window key stays at 40 characters or fewer, even for a handle with 500 non-ASCII
        // characters.
        Assert.True(BankfensterErkennung.Kennung("a:" + new string('ä', 500) + ":0", "PayPal").Length <= 40);
    }

    [Fact]
    public void Schutzstatus_liest_was_der_Rechner_sendet()
    {
        foreach (var gesperrt in new[] { true, false })
            Assert.Equal(new Schutzmeldung(gesperrt), Schutzstatus.LiesMeldung("schutz-status", Schutzstatus.Text(new(gesperrt))));
        // Upper-case text is parsed too, while unknown text, null, or a different message kind
        // gives null.
        Assert.True(Schutzstatus.LiesMeldung("schutz-status", "GESPERRT")!.Gesperrt);
        Assert.Null(Schutzstatus.LiesMeldung("schutz-status", "vielleicht"));
        Assert.Null(Schutzstatus.LiesMeldung("schutz-status", null));
        Assert.Null(Schutzstatus.LiesMeldung("chat", "gesperrt"));
    }
}
