// Stand-in für einen WebRTC-Stapel: Hier ist kein WebRTC-Paket zu haben. Empfänger und Sender tauschen
// ihre Rahmen über eine einzige TCP-Verbindung auf 127.0.0.1 aus; diese Datei trägt die Rahmen.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace ElvaVik.Transport.WebRtc;

/// <summary>
/// Eine TCP-Verbindung, die Rahmen trägt: 1 Byte Art, 4 Byte Länge, dann die Nutzlast (Zahlen
/// big-endian, höchstens 16 MiB). Schickt alle <see cref="WebRtcVideoReceiver.PulsTakt"/> ein
/// Lebenszeichen, merkt sich, wann was ankam, und schließt nach zehn Takten ohne Steuerkanal oder
/// Lebenszeichen, wenn die Wache es verlangt.
/// </summary>
internal sealed class Rahmenleitung
{
    internal const byte Hallo = 0, Bild = 1, Steuerung = 2, Puls = 3;
    private const int GroessterRahmen = 16 * 1024 * 1024;

    private readonly TcpClient _verbindung;
    private readonly Stream _strom;
    private readonly Channel<byte[]> _ausgang = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _ende = new();
    private readonly long _seit = Environment.TickCount64;
    private long _ausstehend, _letztesByte, _letzterPuls, _letzteSteuerung;
    private int _beendet;
    private Action? _beendetMeldung;

    internal Rahmenleitung(TcpClient verbindung)
    {
        _verbindung = verbindung;
        _strom = verbindung.GetStream();
        _letztesByte = _seit;
    }

    /// <summary>Eigene Bytes, die noch nicht geschrieben sind.</summary>
    internal long Ausstehend => Interlocked.Read(ref _ausstehend);
    internal bool Offen => Volatile.Read(ref _beendet) == 0;
    internal TimeSpan? IceStille => Stille(ref _letztesByte);
    internal TimeSpan? PulsStille => Stille(ref _letzterPuls);
    internal TimeSpan? SteuerStille => Stille(ref _letzteSteuerung);

    private static TimeSpan? Stille(ref long tick) =>
        Interlocked.Read(ref tick) is var t and not 0 ? TimeSpan.FromMilliseconds(Environment.TickCount64 - t) : null;

    /// <summary>Liest einen Rahmen; wirft am Ende der Verbindung und bei einem zu großen Rahmen.</summary>
    internal static async Task<(byte Art, byte[] Daten)> LiesRahmenAsync(Stream strom, CancellationToken ct)
    {
        var kopf = new byte[5];
        await strom.ReadExactlyAsync(kopf, ct);
        var laenge = BinaryPrimitives.ReadInt32BigEndian(kopf.AsSpan(1));
        if (laenge is < 0 or > GroessterRahmen)
        {
            throw new InvalidDataException($"Rahmen mit {laenge} Bytes abgewiesen.");
        }

        var daten = new byte[laenge];
        await strom.ReadExactlyAsync(daten, ct);
        return (kopf[0], daten);
    }

    /// <summary>Reiht einen Rahmen aus Kopf und Daten zum Senden ein; false, wenn die Leitung zu ist.</summary>
    internal bool Sende(byte art, ReadOnlySpan<byte> kopf, ReadOnlySpan<byte> daten = default)
    {
        var laenge = kopf.Length + daten.Length;
        if (!Offen || laenge > GroessterRahmen)
        {
            return false;
        }

        var rahmen = new byte[5 + laenge];
        rahmen[0] = art;
        BinaryPrimitives.WriteInt32BigEndian(rahmen.AsSpan(1), laenge);
        kopf.CopyTo(rahmen.AsSpan(5));
        daten.CopyTo(rahmen.AsSpan(5 + kopf.Length));
        Interlocked.Add(ref _ausstehend, rahmen.Length);
        return _ausgang.Writer.TryWrite(rahmen);
    }

    /// <summary>Startet Schreiben, Lesen und Lebenszeichen. <paramref name="beendet"/> kommt einmal, wenn die Leitung endet.</summary>
    internal void Starte(Action<byte, byte[]> empfange, Func<bool> wacheSchliesst, Action beendet)
    {
        _beendetMeldung = beendet;
        _ = SchreibeAsync();
        _ = LeseAsync(empfange);
        _ = PulsAsync(wacheSchliesst);
    }

    private async Task SchreibeAsync()
    {
        try
        {
            await foreach (var rahmen in _ausgang.Reader.ReadAllAsync(_ende.Token))
            {
                await _strom.WriteAsync(rahmen, _ende.Token);
                Interlocked.Add(ref _ausstehend, -rahmen.Length);
            }
        }
        catch (Exception)
        {
            // Verbindung weg oder geschlossen.
        }
        Beende();
    }

    private async Task LeseAsync(Action<byte, byte[]> empfange)
    {
        try
        {
            while (true)
            {
                var (art, daten) = await LiesRahmenAsync(_strom, _ende.Token);
                var jetzt = Environment.TickCount64;
                Interlocked.Exchange(ref _letztesByte, jetzt);
                if (art is Steuerung or Puls)
                {
                    Interlocked.Exchange(ref _letzteSteuerung, jetzt);
                }
                if (art == Puls)
                {
                    Interlocked.Exchange(ref _letzterPuls, jetzt);
                }
                empfange(art, daten);
            }
        }
        catch (Exception)
        {
            // Gegenseite fort, Rahmen unlesbar oder Leitung geschlossen.
        }
        Beende();
    }

    private async Task PulsAsync(Func<bool> wacheSchliesst)
    {
        var wache = WebRtcVideoReceiver.PulsTakt * 10;
        try
        {
            while (Sende(Puls, default))
            {
                // Until the first control or heartbeat frame arrives, the silence counts from the start.
                var letzte = Math.Max(Interlocked.Read(ref _letzteSteuerung), _seit);
                if (Environment.TickCount64 - letzte >= wache.TotalMilliseconds && wacheSchliesst())
                {
                    break;
                }
                await Task.Delay(WebRtcVideoReceiver.PulsTakt, _ende.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        Beende();
    }

    /// <summary>Schließt die Leitung; nur der erste Aufruf meldet das Ende.</summary>
    internal void Beende()
    {
        if (Interlocked.Exchange(ref _beendet, 1) != 0)
        {
            return;
        }

        _ende.Cancel();
        _ausgang.Writer.TryComplete();
        _verbindung.Dispose();
        _beendetMeldung?.Invoke();
    }

    /// <summary>Zufällige ICE-Kennung (ufrag/pwd) aus den Zeichen, die ICE erlaubt.</summary>
    internal static string Zufall(int laenge) =>
        RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789+/", laenge);

    /// <summary>Die SDP eines Endes: nur das, was die Gegenseite braucht, ufrag und pwd.</summary>
    internal static string Sdp(string ufrag, string pwd) =>
        $"v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=video 9 TCP 96\r\nc=IN IP4 0.0.0.0\r\na=mid:0\r\na=ice-ufrag:{ufrag}\r\na=ice-pwd:{pwd}\r\n";

    /// <summary>Der Wert einer Zeile "a=name:wert" der SDP; null, wenn sie fehlt.</summary>
    internal static string? SdpWert(string sdp, string name) =>
        sdp.Split('\n').Select(z => z.TrimEnd('\r')).FirstOrDefault(z => z.StartsWith($"a={name}:", StringComparison.Ordinal))?[(name.Length + 3)..];
}
