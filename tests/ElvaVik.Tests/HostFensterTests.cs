extern alias host;
using System.Net;
using System.Reflection;
using System.Text.Json;
using host::ElvaVik.Host.Windows;
using host::ElvaVik.Probe.MacHost;

namespace ElvaVik.Tests;

public class HostFensterTests
{
    /// <summary>Nimmt die Meldungen des Familienalarms an, statt sie zu verschicken.</summary>
    private sealed class Alarmstelle(Func<JsonElement, string?> alarmId) : HttpMessageHandler
    {
        public readonly List<(string Pfad, JsonElement Inhalt)> Meldungen = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken ct)
        {
            var inhalt = JsonDocument.Parse(await anfrage.Content!.ReadAsStringAsync(ct)).RootElement.Clone();
            Meldungen.Add((anfrage.RequestUri!.AbsolutePath, inhalt));
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(JsonSerializer.Serialize(new { alarmId = alarmId(inhalt), mailstand = "gesendet" })),
            };
        }
    }

    private static Task Pruefe(DesktopFamilienalarm alarm) =>
        (Task)typeof(DesktopFamilienalarm).GetMethod("PruefeAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(alarm, null)!;

    [Fact]
    public async Task FamilienalarmMeldetNeueKontenUndDasEndeBisZurBestaetigung()
    {
        var kennung = Guid.NewGuid().ToString("N");
        Familienalarmsitzung? aktuell = new(kennung, ["anna"]);
        var endeBestaetigt = false;
        var stelle = new Alarmstelle(i => !i.GetProperty("beendet").GetBoolean() || endeBestaetigt ? "a1" : null);
        var uhr = DateTimeOffset.UtcNow;
        await using var alarm = new DesktopFamilienalarm("https://turn.vermittlung.example", "geraet", () => "geheim",
            () => aktuell, _ => Task.FromResult(true), stelle, beobachten: false, uhr: () => uhr);
        Assert.Equal("gesendet", await alarm.MeldeAsync(aktuell, false));

        // Unveränderte Konten: nichts; ein neues Konto: ein Zwischenstand an "stand".
        await Pruefe(alarm);
        Assert.Single(stelle.Meldungen);
        aktuell = new(kennung, ["anna", " ", "ben", "anna"]);
        await Pruefe(alarm);
        var (pfad, inhalt) = stelle.Meldungen[^1];
        Assert.Equal("/api/familie/host/stand", pfad);
        Assert.False(inhalt.GetProperty("beendet").GetBoolean());
        Assert.Equal(["anna", "ben"], inhalt.GetProperty("verbunden").EnumerateArray().Select(k => k.GetString()));

        // Sitzung vorbei: das Ende wird gemeldet, bis es bestätigt ist, danach nichts mehr.
        aktuell = null;
        await Pruefe(alarm);
        await Pruefe(alarm);
        Assert.All(stelle.Meldungen.Skip(3), m => Assert.True(m.Inhalt.GetProperty("beendet").GetBoolean()));
        endeBestaetigt = true;
        await Pruefe(alarm);
        var anzahl = stelle.Meldungen.Count;
        await Pruefe(alarm);
        Assert.Equal(5, anzahl);
        Assert.Equal(anzahl, stelle.Meldungen.Count);
    }

    [Fact]
    public async Task FamilienalarmGibtEinUnbestaetigtesEndeNachZehnMinutenAuf()
    {
        var kennung = Guid.NewGuid().ToString("N");
        var stelle = new Alarmstelle(i => i.GetProperty("beendet").GetBoolean() ? null : "a1");
        var uhr = DateTimeOffset.UtcNow;
        await using var alarm = new DesktopFamilienalarm("https://turn.vermittlung.example", "geraet", () => "geheim",
            () => null, _ => Task.FromResult(true), stelle, beobachten: false, uhr: () => uhr);
        await alarm.MeldeAsync(new Familienalarmsitzung(kennung, ["anna"]), false);
        await Pruefe(alarm);
        uhr = uhr.AddMinutes(10);
        await Pruefe(alarm);
        var anzahl = stelle.Meldungen.Count;
        await Pruefe(alarm);
        Assert.Equal(3, anzahl);
        Assert.Equal(anzahl, stelle.Meldungen.Count);
    }

    [Fact]
    public void HostmenueTraegtFassungRechteUndTrennpunkte()
    {
        var punkte = Hostmenue.Baue(new Menuezustand
        {
            Fassung = "1.2.3",
            Sitzungen = [new Sitzungseintrag("v1", "Alex", "", true, false, true, false)],
            Freigaben = [new Freigabeeintrag("v1", "Alex", DateTime.UtcNow.AddHours(1)), new Freigabeeintrag("v2", "Sam", DateTime.UtcNow.AddHours(2))],
        }, Hostsprachwahl.Deutsch);
        Assert.Equal(["fassung", "kennung", "rechte.v1", "trennen.v1", "trennen.v2", "schutzengel", "einstellungen"],
            punkte.Where(p => !p.Trenner).Select(p => p.Id));
        Assert.Contains("1.2.3", punkte[0].Beschriftung);
        var rechte = punkte.Single(p => p.Id == "rechte.v1").Untermenue;
        Assert.Equal(["rechte.v1.eingabe", "rechte.v1.system", "rechte.v1.zwischenablage", "rechte.v1.dateien"], rechte.Select(r => r.Id));
        Assert.Equal([true, false, true, false], rechte.Select(r => r.Angehakt));
    }

    [Fact]
    public void LokalesEscLiestDieTasteAuchNachDispose()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) || X11.XOpenDisplay(0) is not (> 0 and var anzeige)) return;
        var zustaende = new List<bool>();
        var esc = new LokalesEsc(false, zustaende.Add);
        try
        {
            var code = X11.XKeysymToKeycode(anzeige, 0xff1b);
            X11.XTestFakeKeyEvent(anzeige, code, 1, 0);
            X11.XSync(anzeige, 0);
            esc.Pruefe();
            X11.XTestFakeKeyEvent(anzeige, code, 0, 0);
            X11.XSync(anzeige, 0);
            esc.Dispose();
            Assert.False(esc.Bereit);
            esc.Pruefe();
            Assert.True(esc.Bereit);
            Assert.Equal([true, false], zustaende);
        }
        finally
        {
            esc.Dispose();
            X11.XCloseDisplay(anzeige);
        }
    }
}
