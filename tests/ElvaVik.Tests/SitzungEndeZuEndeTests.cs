/*
 * Runs one full session inside the test process. Vermittlungsdienst connects as host to the
 * Vermittlungsersatz fixture, and the test pairs the device to the fixture's account over its HTTP
 * API. Fernsitzung then opens a viewer session and checks a keyframe, the reported system, a
 * delivered chat line and a 20,000-byte file that must arrive in DateiEmpfang.Ordner. The session
 * is opened only after KontoZugeordnet has reported the account. HOME and the XDG variables point
 * to a temporary folder for the whole process and are restored in finally.
 */
extern alias host;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using ElvaVik.Codec.Abstractions;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;
using host::ElvaVik.Probe.MacHost;
using host::ElvaVik.Shell.Windows;

namespace ElvaVik.Tests;

/// <summary>
/// Die Hauptaufgabe von Anfang bis Ende: Vermittlungs-Ersatz, Sitzungsdienst des Hosts unter Xvfb und
/// Betrachter. Läuft in der Sammlung der Bildschirmtests: eigene Anzeige, fester Menüport 5111, und
/// HOME/XDG-Ordner werden für den Prozess umgestellt.
/// </summary>
[Collection(nameof(HostBildTests))]
public sealed class SitzungEndeZuEndeTests(Vermittlungsersatz vermittlung) : IClassFixture<Vermittlungsersatz>
{
    /// <summary>
    /// Upper bound for each awaited event, so a missing reply fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Frist = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Redirected variables; their order matches the ziele array they are zipped with.
    /// </summary>
    private static readonly string[] Umgebung = ["HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_RUNTIME_DIR"];

    [HostBildTests.MitAnzeige]
    public async Task Sitzung_mit_gekoppeltem_Konto_zeigt_Bild_und_traegt_System_Chat_und_Datei()
    {
        var ordner = Directory.CreateTempSubdirectory("elvavik-e2e-").FullName;
        // Unset variables are saved as null, and restoring null removes them again.
        var vorher = Umgebung.ToDictionary(n => n, Environment.GetEnvironmentVariable);
        // .NET nennt einen fehlenden Ordner für ApplicationData/LocalApplicationData "": alle anlegen.
        string[] ziele = [ordner, Path.Combine(ordner, ".config"), Path.Combine(ordner, ".local", "share"), Path.Combine(ordner, "lauf")];
        // Each variable receives the full path of the folder that CreateDirectory has just
        // ensured.
        foreach (var (name, ziel) in Umgebung.Zip(ziele))
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(ziel).FullName);
        try
        {
            // Continuations run asynchronously, so completing the source from a service callback
            // does not run the test code on the service's thread.
            var verbunden = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var gekoppelt = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The message callback completes verbunden only on the exact text "Vermittlung
            // verbunden."; every other message is ignored.
            await using var dienst = new Vermittlungsdienst(vermittlung.Adresse,
                m => { if (m == "Vermittlung verbunden.") verbunden.TrySetResult(); }, Path.Combine(ordner, "daten"),
                // Keine Durchsatzmessung: sie ginge an eine Messstelle im Internet.
                new DesktopNetzlage(new Durchsatzautomatik(Path.Combine(ordner, "durchsatz.json"),
                    () => new Durchsatznetz("test", false, false), (_, _) => throw new InvalidOperationException("keine Messung"))));
            // Subscribed before StarteAsync, so an early assignment of the account cannot be
            // missed.
            dienst.KontoZugeordnet += k => gekoppelt.TrySetResult(k);
            await dienst.StarteAsync("e2e-host");
            // Pairing below needs the host to be connected to the relay first.
            await verbunden.Task.WaitAsync(Frist);

            // Der Helfer koppelt das Gerät mit Kennung und Kopplungscode an sein Konto: Zugang ohne Pin.
            var id = dienst.Identitaet;
            using (var http = new HttpClient { Timeout = Frist })
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", vermittlung.Token);
                using var antwort = await http.PostAsJsonAsync(vermittlung.Adresse + "/api/konto/koppeln",
                    new { link = Hinzufuegelink.Baue(id.ShortId, id.Kopplungscode) });
                // A plain substring check on the JSON reply is enough to see success.
                Assert.Contains("\"ok\":true", await antwort.Content.ReadAsStringAsync());
            }
            // The host confirms pairing through its event, which carries the account's address.
            Assert.Equal("test@elvavik.example", await gekoppelt.Task.WaitAsync(Frist));

            // A separate 30-second limit for opening the session.
            using var abbruch = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Passes relay address, token, host id, short id and account; the message callback
            // discards everything.
            var sitzung = await Fernsitzung.OeffneAsync(vermittlung.Adresse, vermittlung.Token, id.Id, id.ShortId,
                "test@elvavik.example", _ => { }, abbruch: abbruch.Token);
            Assert.NotNull(sitzung);
            try
            {
                var bild = new TaskCompletionSource<EncodedFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
                sitzung.Bild += f => bild.TrySetResult(f);
                // The first picture the viewer receives must be a keyframe.
                Assert.True((await bild.Task.WaitAsync(Frist)).IsKeyframe);
                Assert.True(dienst.HatSitzung);

                // Zielsystem holds the host's answer once this call completes; the host runs under
                // Xvfb, so the answer is "linux".
                await sitzung.SystemErfragenAsync();
                Assert.Equal("linux", sitzung.Zielsystem);

                var zugestellt = new TaskCompletionSource<Fernsitzung.Chatzeile>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Only the "zugestellt" state completes the wait; earlier states of the same line
                // are ignored.
                sitzung.Chat += z => { if (z.Stand == "zugestellt") zugestellt.TrySetResult(z); };
                Assert.True(sitzung.SendeChat("Hallo Host"));
                Assert.Equal("Hallo Host", (await zugestellt.Task.WaitAsync(Frist)).Text);

                // Random content, so a wrong or partial transfer cannot match by chance.
                var inhalt = RandomNumberGenerator.GetBytes(20_000);
                var (gesendet, _) = await sitzung.Dateien.SendeAsync("e2e.bin", new MemoryStream(inhalt), inhalt.Length)
                    .WaitAsync(Frist);
                Assert.True(gesendet);
                // The receive folder lies under the redirected HOME, so the file cannot land in
                // the real user folder.
                Assert.StartsWith(ordner, DateiEmpfang.Ordner);
                Assert.Equal(inhalt, await File.ReadAllBytesAsync(Path.Combine(DateiEmpfang.Ordner, "e2e.bin")));
            }
            finally { await sitzung.DisposeAsync(); }
            // Polls up to 100 × 100 ms = 10 s for the host to notice that the session has ended.
            for (var i = 0; i < 100 && dienst.HatSitzung; i++) await Task.Delay(100);
            Assert.False(dienst.HatSitzung);
        }
        finally
        {
            // Variables are restored before the folder is deleted, even when the test fails.
            foreach (var (name, wert) in vorher) Environment.SetEnvironmentVariable(name, wert);
            Directory.Delete(ordner, true);
        }
    }
}
