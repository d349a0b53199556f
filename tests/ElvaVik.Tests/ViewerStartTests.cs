/*
 * Tests viewer-side pieces. Desktopangebot fetches an update offer, validates portal, file name,
 * checksum and size, and downloads a package with checks. AndroidPaketpruefung compares publishers
 * and checksums, AndroidInstallationslauf takes the first valid result of its session, and
 * Betrachterschluessel signs access proofs. Sprachmanager formats missing keys, and Dateiweg moves
 * files in both directions over a message callback. Network access is replaced by a one-request
 * TCP listener on loopback or a fake HttpMessageHandler. Hostleitung plays the host: it reads
 * Dateiweg's outgoing JSON from a blocking queue and feeds replies back through Bearbeite.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElvaVik.Console.Wpf;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Tests;

/// <summary>Die Aufgaben der ersten Betrachterdateien im Build: Aktualisierungsangebot, Android-Prüfungen,
/// Betrachterschlüssel, Texte und Dateiweg.</summary>
public class ViewerStartTests
{
    /// <summary>
    /// The package key the offer must contain; Datei fits it in product, system, architecture and
    /// format.
    /// </summary>
    private const string Schluessel = "host-linux-amd64-deb";
    private const string Datei = "elvavik-host-2.0.1-linux-amd64.deb";
    /// <summary>
    /// 64 characters, the length of a hex SHA-256 sum; its value only matters in the download test,
    /// where it fails to match the content.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    /// <summary>
    /// The portal goes in raw, so callers can pass a quoted URL or the bare token null. With $$,
    /// {{…}} interpolates and single braces stay literal JSON.
    /// </summary>
    private static string Antwort(string version = "2.0.1", string portal = "\"https://dl.update-portal.example/update\"",
        string datei = Datei) =>
        $$"""{"version":"{{version}}","portal":{{portal}},"pakete":{"{{Schluessel}}":{"datei":"{{datei}}","sha256":"{{Hash}}","groesse":5} } }""";

    /// <summary>Ein Portal auf 127.0.0.1, das eine Anfrage mit <paramref name="json"/> beantwortet.</summary>
    private static async Task<(Desktopangebot.Angebot?, string)> HoleVonAsync(string json)
    {
        // Port 0 gives a free loopback port for this one request.
        var horcher = new TcpListener(IPAddress.Loopback, 0);
        horcher.Start();
        try
        {
            // Serves exactly one request: it keeps the request line, skips headers up to the empty
            // line and answers with the given JSON and Connection: close.
            var dienst = Task.Run(async () =>
            {
                using var kunde = await horcher.AcceptTcpClientAsync();
                var strom = kunde.GetStream();
                var leser = new StreamReader(strom);
                var anfrage = await leser.ReadLineAsync();
                // ReadLineAsync returns null at end of stream; IsNullOrEmpty stops on that as well
                // as on the blank line.
                while (!string.IsNullOrEmpty(await leser.ReadLineAsync())) { }
                var daten = Encoding.UTF8.GetBytes(json);
                await strom.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {daten.Length}\r\nConnection: close\r\n\r\n"));
                await strom.WriteAsync(daten);
                // The request line is returned so tests can check the path.
                return anfrage!;
            });
            // The current version 2.0 is what offers must exceed.
            var angebot = await Desktopangebot.HoleAsync(
                $"http://127.0.0.1:{((IPEndPoint)horcher.LocalEndpoint).Port}/", Schluessel, new Version(2, 0));
            // The server task gets at most 10 s.
            return (angebot, await dienst.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally { horcher.Stop(); }
    }

    [Fact]
    public async Task Aktualisierung_holt_ein_neueres_passendes_Angebot()
    {
        var (angebot, anfrage) = await HoleVonAsync(Antwort());
        Assert.StartsWith("GET /api/update/desktop ", anfrage);
        // Expected values in order: version, portal, then the package's file name, hash and size.
        Assert.Equal(new Desktopangebot.Angebot(new Version(2, 0, 1), "https://dl.update-portal.example/update",
            new Desktopangebot.Paket(Datei, Hash, 5)), angebot);
    }

    [Fact]
    public async Task Aktualisierung_verwirft_was_nicht_neuer_passend_oder_lesbar_ist()
    {
        // In turn rejected: an offer of 2.0.0, which is not newer than 2.0; a different package
        // key; a foreign portal; a file name for another architecture; and JSON without portal and
        // packages.
        Assert.Null((await HoleVonAsync(Antwort(version: "2.0.0"))).Item1);
        Assert.Null((await HoleVonAsync(Antwort().Replace(Schluessel, "host-linux-arm64-deb"))).Item1);
        Assert.Null((await HoleVonAsync(Antwort(portal: "\"https://dl.fremd.example/update\""))).Item1);
        Assert.Null((await HoleVonAsync(Antwort(datei: "elvavik-host-2.0.1-linux-arm64.deb"))).Item1);
        Assert.Null((await HoleVonAsync("""{"version":"2.0.1"}""")).Item1);
        // Ohne Portalangabe gilt das feste Portal.
        Assert.Equal("https://dl.update-portal.example/update", (await HoleVonAsync(Antwort(portal: "null"))).Item1?.Portal);
    }

    [Fact]
    public void Angebotspruefung_verlangt_festes_Portal_Dateimuster_Pruefsumme_und_Groesse()
    {
        // Shows that an upper-case hash and a trailing slash on the portal are still accepted.
        var gut = new Desktopangebot.Angebot(new Version(1, 2, 0), "https://dl.update-portal.example/update/",
            new Desktopangebot.Paket("elvavik-support-1.2.0-linux-x64.tar.gz", Hash.ToUpperInvariant(), 10));
        Assert.True(Desktopangebot.IstGueltig(gut));
        // The file name must fit every part of the key, format included: ".tar.gz" fits "tgz",
        // while a key without format or for another product does not match.
        Assert.True(Desktopangebot.PasstZu(gut, "support-linux-x64-tgz"));
        Assert.False(Desktopangebot.PasstZu(gut, "support-linux-x64"));
        Assert.False(Desktopangebot.PasstZu(gut, "host-linux-x64-tgz"));
        // Each portal differs from the fixed one in one point: scheme, port, user info, query,
        // path, or a host without the "dl." prefix. "P" stands for the real host name.
        foreach (var portal in new[] { "http://P/update", "https://P:8443/update", "https://a@P/update", "https://P/update?x=1",
                     "https://P/andere", "https://update-portal.example/update" })
        {
            Assert.False(Desktopangebot.IstGueltig(gut with { Portal = portal.Replace("P", "dl.update-portal.example") }), portal);
        }
        // Rejected packages: a path with "../", another platform and extension, a 63-character
        // hash, a non-hex hash, size 0, and size 2147483649 (2³¹+1).
        foreach (var paket in new[] { gut.Paket with { Datei = "../" + gut.Paket.Datei }, gut.Paket with { Datei = "elvavik-support-1.2.0-windows-x64.exe" },
                     gut.Paket with { Sha256 = Hash[1..] }, gut.Paket with { Sha256 = new string('g', 64) },
                     gut.Paket with { Groesse = 0 }, gut.Paket with { Groesse = 2147483649L } })
        {
            Assert.False(Desktopangebot.IstGueltig(gut with { Paket = paket }), paket.ToString());
        }
    }

    /// <summary>Ein Portal-Ersatz als Leitung: liefert <paramref name="inhalt"/> und merkt die Adresse.</summary>
    private sealed class Portalersatz(byte[] inhalt, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
    {
        /// <summary>
        /// Set on every send and read by the test after the call.
        /// </summary>
        public Uri? Adresse;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken abbruch)
        {
            Adresse = anfrage.RequestUri;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new ByteArrayContent(inhalt) });
        }
    }

    /// <summary>
    /// Builds an offer whose size and upper-case hex SHA-256 sum match the content exactly.
    /// </summary>
    private static Desktopangebot.Angebot Paketangebot(byte[] inhalt) => new(new Version(2, 0, 1),
        "https://dl.update-portal.example/update",
        new Desktopangebot.Paket(Datei, Convert.ToHexString(SHA256.HashData(inhalt)), inhalt.Length));

    [Fact]
    public async Task Download_prueft_Groesse_und_Pruefsumme_und_laesst_bei_Fehlern_nichts_zurueck()
    {
        var ordner = Directory.CreateTempSubdirectory("elvavik-").FullName;
        try
        {
            var inhalt = RandomNumberGenerator.GetBytes(100_000);
            var angebot = Paketangebot(inhalt);
            var portal = new Portalersatz(inhalt);
            // The injected HttpClient routes the request to the fake handler instead of the
            // network.
            var pfad = await Desktopangebot.LadeGeprueftAsync(angebot, ordner, new HttpClient(portal));
            // The download address is the portal plus "/" plus the file name.
            Assert.Equal("https://dl.update-portal.example/update/" + Datei, portal.Adresse?.ToString());
            Assert.Equal(Path.Combine(ordner, Datei), pfad);
            Assert.Equal(inhalt, File.ReadAllBytes(pfad));
            // Deleted so the final emptiness check only sees what the failing downloads leave
            // behind.
            File.Delete(pfad);

            Task Lade(byte[] geliefert, Desktopangebot.Angebot a, HttpStatusCode status = HttpStatusCode.OK) =>
                Desktopangebot.LadeGeprueftAsync(a, ordner, new HttpClient(new Portalersatz(geliefert, status)));
            // Failures in turn: wrong hash, one extra byte, only 999 of 100,000 bytes, a 404
            // status (HttpRequestException), and a foreign portal.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Lade(inhalt, angebot with { Paket = angebot.Paket with { Sha256 = Hash } }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Lade([.. inhalt, 1], angebot));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Lade(inhalt[..999], angebot));
            await Assert.ThrowsAsync<HttpRequestException>(() => Lade(inhalt, angebot, HttpStatusCode.NotFound));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Lade(inhalt, angebot with { Portal = "https://fremd.example/update" }));
            // None of the failed downloads leaves a file or partial file behind.
            Assert.Empty(Directory.GetFileSystemEntries(ordner));
        }
        finally { Directory.Delete(ordner, true); }
    }

    [Fact]
    public async Task Androidpaket_gleicher_Herausgeber_und_Pruefsumme()
    {
        byte[] a = [1, 2, 3], b = [4, 5], c = [6];
        // Names must be equal and the signature sets must match regardless of order and
        // duplicates, so [a,b] fits [b,a,b]. A different name, different sets, two empty sets or
        // an empty signature entry all fail.
        Assert.True(AndroidPaketpruefung.GleicherHerausgeber("de.elvavik", "de.elvavik", [a, b], [b, a, b]));
        Assert.False(AndroidPaketpruefung.GleicherHerausgeber("de.elvavik", "de.elvavik.x", [a], [a]));
        Assert.False(AndroidPaketpruefung.GleicherHerausgeber("de.elvavik", "de.elvavik", [a, b], [a, c]));
        Assert.False(AndroidPaketpruefung.GleicherHerausgeber("de.elvavik", "de.elvavik", [], []));
        Assert.False(AndroidPaketpruefung.GleicherHerausgeber("de.elvavik", "de.elvavik", [a, []], [a, []]));

        // Convert.ToHexString yields upper case, and the lower-case copy still passes, so case is
        // ignored. Other content, a truncated sum and a non-hex sum fail.
        var summe = Convert.ToHexString(SHA256.HashData(a));
        Assert.True(await AndroidPaketpruefung.PruefsummeStimmtAsync(new MemoryStream(a), summe.ToLowerInvariant()));
        Assert.False(await AndroidPaketpruefung.PruefsummeStimmtAsync(new MemoryStream(b), summe));
        Assert.False(await AndroidPaketpruefung.PruefsummeStimmtAsync(new MemoryStream(a), summe[1..]));
        Assert.False(await AndroidPaketpruefung.PruefsummeStimmtAsync(new MemoryStream(a), "x" + summe[1..]));
    }

    [Fact]
    public async Task Androidinstallation_endet_mit_der_ersten_gueltigen_Meldung_ihrer_Sitzung()
    {
        // Bound to session 7.
        var lauf = new AndroidInstallationslauf(7);
        Assert.True(lauf.GehoertZu(7));
        // Reports for another session or with a negative code return false and leave Abschluss
        // incomplete. The first valid report completes it with its code, and later reports return
        // false.
        Assert.False(lauf.Melde(8, 0));
        Assert.False(lauf.Melde(7, -1));
        Assert.False(lauf.Abschluss.IsCompleted);
        Assert.True(lauf.Melde(7, 3));
        Assert.False(lauf.Melde(7, 0));
        Assert.Equal(3, await lauf.Abschluss);
    }

    [Fact]
    public void Betrachterschluessel_unterschreibt_den_Nachweis_fuer_genau_diesen_Host_und_Zeitpunkt()
    {
        var ordner = Directory.CreateTempSubdirectory("elvavik-").FullName;
        // The folder is a process-wide static, so it is saved here and restored in finally.
        var vorher = Betrachterschluessel.Ordner;
        try
        {
            Betrachterschluessel.Ordner = ordner;
            using var pruefer = ECDsa.Create();
            // Verifies with the published key, which is base64 SubjectPublicKeyInfo.
            pruefer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Betrachterschluessel.OeffentlicherSchluessel), out _);
            // 1,200,000 ticks are 0.12 s, which appears as .1200000 in the "O" format.
            var zeit = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc).AddTicks(1_200_000);
            var signatur = Convert.FromBase64String(Betrachterschluessel.Signiere("K-42", zeit)!);
            // Rebuilds the proof text for the given id and time and checks it against the single
            // signature.
            bool Gilt(string kennung, DateTime t) =>
                pruefer.VerifyData(Encoding.UTF8.GetBytes(Betrachterschluessel.Nachweistext(kennung, t)), signatur, HashAlgorithmName.SHA256);
            // Proof format: prefix, id and round-trip "O" time, joined by "|".
            Assert.Equal("elvavik-zugang|K-42|2025-03-04T05:06:07.1200000Z", Betrachterschluessel.Nachweistext("K-42", zeit));
            // Der Host liest die Zeit aus JSON (Nullen am Ende gekürzt) und schreibt sie mit "O" neu.
            var gelesen = JsonSerializer.Deserialize<DateTime>(JsonSerializer.Serialize(zeit));
            // Still verifies after the JSON round trip because Nachweistext writes all seven
            // fraction digits again.
            Assert.True(Gilt("K-42", gelesen));
            // Another id or a time shifted by Zeitfenster produces a different text, so the
            // signature fails.
            Assert.False(Gilt("K-43", zeit));
            Assert.False(Gilt("K-42", zeit + Betrachterschluessel.Zeitfenster));
        }
        finally
        {
            Betrachterschluessel.Ordner = vorher;
            Directory.Delete(ordner, true);
        }
    }

    [Fact]
    public void Sprachmanager_zeigt_einen_fehlenden_Schluessel_mit_seinen_Werten()
    {
        // A missing key is shown in angle brackets; any arguments follow after a space, joined by
        // " · ".
        Assert.Equal("<T.Test.Fehlt>", Sprachmanager.Text("T.Test.Fehlt"));
        Assert.Equal("<T.Test.Fehlt> 3 · b", Sprachmanager.Text("T.Test.Fehlt", 3, "b"));
    }

    /// <summary>Ein Dateiweg, dessen gesendete Nachrichten der Test als Host liest und beantwortet.</summary>
    private sealed class Hostleitung
    {
        /// <summary>
        /// Collects every message Dateiweg sends, since its send callback is this collection's Add.
        /// </summary>
        private readonly BlockingCollection<string> _gesendet = new();
        public Dateiweg Weg { get; }
        public Hostleitung() => Weg = new Dateiweg(_gesendet.Add);
        /// <summary>
        /// Waits up to 10 s for the next sent message.
        /// </summary>
        public string Naechste() => _gesendet.TryTake(out var roh, 10_000) ? roh : throw new TimeoutException("keine Nachricht");
        /// <summary>
        /// True when nothing arrives within ms; a message that does arrive is consumed.
        /// </summary>
        public bool Still(int ms) => !_gesendet.TryTake(out _, ms);
        /// <summary>
        /// Feeds a reply of the given kind into Dateiweg and asserts that it was handled.
        /// </summary>
        public void Antworte(string art, string roh = "{}") => Assert.True(Weg.Bearbeite(art, roh));

        /// <summary>Liest höchstens so viele Stücke; gibt ihre Daten und die nächste andere Nachricht zurück.</summary>
        public (byte[] Daten, string Danach) Stuecke(int hoechstens = int.MaxValue)
        {
            var daten = new MemoryStream();
            // Concatenates the base64 "data" of consecutive file-chunk messages. The first other
            // message stops the loop and is returned raw; hitting the limit returns "".
            for (var n = 0; n < hoechstens; n++)
            {
                var roh = Naechste();
                using var nachricht = JsonDocument.Parse(roh);
                if (nachricht.RootElement.GetProperty("kind").GetString() != "file-chunk") return (daten.ToArray(), roh);
                daten.Write(nachricht.RootElement.GetProperty("data").GetBytesFromBase64());
            }
            return (daten.ToArray(), "");
        }
    }

    /// <summary>
    /// Calls the callback directly on the reporting thread, so the list is complete by the time the
    /// send finishes.
    /// </summary>
    private sealed class Fortschritt(Action<double> melde) : IProgress<double>
    {
        public void Report(double wert) => melde(wert);
    }

    [Fact]
    public async Task Dateiweg_sendet_eine_Datei_in_Stuecken_und_nimmt_das_Ergebnis_des_Hosts()
    {
        var host = new Hostleitung();
        var inhalt = RandomNumberGenerator.GetBytes(30_000);
        // Started without awaiting; the test plays the host between the steps.
        var lauf = host.Weg.SendeAsync("bericht.pdf", new MemoryStream(inhalt), inhalt.Length);
        Assert.Equal("""{"kind":"file-begin","name":"bericht.pdf","size":30000,"resume":true}""", host.Naechste());
        // A ready reply without an offset starts the upload at byte 0.
        host.Antworte("file-ready");
        // Gleich compares the byte content, since arrays otherwise compare by reference.
        Assert.Equal((inhalt, """{"kind":"file-end"}"""), host.Stuecke(), Gleich);
        host.Antworte("file-result", """{"dir":"up","ok":true,"text":"Empfangen"}""");
        Assert.Equal((true, "Empfangen"), await lauf);
        Assert.Equal(0L, host.Weg.Fortgesetzt);
    }

    /// <summary>
    /// Tuple comparer: equal bytes and an equal trailing message.
    /// </summary>
    private static readonly Func<(byte[], string), (byte[], string), bool> Gleich =
        (a, b) => a.Item1.AsSpan().SequenceEqual(b.Item1) && a.Item2 == b.Item2;

    [Fact]
    public async Task Dateiweg_setzt_beim_angebotenen_Versatz_fort()
    {
        var host = new Hostleitung();
        var inhalt = RandomNumberGenerator.GetBytes(30_000);
        var stand = new List<double>();
        var lauf = host.Weg.SendeAsync("bericht.pdf", new MemoryStream(inhalt), inhalt.Length, new Fortschritt(stand.Add));
        host.Naechste();
        // The host offers offset 12,288, so only the remaining 17,712 bytes are sent.
        host.Antworte("file-ready", """{"offset":12288}""");
        Assert.Equal((inhalt[12_288..], """{"kind":"file-end"}"""), host.Stuecke(), Gleich);
        host.Antworte("file-result", """{"dir":"up","ok":true,"text":"Empfangen"}""");
        Assert.True((await lauf).Item1);
        Assert.Equal(12_288L, host.Weg.Fortgesetzt);
        // Two reports: 24,576/30,000 = 0.8192 after offset plus one 12,288-byte piece, then 1 once
        // all 30,000 bytes are sent.
        Assert.Equal([24_576 / 30_000d, 1d], stand);
    }

    [Fact]
    public async Task Dateiweg_setzt_am_Dateiende_fort_und_sendet_nur_das_Ende()
    {
        var host = new Hostleitung();
        var lauf = host.Weg.SendeAsync("a.bin", new MemoryStream(new byte[100]), 100);
        Assert.Contains("\"file-begin\"", host.Naechste());
        // An offset equal to the size sends no pieces, only file-end; a "kind" field inside the
        // reply is tolerated.
        host.Antworte("file-ready", """{"kind":"file-ready","offset":100}""");
        Assert.Equal("""{"kind":"file-end"}""", host.Naechste());
        host.Antworte("file-result", """{"kind":"file-result","dir":"up","ok":true,"text":"Empfangen"}""");
        Assert.Equal((true, "Empfangen"), await lauf);
        Assert.Equal(100, host.Weg.Fortgesetzt);
    }

    [Fact]
    public async Task Dateiweg_Absagen_vor_dem_Senden()
    {
        var host = new Hostleitung();
        // An empty file and a size above MaxBytes are refused locally, and Still(0) confirms that
        // nothing was sent.
        Assert.Equal((false, "Die Datei ist leer."), await host.Weg.SendeAsync("a", new MemoryStream(), 0));
        Assert.False((await host.Weg.SendeAsync("a", new MemoryStream(), Dateiweg.MaxBytes + 1)).Item1);
        Assert.True(host.Still(0));

        var lauf = host.Weg.SendeAsync("a", new MemoryStream([1]), 1);
        host.Naechste();
        // A failing result straight after file-begin ends the send without any pieces.
        host.Antworte("file-result", """{"dir":"up","ok":false,"text":"Kein Platz"}""");
        Assert.Equal((false, "Kein Platz"), await lauf);
    }

    [Fact]
    public async Task Dateiweg_haelt_hoechstens_vier_Fenster_offen_und_endet_beim_Abbruch_des_Hosts()
    {
        var host = new Hostleitung();
        // Six windows of 16 pieces of 12,288 bytes: 1,179,648 bytes.
        var inhalt = new byte[6 * 16 * 12_288];
        var lauf = host.Weg.SendeAsync("gross.bin", new MemoryStream(inhalt), inhalt.Length);
        host.Naechste();
        host.Antworte("file-ready");
        // Without acknowledgement at most four windows, 64 pieces or 786,432 bytes, go out, and
        // then sending stops.
        Assert.Equal(4 * 16 * 12_288, host.Stuecke(64).Daten.Length);
        Assert.True(host.Still(300));
        // Acknowledging 196,608 bytes, one window, frees exactly one more window of 16 pieces.
        host.Antworte("file-ack", """{"received":196608}""");
        Assert.Equal(16 * 12_288, host.Stuecke(16).Daten.Length);
        Assert.True(host.Still(300));
        // A failing result while the sender waits ends the send, and nothing follows it.
        host.Antworte("file-result", """{"dir":"up","ok":false,"text":"Vom Host abgebrochen"}""");
        Assert.Equal((false, "Vom Host abgebrochen"), await lauf.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(host.Still(0));
    }

    [Fact]
    public async Task Dateiweg_liest_die_Ordnerliste()
    {
        var host = new Hostleitung();
        var lauf = host.Weg.ListeAsync();
        Assert.Equal("""{"kind":"file-list"}""", host.Naechste());
        // Entries without size or time come back as 0 and default.
        host.Antworte("file-list-result", """{"ordner":"/tmp","dateien":[{"name":"a.txt","size":3,"modified":"2025-01-02T03:04:05Z"},{"name":"b"}]}""");
        Assert.Equal([new("a.txt", 3, new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc)), new("b", 0, default)],
            (await lauf).ToArray());
    }

    [Fact]
    public async Task Dateiweg_holt_eine_Datei_vom_Host_und_quittiert_jedes_Fenster()
    {
        var host = new Hostleitung();
        // One full window of 16 pieces plus 100 bytes, so exactly one acknowledgement is expected.
        var inhalt = RandomNumberGenerator.GetBytes(16 * 12_288 + 100);
        var ziel = new MemoryStream();
        var lauf = host.Weg.HoleAsync("foto.jpg", ziel);
        Assert.Equal("""{"kind":"file-fetch","name":"foto.jpg"}""", host.Naechste());
        // Dateiweg accepts the offer using the offer's id.
        host.Antworte("file-offer", $$"""{"id":"ab12","name":"foto.jpg","size":{{inhalt.Length}}}""");
        Assert.Equal("""{"kind":"file-accept","id":"ab12"}""", host.Naechste());
        // All 17 pieces are delivered without waiting for acknowledgements.
        foreach (var stueck in inhalt.Chunk(12_288))
        {
            host.Antworte("file-chunk-down", $$"""{"id":"ab12","data":"{{Convert.ToBase64String(stueck)}}"}""");
        }
        // The acknowledgement follows the 16th piece (196,608 bytes); the final partial window
        // gets none.
        Assert.Equal("""{"kind":"file-ack-down","id":"ab12","received":196608}""", host.Naechste());
        host.Antworte("file-end-down", """{"id":"ab12","name":"foto.jpg"}""");
        // Success reports the received byte count.
        Assert.Equal((true, $"{inhalt.Length} Bytes empfangen"), await lauf);
        Assert.Equal(inhalt, ziel.ToArray());
        Assert.True(host.Still(0));
    }

    [Fact]
    public async Task Dateiweg_Download_Fehler_und_Nachrichten_ohne_Empfang()
    {
        var host = new Hostleitung();
        // Dateiweg does not handle "chat". File replies with bad JSON or no pending transfer are
        // handled but cause no message.
        Assert.False(host.Weg.Bearbeite("chat", "{}"));
        host.Antworte("file-ready", "kein json");
        host.Antworte("file-offer", """{"id":"x","size":1}""");
        Assert.True(host.Still(0));

        var lauf = host.Weg.HoleAsync("fehlt.txt", new MemoryStream());
        host.Naechste();
        // A failing "down" result ends the fetch with the host's text.
        host.Antworte("file-result", """{"dir":"down","ok":false,"text":"Nicht gefunden"}""");
        Assert.Equal((false, "Nicht gefunden"), await lauf);
        Assert.True(host.Still(0));

        lauf = host.Weg.HoleAsync("kurz.txt", new MemoryStream());
        host.Naechste();
        host.Antworte("file-offer", """{"id":"k1","size":100}""");
        host.Naechste();
        // This chunk carries no id, yet its 50 bytes are counted. The end message then yields an
        // incomplete result of 50 of 100, and a file-decline for k1 follows.
        host.Antworte("file-chunk-down", $$"""{"data":"{{Convert.ToBase64String(new byte[50])}}"}""");
        host.Antworte("file-end-down");
        Assert.Equal((false, "Unvollständig: 50 von 100 Bytes"), await lauf);
        Assert.Equal("""{"kind":"file-decline","id":"k1"}""", host.Naechste());

        lauf = host.Weg.HoleAsync("kaputt.txt", new MemoryStream());
        host.Naechste();
        host.Antworte("file-offer", """{"id":"k2","size":10}""");
        host.Naechste();
        // An end message with ok false passes the host's text through.
        host.Antworte("file-end-down", """{"ok":false,"text":"Lesefehler"}""");
        Assert.Equal((false, "Lesefehler"), await lauf);
    }
}
