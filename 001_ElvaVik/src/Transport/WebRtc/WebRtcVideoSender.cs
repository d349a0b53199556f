// Stand-in für einen WebRTC-Stapel: Hier ist kein WebRTC-Paket zu haben. Der Sender verbindet sich per
// TCP mit dem Kandidaten des Empfängers, weist sich mit ufrag/pwd des Angebots aus und schickt
// Bilder, Steuertexte und Lebenszeichen als Rahmen (siehe Rahmenleitung).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElvaVik.Codec.Abstractions;

namespace ElvaVik.Transport.WebRtc;

/// <summary>
/// Die Sendeseite auf dem Rechner, eine je Betrachter. Verbindet sich, sobald Angebot und Kandidat
/// des Empfängers bekannt sind, gleich in welcher Reihenfolge sie kommen.
/// </summary>
public sealed class WebRtcVideoSender : IAsyncDisposable
{
    /// <summary>Ab so vielen ungesendeten Bytes fallen Zwischenbilder weg.</summary>
    private const long Rueckstau = 1024 * 1024;
    /// <summary>So lange nach dem Angebot darf die Verbindung auf sich warten lassen.</summary>
    private const long WegfristMs = 20_000;

    private readonly Action<string> _melde;
    private readonly string _ufrag = Rahmenleitung.Zufall(8);
    private readonly string _pwd = Rahmenleitung.Zufall(24);
    private readonly object _schloss = new();
    private string? _hallo;
    private IPEndPoint? _ziel;
    private bool _verbindet;
    private Rahmenleitung? _leitung;
    private volatile bool _verbunden, _gescheitert;
    private long _angebotSeit;
    private int _geschlossen;
    private long _naechsteNummer;

    public WebRtcVideoSender(Action<string> melde) => _melde = melde;

    /// <summary>Jeder Steuertext des Betrachters (auch sein Empfangsbericht "report").</summary>
    public event Action<string>? ControlMessageReceived;

    /// <summary>
    /// Einmal, wenn der Weg endet: Verbindung weg oder vom Empfänger abgewiesen, Verbinden gescheitert,
    /// zehn Takte ohne Lebenszeichen des Empfängers, oder Entsorgung.
    /// </summary>
    public event Action? Closed;

    /// <summary>Der Empfänger hat die Verbindung angenommen (sein erstes Lebenszeichen kam an).</summary>
    public bool IsConnected => _verbunden;

    /// <summary>Angebot unbrauchbar, Verbinden gescheitert, vor der Annahme geschlossen, oder 20 s nach dem Angebot noch keine Verbindung.</summary>
    public bool IsFailed => _gescheitert
        || (!_verbunden && (Volatile.Read(ref _geschlossen) != 0
            || (Interlocked.Read(ref _angebotSeit) is var seit and not 0 && Environment.TickCount64 - seit > WegfristMs)));

    private bool IsControlChannelOpen => _verbunden && Volatile.Read(ref _leitung)?.Offen == true;

    /// <summary>Nimmt das Angebot des Betrachters an und liefert die eigene Antwort.</summary>
    public Task<SessionDescription> AcceptOfferAsync(string offerSdp)
    {
        var ufrag = Rahmenleitung.SdpWert(offerSdp, "ice-ufrag");
        var pwd = Rahmenleitung.SdpWert(offerSdp, "ice-pwd");
        Interlocked.Exchange(ref _angebotSeit, Environment.TickCount64);
        if (ufrag is null || pwd is null)
        {
            _gescheitert = true;
            _melde("Transport: Angebot ohne ice-ufrag/ice-pwd.");
        }
        else
        {
            lock (_schloss)
            {
                _hallo = $"{ufrag}:{pwd}";
            }
            VerbindeWennBereit();
        }
        return Task.FromResult(new SessionDescription("answer", Rahmenleitung.Sdp(_ufrag, _pwd)));
    }

    /// <summary>Kandidat des Empfängers, vor oder nach dem Angebot; nur ein passiver TCP-Kandidat taugt.</summary>
    public void AddIceCandidate(IceCandidate candidate)
    {
        // candidate:<foundation> <component> tcp <priority> <address> <port> typ host tcptype passive
        var teile = candidate.Candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (teile.Length >= 10 && teile[2].Equals("tcp", StringComparison.OrdinalIgnoreCase)
            && IPAddress.TryParse(teile[4], out var adresse) && int.TryParse(teile[5], out var port)
            && teile[8] == "tcptype" && teile[9] == "passive")
        {
            lock (_schloss)
            {
                _ziel ??= new IPEndPoint(adresse, port);
            }
            VerbindeWennBereit();
        }
    }

    /// <summary>
    /// Schickt ein Bild mit Schlüsselbild-Merkmal und Schutzgeneration; false, solange der Weg nicht
    /// offen ist. Bei Rückstau fällt ein Zwischenbild weg, seine Folgenummer zählt trotzdem.
    /// </summary>
    public bool SendFrame(EncodedFrame frame)
    {
        var leitung = Volatile.Read(ref _leitung);
        if (!IsControlChannelOpen || leitung is null)
        {
            return false;
        }

        var nummer = Interlocked.Increment(ref _naechsteNummer) - 1;
        if (!frame.IsKeyframe && leitung.Ausstehend > Rueckstau)
        {
            return true;
        }

        Span<byte> kopf = stackalloc byte[17];
        kopf[0] = frame.IsKeyframe ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt64BigEndian(kopf[1..], frame.SchutzGeneration);
        BinaryPrimitives.WriteInt64BigEndian(kopf[9..], nummer);
        ReadOnlyMemory<byte> nutzlast = frame.Payload;
        return leitung.Sende(Rahmenleitung.Bild, kopf, nutzlast.Span);
    }

    /// <summary>Schickt einen Steuertext; false, solange der Weg nicht offen ist.</summary>
    public bool SendControl(string json) =>
        IsControlChannelOpen && _leitung!.Sende(Rahmenleitung.Steuerung, Encoding.UTF8.GetBytes(json));

    private void VerbindeWennBereit()
    {
        string hallo;
        IPEndPoint ziel;
        lock (_schloss)
        {
            if (_verbindet || _hallo is null || _ziel is null)
            {
                return;
            }
            _verbindet = true;
            (hallo, ziel) = (_hallo, _ziel);
        }
        _ = VerbindeAsync(ziel, hallo);
    }

    private async Task VerbindeAsync(IPEndPoint ziel, string hallo)
    {
        var verbindung = new TcpClient();
        try
        {
            using var frist = new CancellationTokenSource(TimeSpan.FromMilliseconds(WegfristMs));
            await verbindung.ConnectAsync(ziel, frist.Token);
        }
        catch (Exception e)
        {
            verbindung.Dispose();
            _gescheitert = true;
            _melde($"Transport: keine Verbindung zu {ziel}: {e.Message}");
            Schliesse();
            return;
        }

        // The hello goes out first; the receiver answers only by accepting, i.e. with its heartbeats.
        var leitung = new Rahmenleitung(verbindung);
        leitung.Sende(Rahmenleitung.Hallo, Encoding.UTF8.GetBytes(hallo));
        Volatile.Write(ref _leitung, leitung);
        leitung.Starte(Empfange, () => true, Schliesse);
        if (Volatile.Read(ref _geschlossen) != 0)
        {
            leitung.Beende();
        }
    }

    private void Empfange(byte art, byte[] daten)
    {
        if (!_verbunden)
        {
            _verbunden = true;
            _melde("Transport: Betrachter verbunden.");
        }
        if (art == Rahmenleitung.Steuerung)
        {
            ControlMessageReceived?.Invoke(Encoding.UTF8.GetString(daten));
        }
    }

    private void Schliesse()
    {
        if (Interlocked.Exchange(ref _geschlossen, 1) != 0)
        {
            return;
        }

        Volatile.Read(ref _leitung)?.Beende();
        Closed?.Invoke();
    }

    public ValueTask DisposeAsync()
    {
        Schliesse();
        return ValueTask.CompletedTask;
    }
}
