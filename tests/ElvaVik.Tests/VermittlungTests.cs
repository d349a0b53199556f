using System.Net;
using ElvaVik.Console.Wpf;
using ElvaVik.Probe.Kern;
using Microsoft.AspNetCore.Builder;
using Vermittlung;

namespace ElvaVik.Tests;

/// <summary>
/// Startet den Vermittlungs-Ersatz (stubs/Vermittlung) im Testprozess auf einem freien Port, mit eigenen
/// Einstellungen in einem temporären Ordner. Voraussetzung: einmal <c>stubs/Vermittlung/einrichten.sh</c>
/// (Namen auf 127.0.0.1, vertrautes Zertifikat).
/// </summary>
public sealed class Vermittlungsersatz : IAsyncLifetime
{
    /// <summary>
    /// Random for each fixture instance, so a token never carries over from another test class.
    /// </summary>
    public string Token { get; } = "test-" + Guid.NewGuid().ToString("N");
    public string Ordner { get; } = Directory.CreateTempSubdirectory("elvavik-vermittlung-").FullName;
    /// <summary>
    /// Empty until InitializeAsync has started the app and the bound port is known.
    /// </summary>
    public string Adresse { get; private set; } = "";
    /// <summary>
    /// One entry has only a STUN URL; the other is a TURN entry with username and credential. Both
    /// are compared field by field in the ICE test.
    /// </summary>
    public IceEintrag[] Ice { get; } =
        [new(["stun:turn.vermittlung.example:3478"]), new(["turn:turn.vermittlung.example:3478?transport=tcp"], "helfer", "geheim")];
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        var einstellungen = new Einstellungen
        {
            Konten = { [Token] = new Kontoeintrag(1001, "test@elvavik.example", "Test Helferin", null) },
            Ice = [.. Ice],
            Aktualisierungen = Path.Combine(Ordner, "aktualisierungen"),
            Postausgang = Path.Combine(Ordner, "postausgang"),
            Daten = Path.Combine(Ordner, "daten"),
        };
        // Port 0 lets the operating system choose a free port.
        _app = Programm.Baue(einstellungen, new IPEndPoint(IPAddress.Loopback, 0));
        await _app.StartAsync();
        // Combines the fixed host name with the port actually bound, read from the first URL the
        // app listens on.
        Adresse = "https://turn.vermittlung.example:" + new Uri(_app.Urls.First()).Port;
    }

    public async Task DisposeAsync()
    {
        // _app is null if InitializeAsync failed before building the app.
        if (_app is not null) await _app.DisposeAsync();
        Directory.Delete(Ordner, true);
    }
}

public sealed class VermittlungTests(Vermittlungsersatz vermittlung) : IClassFixture<Vermittlungsersatz>
{
    /// <summary>
    /// Opens a session to a random host id that no host has registered, asserts that no session
    /// results and returns the collected messages. The lock guards the list because the callback
    /// may run on other threads.
    /// </summary>
    private async Task<List<string>> OeffneAsync(string token)
    {
        var meldungen = new List<string>();
        using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var sitzung = await Fernsitzung.OeffneAsync(vermittlung.Adresse, token, Guid.NewGuid().ToString("N"),
            "123456789", "test@elvavik.example", m => { lock (meldungen) meldungen.Add(m); }, abbruch: frist.Token);
        Assert.Null(sitzung);
        return meldungen;
    }

    [Fact]
    public async Task Unbekanntes_Token_endet_in_der_Ablehnung()
    {
        var meldungen = await OeffneAsync("falsch-" + Guid.NewGuid().ToString("N"));
        Assert.Contains(Sprachmanager.Text("T.Zugang.Verweigert"), meldungen);
        // The refusal appears somewhere among the messages, and the final one is the revocation
        // text.
        Assert.Equal(Sprachmanager.Text("T.Meld.Vermittlung.Widerrufen"), meldungen[^1]);
    }

    [Fact]
    public async Task Bekanntes_Token_ohne_Host_endet_in_NichtAngemeldet()
    {
        var meldungen = await OeffneAsync(vermittlung.Token);
        // A valid token with no registered host ends with the not-signed-in text.
        Assert.Equal(Sprachmanager.Text("T.Relay.NichtAngemeldet"), meldungen[^1]);
    }

    [Fact]
    public async Task IceVorrat_holt_die_Liste_der_Vermittlung()
    {
        var liste = await RelayedWebRtcSource.IceVorrat.HoleAsync(vermittlung.Adresse, vermittlung.Token);
        // URL arrays are joined into strings so they compare by content, not by array reference.
        Assert.Equal(vermittlung.Ice.Select(i => (string.Join(" ", i.Urls), i.Username, i.Credential)),
            liste.Select(i => (string.Join(" ", i.Urls), i.Username, i.Credential)));
    }
}
