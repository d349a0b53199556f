/*
 * Exercises the WebRTC transport pair and two of its helpers inside one process. EmpfaengerAsync
 * yields a receiver, its offer and its first local ICE candidate. The pair test hands these to a
 * sender, then checks frames, control texts in both directions and the close signal.
 * IceServerVorrat is driven with a gated fake fetch, and Sendetakt with a hand-stepped millisecond
 * clock. Every wait is capped by Frist.
 */
using System.Collections.Concurrent;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Transport.WebRtc;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElvaVik.Tests;

public class BasisTransportTests
{
    private static readonly TimeSpan Frist = TimeSpan.FromSeconds(10);

    /// <summary>Ein Empfänger mit Angebot und Kandidat, wie RelayedWebRtcSource ihn aufbaut.</summary>
    private static async Task<(WebRtcVideoReceiver Empfaenger, SessionDescription Angebot, IceCandidate Kandidat)> EmpfaengerAsync()
    {
        // TrySetResult keeps only the first candidate and ignores later callbacks instead of
        // throwing.
        var kandidat = new TaskCompletionSource<IceCandidate>();
        var empfaenger = new WebRtcVideoReceiver(NullLogger.Instance, k => { kandidat.TrySetResult(k); return Task.CompletedTask; }, Array.Empty<IceServerSetting>());
        var angebot = await empfaenger.CreateOfferAsync();
        return (empfaenger, angebot, await kandidat.Task.WaitAsync(Frist));
    }

    /// <summary>
    /// Polls every 20 ms and fails the test once Frist has passed with the condition still false.
    /// </summary>
    private static async Task BisAsync(Func<bool> bedingung)
    {
        var ende = DateTime.UtcNow + Frist;
        while (!bedingung())
        {
            Assert.True(DateTime.UtcNow < ende, "Frist abgelaufen");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task Paar_traegt_Bilder_und_Steuertexte_und_meldet_das_Ende()
    {
        var (empfaenger, angebot, kandidat) = await EmpfaengerAsync();
        await using var _ = empfaenger;
        // The sender's own candidates are dropped, so the pair must connect from the receiver's
        // single candidate alone.
        var sender = new WebRtcVideoSender(_ => { });
        var bilder = new BlockingCollection<EncodedFrame>();
        var beimEmpfaenger = new BlockingCollection<string>();
        var beimSender = new BlockingCollection<string>();
        var geschlossen = new TaskCompletionSource();
        empfaenger.FrameReceived += bilder.Add;
        empfaenger.ControlMessageReceived += beimEmpfaenger.Add;
        empfaenger.Closed += () => geschlossen.TrySetResult();
        sender.ControlMessageReceived += beimSender.Add;

        // The candidate arrives before the offer, as it may through the relay.
        sender.AddIceCandidate(kandidat);
        empfaenger.AcceptAnswer(await sender.AcceptOfferAsync(angebot.Sdp));
        await BisAsync(() => empfaenger.IsConnected && sender.IsConnected);

        // The two frames differ in keyframe flag and SchutzGeneration, so the checks below show
        // that both travel with each frame.
        Assert.True(sender.SendFrame(new EncodedFrame(new byte[] { 0, 0, 0, 1, 0x65 }, true) { SchutzGeneration = 3 }));
        Assert.True(sender.SendFrame(new EncodedFrame(new byte[] { 0, 0, 0, 1, 0x41 }, false) { SchutzGeneration = 4 }));
        Assert.True(sender.SendControl("{\"kind\":\"clip\",\"text\":\"hallo\"}"));
        Assert.True(empfaenger.SendControl("{\"kind\":\"clip-get\"}"));

        Assert.True(bilder.TryTake(out var erstes, Frist));
        Assert.True(bilder.TryTake(out var zweites, Frist));
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x65 }, erstes!.Payload.ToArray());
        Assert.True(erstes.IsKeyframe);
        Assert.Equal(3, erstes.SchutzGeneration);
        Assert.False(zweites!.IsKeyframe);
        Assert.Equal(4, zweites.SchutzGeneration);
        Assert.True(beimEmpfaenger.TryTake(out var text, Frist));
        Assert.Equal("{\"kind\":\"clip\",\"text\":\"hallo\"}", text);
        Assert.True(beimSender.TryTake(out text, Frist));
        Assert.Equal("{\"kind\":\"clip-get\"}", text);
        // The count of 2 matches the two frames; the two control texts are not expected in it.
        Assert.Equal(2, empfaenger.Messwerte().Pakete);
        Assert.NotNull(empfaenger.IceStille());

        // Disposing the sender must reach the receiver as its Closed event.
        await sender.DisposeAsync();
        await geschlossen.Task.WaitAsync(Frist);
        Assert.False(empfaenger.IsControlChannelOpen);
    }

    [Fact]
    public async Task IceVorrat_teilt_einen_Abruf_je_Server_und_Token()
    {
        var abrufe = new ConcurrentQueue<string>();
        var freigabe = new TaskCompletionSource();
        // Each fetch logs its token and then waits on freigabe, so the first three calls are all
        // pending at once and must share a running fetch.
        var vorrat = new IceServerVorrat(async (server, token) =>
        {
            abrufe.Enqueue(token);
            await freigabe.Task;
            return token == "leer" ? Array.Empty<IceServerSetting>()
                : token == "kaputt" ? throw new HttpRequestException("weg")
                : IceServerSetting.FromUrls(new[] { "turn:turn.vermittlung.example", " " });
        });

        var erste = vorrat.HoleAsync("https://turn.vermittlung.example", "a");
        var zweite = vorrat.HoleAsync("https://turn.vermittlung.example", "a");
        var andere = vorrat.HoleAsync("https://turn.vermittlung.example", "b");
        freigabe.SetResult();
        Assert.Single(await erste);
        Assert.Same(await erste, await zweite);
        Assert.Single(await andere);
        Assert.Same(await erste, await vorrat.HoleAsync("https://turn.vermittlung.example", "a"));
        // Two fetches served three concurrent calls and one later call, so a finished result for
        // "a" is kept and reused.
        Assert.Equal(new[] { "a", "b" }, abrufe);

        // An empty or failed fetch gives an empty list and is not kept.
        Assert.Empty(await vorrat.HoleAsync("https://turn.vermittlung.example", "kaputt"));
        Assert.Empty(await vorrat.HoleAsync("https://turn.vermittlung.example", "leer"));
        Assert.Empty(await vorrat.HoleAsync("https://turn.vermittlung.example", "leer"));
        Assert.Equal(new[] { "a", "b", "kaputt", "leer", "leer" }, abrufe);
    }

    [Fact]
    public void Sendetakt_bremst_ohne_und_beschleunigt_mit_Bestaetigung()
    {
        long jetzt = 0;
        var takt = new Sendetakt(() => jetzt);
        // Jumps the clock a minute, charges 12288 bytes and waits out that pause, then returns the
        // pause quoted for the next 12288 bytes.
        TimeSpan Stueck()
        {
            // The caller waits out each pause before the next chunk.
            jetzt += 60_000;
            jetzt += (long)takt.Wartezeit(12288).TotalMilliseconds;
            return takt.Wartezeit(12288);
        }
        // 196608 bytes is 16 chunks of 12288, acknowledged dauerMs after the window was reported
        // as sent.
        void Fenster(long dauerMs)
        {
            takt.FensterGesendet();
            jetzt += dauerMs;
            takt.Quittiert(196608);
        }

        // Acknowledging 196608 bytes after 4000 ms is 49,152 bytes per second, and after 200 ms it
        // is 983,040, so the pause must first grow and then shrink again.
        var anfang = Stueck();
        Fenster(4000);
        var langsam = Stueck();
        Fenster(200);
        Fenster(200);
        var schnell = Stueck();

        // 12288 bytes in 6.144 ms is 2000 bytes per ms, the pace expected before any
        // acknowledgement.
        Assert.Equal(TimeSpan.FromMilliseconds(6.144), anfang);
        Assert.True(langsam > anfang, $"{langsam} > {anfang}");
        Assert.True(schnell < langsam, $"{schnell} < {langsam}");
    }
}
