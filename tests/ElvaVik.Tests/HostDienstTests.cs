/*
 * Runs the brokering service in-process: the menu endpoint guarded by a local secret file, guest
 * access confirmed through the menu and redeemed by PIN, rejection of bad proofs, folder listing
 * through Werkzeuge, and the persisted revocation list. Each test gets a fresh temp folder, and
 * XDG_RUNTIME_DIR points into it before the service is built, so the secret file lands there;
 * DisposeAsync restores the variable. Access requests are signed with one P-256 key per test
 * instance, over the service's short id and a timestamp.
 */
extern alias host;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using host::ElvaVik.Host.Windows.Access;
using host::ElvaVik.Probe.MacHost;
using host::ElvaVik.Shell.Windows;

namespace ElvaVik.Tests;

public sealed class HostDienstTests : IAsyncLifetime
{
    private readonly string _ordner = Directory.CreateTempSubdirectory("elvavik-dienst-").FullName;
    private readonly string? _laufzeit = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
    /// <summary>
    /// Plays the viewer's key. Zugang exports its public part and signs with it.
    /// </summary>
    private readonly ECDsa _schluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private Vermittlungsdienst _dienst = null!;

    public Task InitializeAsync()
    {
        // Das Menügeheimnis liegt im Laufzeitordner: für den Test im eigenen Ordner.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Path.Combine(_ordner, "lauf"));
        // Service data goes to "daten", kept apart from the runtime folder "lauf" where the secret
        // lives.
        _dienst = new Vermittlungsdienst("https://127.0.0.1:9", _ => { }, Path.Combine(_ordner, "daten"));
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _dienst.DisposeAsync();
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", _laufzeit);
        _schluessel.Dispose();
        Directory.Delete(_ordner, true);
    }

    /// <summary>Ein access wie vom Betrachter: Schlüssel und unterschriebener Nachweis über die Kurzkennung.</summary>
    private string Zugang(string betrachter, DateTime zeitpunkt, string? kennung = null) => JsonSerializer.Serialize(new
    {
        ViewerId = betrachter, ViewerLabel = "Alex", ViewerRueckruf = (string?)null, WantsFullSupport = false,
        OeffentlicherSchluessel = Convert.ToBase64String(_schluessel.ExportSubjectPublicKeyInfo()),
        Signatur = Convert.ToBase64String(_schluessel.SignData(
            Encoding.UTF8.GetBytes($"elvavik-zugang|{kennung ?? _dienst.Identitaet.ShortId}|{zeitpunkt:O}"), HashAlgorithmName.SHA256)),
        NachweisZeitpunktUtc = zeitpunkt, NurZusehen = false, Wiederaufnahme = (string?)null, Dazuschalten = false,
        Kontoausweis = (string?)null, KontoausweisSignatur = (string?)null,
    });

    /// <summary>
    /// Sends the secret from the client file as the header when that file exists. A body is
    /// serialized with the menu contract's JSON options; without one, an empty body is sent.
    /// </summary>
    private async Task<(int Status, object? Inhalt)> Menue(string methode, string pfad, object? koerper = null)
    {
        var datei = HostmenueSicherheit.Clientpfad;
        var kopf = File.Exists(datei) ? File.ReadAllText(datei) : null;
        return await _dienst.MenueAsync(methode, pfad, kopf,
            koerper is null ? [] : JsonSerializer.SerializeToUtf8Bytes(koerper, Menuevertrag.Format));
    }

    [Fact]
    public async Task MenueVerlangtDasOertlicheGeheimnis()
    {
        // Die erste Anfrage ohne Datei wird abgewiesen und legt das Geheimnis an; wer es vorlegt, kommt durch.
        Assert.Equal(403, (await _dienst.MenueAsync("GET", "/host-ui", null, [])).Status);
        Assert.Equal(64, File.ReadAllText(HostmenueSicherheit.Clientpfad).Length);
        Assert.Equal(403, (await _dienst.MenueAsync("GET", "/host-ui", new string('0', 64), [])).Status);
        // Menue presents the secret from the file, so this request passes and returns the UI
        // state.
        Assert.IsType<DesktopUiStand>((await Menue("GET", "/host-ui")).Inhalt);
        Assert.Equal(404, (await Menue("POST", "/menue/unbekannt")).Status);
        // An unknown PIN id such as "fehlt" also gives 404.
        Assert.Equal(404, (await Menue("POST", "/host-pin", new DesktopPinWahl("fehlt", false, new DesktopRechte()))).Status);
    }

    [Fact]
    public async Task GastMitPinWirdImFensterBestaetigtUndEingeloest()
    {
        // This first menu call creates the secret file that Menue reads afterwards.
        await _dienst.MenueAsync("GET", "/host-ui", null, []);
        // The request waits for the host's decision, so it is started here and awaited later.
        var anfrage = _dienst.ZugangAsync("v1", Zugang("betrachter-1", DateTime.UtcNow));
        DesktopPinAnzeige? gast = null;
        // Polls the UI up to 100 times at 20 ms intervals, about 2 s, until a foreign PIN entry
        // appears.
        for (var i = 0; i < 100 && gast is null; i++, await Task.Delay(20))
            gast = ((DesktopUiStand)(await Menue("GET", "/host-ui")).Inhalt!).Pins.FirstOrDefault(p => p.Fremd);
        Assert.NotNull(gast);
        var ohneEingabe = new DesktopRechte(Eingabe: false);
        // Allowing with MitPin and without input does not grant access at once: the request comes
        // back not granted, and a PIN shows up in the UI under its request id.
        Assert.Equal(200, (await Menue("POST", "/host-pin", new DesktopPinWahl(gast.Id, false, ohneEingabe, Zulassen: true, MitPin: true))).Status);
        var ergebnis = await anfrage;
        Assert.False(ergebnis.Granted);
        var pin = ((DesktopUiStand)(await Menue("GET", "/host-ui")).Inhalt!).Pins.Single(p => p.Id == ergebnis.RequestId).Pin;

        // Picks a PIN that is certain to differ from the real one.
        var falsch = JsonSerializer.Serialize(new { ergebnis.RequestId, Pin = pin == "1111" ? "2222" : "1111" });
        Assert.Equal("PinFalsch", _dienst.Einloesen("v1", falsch).Message);
        var richtig = _dienst.Einloesen("v1", JsonSerializer.Serialize(new { ergebnis.RequestId, Pin = pin }));
        Assert.True(richtig.Granted);
        // The rights list lacks input, matching the ohneEingabe choice.
        Assert.Equal("bild,zwischenablage,dateien,system", richtig.RechteText);
        // A PIN works only once; using it a second time is reported as expired.
        Assert.Equal("PinAbgelaufen", _dienst.Einloesen("v1", JsonSerializer.Serialize(new { ergebnis.RequestId, Pin = pin })).Message);
    }

    [Fact]
    public async Task ZugangOhneGueltigenNachweisOderOhneGastanfragenWirdAbgelehnt()
    {
        // A proof timestamp three minutes old is refused.
        Assert.Equal("Abgelehnt", (await _dienst.ZugangAsync("v1", Zugang("b", DateTime.UtcNow.AddMinutes(-3)))).Message);
        // A signature over a different short id is refused.
        Assert.Equal("Abgelehnt", (await _dienst.ZugangAsync("v1", Zugang("b", DateTime.UtcNow, "000000000"))).Message);
        // A body without a key or signature is refused.
        Assert.Equal("Abgelehnt", (await _dienst.ZugangAsync("v1", """{"ViewerId":"b"}""")).Message);

        await _dienst.MenueAsync("GET", "/host-ui", null, []);
        // With requests from strangers switched off, even a valid proof is refused.
        Assert.Equal(200, (await Menue("POST", "/host-einstellungen", new DesktopEinstellungsstand(AnfragenVonFremden: false))).Status);
        var abgelehnt = await _dienst.ZugangAsync("v1", Zugang("b", DateTime.UtcNow));
        Assert.Equal(("Abgelehnt", false), (abgelehnt.Message, abgelehnt.Granted));
    }

    [Fact]
    public async Task PfadaktionListetNurMitEigenemKontoUndDauerfreigabe()
    {
        File.WriteAllText(Path.Combine(_ordner, "zeuge.txt"), "");
        // Only the fourth argument differs between the first two calls; setting it to true makes
        // the listing fail with (false, "").
        var (ok, text) = await Werkzeuge.PfadaktionAsync("ordner-inhalt", _ordner, true, false, "konto", true, true, default);
        Assert.True(ok);
        Assert.Contains("zeuge.txt", text);
        Assert.Equal((false, ""), await Werkzeuge.PfadaktionAsync("ordner-inhalt", _ordner, true, true, "konto", true, true, default));
        // A relative path is refused with (false, "").
        Assert.Equal((false, ""), await Werkzeuge.PfadaktionAsync("ordner-inhalt", "relativ/pfad", true, false, "konto", true, true, default));
        Assert.False((await Werkzeuge.PfadaktionAsync("ordner-inhalt", Path.Combine(_ordner, "fehlt"), true, false, "konto", true, true, default)).ok);
    }

    [Fact]
    public void WiderrufslisteSperrtKennungUndSchluesselBisZumAblauf()
    {
        // A fixed clock makes the expiry exact.
        var jetzt = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var pfad = Path.Combine(_ordner, "widerrufe.json");
        var liste = new Widerrufsliste(pfad, () => jetzt);
        // Merke returns the end of the block, 12 hours after now.
        Assert.Equal(jetzt.AddHours(12), liste.Merke("b1", "k1", "Alex", null));

        // A second instance on the same file, one hour later, sees the entry, so Merke persisted
        // it.
        var neu = new Widerrufsliste(pfad, () => jetzt.AddHours(1));
        // Viewer b1 stays blocked under any key, and the verdict carries the stored end.
        Assert.Equal(new Widerrufsliste.Urteil(true, jetzt.AddHours(12)), neu.Pruefe("b1", "anderer"));
        // Key k1 is blocked under another viewer id too.
        Assert.True(neu.Pruefe("b2", "k1").Gesperrt);
        Assert.False(neu.Pruefe("b2", "k2").Gesperrt);
        // At 13 hours the entry has expired.
        Assert.False(new Widerrufsliste(pfad, () => jetzt.AddHours(13)).Pruefe("b1", "k1").Gesperrt);

        // HebeAuf removes the entry by viewer id, and a fresh instance confirms the removal was
        // persisted.
        neu.HebeAuf("b1");
        Assert.Empty(new Widerrufsliste(pfad, () => jetzt).Alle());
    }
}
