// Stand-in für einen WebRTC-Stapel: Hier ist kein WebRTC-Paket zu haben. Der Empfänger lauscht auf
// 127.0.0.1 und nimmt genau eine TCP-Verbindung des Senders an, die sich mit ufrag/pwd des Angebots
// ausweist; darüber kommen Bilder, Steuertexte und Lebenszeichen als Rahmen (siehe Rahmenleitung).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElvaVik.Codec.Abstractions;
using Microsoft.Extensions.Logging;

namespace ElvaVik.Transport.WebRtc;

/// <summary>
/// Die Empfangsseite beim Betrachter: Bild, Steuerkanal und Lebenszeichen des Rechners. Zähler,
/// Stillen und Zustände ergeben sich aus dem, was auf der Verbindung wirklich ankommt.
/// </summary>
public sealed class WebRtcVideoReceiver : IAsyncDisposable
{
    /// <summary>Takt der Lebenszeichen beider Enden.</summary>
    public static TimeSpan PulsTakt { get; } = TimeSpan.FromMilliseconds(500);

    /// <summary>Schließt die Verbindung nach zehn Takten ohne Steuerkanal und Lebenszeichen, solange nichts Langes läuft.</summary>
    public static bool SteuerkanalWacheSchliesst { get; set; } = true;

    /// <summary>So lange nach der Antwort darf die Verbindung auf sich warten lassen.</summary>
    private const long WegfristMs = 20_000;
    /// <summary>Ab so vielen ungesendeten eigenen Bytes gilt der Kanal als belegt.</summary>
    private const long BelegtAb = 256 * 1024;
    /// <summary>Kopf eines Bildrahmens: Merkmale, Schutzgeneration, Folgenummer.</summary>
    private const int Bildkopf = 17;

    private readonly ILogger _log;
    private readonly Func<IceCandidate, Task> _onLocalCandidate;
    private readonly string _ufrag = Rahmenleitung.Zufall(8);
    private readonly string _pwd = Rahmenleitung.Zufall(24);
    private TcpListener? _lauscher;
    private int _port;
    private Rahmenleitung? _leitung;
    private volatile bool _gescheitert;
    private long _antwortSeit;
    private int _geschlossen;
    private long _pakete, _fehlend, _nachzuegler, _verworfen;
    // Only the read loop touches these two.
    private long _naechsteNummer = -1;
    private bool _warteAufSchluesselbild;

    public WebRtcVideoReceiver(ILogger log, Func<IceCandidate, Task> onLocalCandidate, IReadOnlyList<IceServerSetting> iceServers)
    {
        _log = log;
        _onLocalCandidate = onLocalCandidate;
        // The stand-in connects on loopback only, so the ICE list is not used.
        _log.LogDebug("Empfang: {Anzahl} ICE-Server bekannt.", iceServers.Count);
    }

    /// <summary>Langlaufende Tätigkeit; hält die Wache des Steuerkanals zurück.</summary>
    public Func<bool>? LangzeitAktiv { get; set; }

    public event Action<string>? ControlMessageReceived;
    /// <summary>Je Bild die Größe seiner Nutzlast, auch für Bilder, die verworfen werden.</summary>
    public event Action<int>? NutzlastEingetroffen;
    public event Action<EncodedFrame>? FrameReceived;
    /// <summary>Einmal: Verbindung zu Ende, Wache ausgelöst oder Entsorgung.</summary>
    public event Action? Closed;
    /// <summary>Nach einer Lücke in den Bildern ist ein Schlüsselbild nötig.</summary>
    public event Action? KeyframeNeeded;

    /// <summary>Der Sender hat sich mit ufrag/pwd des Angebots gemeldet.</summary>
    public bool IsConnected => Volatile.Read(ref _leitung) is not null;

    /// <summary>Lauschen unmöglich, keine Verbindung binnen 20 s nach der Antwort, oder vor der Verbindung geschlossen.</summary>
    public bool IsFailed => _gescheitert
        || (!IsConnected && (Volatile.Read(ref _geschlossen) != 0
            || (Interlocked.Read(ref _antwortSeit) is var seit and not 0 && Environment.TickCount64 - seit > WegfristMs)));

    public bool IsControlChannelOpen => Volatile.Read(ref _leitung)?.Offen == true && Volatile.Read(ref _geschlossen) == 0;

    /// <summary>Ungesendete eigene Bytes über 256 KiB (etwa ein laufendes Hochladen).</summary>
    public bool KanalBelegt => Volatile.Read(ref _leitung)?.Ausstehend > BelegtAb;

    /// <summary>Verworfene Bilder, weil davor Bilder fehlten.</summary>
    public long UnvollstaendigeBilder => Interlocked.Read(ref _verworfen);

    /// <summary>Zeit seit dem letzten empfangenen Byte; ab der Verbindung bekannt.</summary>
    public TimeSpan? IceStille() => Volatile.Read(ref _leitung)?.IceStille;

    /// <summary>Zeit seit dem letzten Lebenszeichen; null vor dem ersten.</summary>
    public TimeSpan? PulsStille() => Volatile.Read(ref _leitung)?.PulsStille;

    /// <summary>Zeit seit dem letzten Steuertext oder Lebenszeichen; null vor dem ersten.</summary>
    public TimeSpan? SteuerStille() => Volatile.Read(ref _leitung)?.SteuerStille;

    public SelectedPath? DescribeSelectedPath() => IsConnected ? new SelectedPath($"TCP 127.0.0.1:{_port}") : null;

    public Empfangsmesswerte Messwerte() => new(
        Interlocked.Read(ref _pakete), Interlocked.Read(ref _fehlend), Interlocked.Read(ref _nachzuegler), Interlocked.Read(ref _verworfen));

    /// <summary>Lauscht auf 127.0.0.1, meldet den einen Kandidaten und liefert das Angebot mit ufrag/pwd.</summary>
    public async Task<SessionDescription> CreateOfferAsync()
    {
        try
        {
            var lauscher = new TcpListener(IPAddress.Loopback, 0);
            lauscher.Start();
            _lauscher = lauscher;
            _port = ((IPEndPoint)lauscher.LocalEndpoint).Port;
            if (Volatile.Read(ref _geschlossen) != 0)
            {
                lauscher.Stop();
            }
            _ = NimmAnAsync(lauscher);
            await _onLocalCandidate(new IceCandidate($"candidate:1 1 tcp 2130706431 127.0.0.1 {_port} typ host tcptype passive", "0", 0));
        }
        catch (SocketException e)
        {
            _gescheitert = true;
            _log.LogWarning(e, "Empfang: Lauschen auf 127.0.0.1 unmöglich.");
        }
        return new SessionDescription("offer", Rahmenleitung.Sdp(_ufrag, _pwd));
    }

    /// <summary>Merkt sich die Antwort; ab jetzt läuft die Frist für die Verbindung.</summary>
    public void AcceptAnswer(SessionDescription answer)
    {
        _log.LogDebug("Empfang: Antwort erhalten (ufrag {Ufrag}).", Rahmenleitung.SdpWert(answer.Sdp, "ice-ufrag"));
        Interlocked.Exchange(ref _antwortSeit, Environment.TickCount64);
    }

    /// <summary>Der Sender verbindet sich selbst; seine Kandidaten braucht dieses Ende nicht.</summary>
    public void AddIceCandidate(IceCandidate candidate)
    {
    }

    public bool SendControl(string json) =>
        IsControlChannelOpen && _leitung!.Sende(Rahmenleitung.Steuerung, Encoding.UTF8.GetBytes(json));

    private async Task NimmAnAsync(TcpListener lauscher)
    {
        try
        {
            while (true)
            {
                _ = PruefeAsync(await lauscher.AcceptTcpClientAsync());
            }
        }
        catch (Exception)
        {
            // Lauscher geschlossen: verbunden oder entsorgt.
        }
    }

    /// <summary>Nimmt nur die erste Verbindung an, deren erster Rahmen ufrag:pwd des Angebots trägt.</summary>
    private async Task PruefeAsync(TcpClient verbindung)
    {
        try
        {
            using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var (art, daten) = await Rahmenleitung.LiesRahmenAsync(verbindung.GetStream(), frist.Token);
            var leitung = new Rahmenleitung(verbindung);
            if (art == Rahmenleitung.Hallo && Encoding.UTF8.GetString(daten) == $"{_ufrag}:{_pwd}"
                && Volatile.Read(ref _geschlossen) == 0
                && Interlocked.CompareExchange(ref _leitung, leitung, null) is null)
            {
                _lauscher?.Stop();
                _log.LogInformation("Empfang: verbunden über TCP 127.0.0.1:{Port}.", _port);
                leitung.Starte(Empfange, () => SteuerkanalWacheSchliesst && LangzeitAktiv?.Invoke() != true, Schliesse);
                return;
            }
        }
        catch (Exception)
        {
        }
        _log.LogWarning("Empfang: Verbindung ohne passende Kennung abgewiesen.");
        verbindung.Dispose();
    }

    private void Empfange(byte art, byte[] daten)
    {
        if (art == Rahmenleitung.Steuerung)
        {
            ControlMessageReceived?.Invoke(Encoding.UTF8.GetString(daten));
        }
        else if (art == Rahmenleitung.Bild && daten.Length >= Bildkopf)
        {
            var schluesselbild = (daten[0] & 1) != 0;
            var generation = BinaryPrimitives.ReadInt64BigEndian(daten.AsSpan(1));
            var nummer = BinaryPrimitives.ReadInt64BigEndian(daten.AsSpan(9));
            Interlocked.Increment(ref _pakete);
            NutzlastEingetroffen?.Invoke(daten.Length - Bildkopf);
            if (!Verwerfen(nummer, schluesselbild))
            {
                FrameReceived?.Invoke(new EncodedFrame(daten.AsMemory(Bildkopf), schluesselbild) { SchutzGeneration = generation });
            }
        }
    }

    /// <summary>
    /// Prüft die Folgenummer. Eine Lücke (der Sender hat bei Rückstau Zwischenbilder ausgelassen)
    /// verlangt ein Schlüsselbild; bis es kommt, fallen Zwischenbilder weg. Nachzügler fallen immer weg.
    /// </summary>
    private bool Verwerfen(long nummer, bool schluesselbild)
    {
        if (_naechsteNummer >= 0 && nummer < _naechsteNummer)
        {
            Interlocked.Increment(ref _nachzuegler);
            return true;
        }

        if (_naechsteNummer >= 0 && nummer > _naechsteNummer)
        {
            Interlocked.Add(ref _fehlend, nummer - _naechsteNummer);
            if (!schluesselbild)
            {
                _warteAufSchluesselbild = true;
                KeyframeNeeded?.Invoke();
            }
        }

        _naechsteNummer = nummer + 1;
        _warteAufSchluesselbild &= !schluesselbild;
        if (_warteAufSchluesselbild)
        {
            Interlocked.Increment(ref _verworfen);
        }
        return _warteAufSchluesselbild;
    }

    private void Schliesse()
    {
        if (Interlocked.Exchange(ref _geschlossen, 1) != 0)
        {
            return;
        }

        _lauscher?.Stop();
        Volatile.Read(ref _leitung)?.Beende();
        Closed?.Invoke();
    }

    public ValueTask DisposeAsync()
    {
        Schliesse();
        return ValueTask.CompletedTask;
    }

    /// <summary>Der Weg, der das Bild trägt.</summary>
    public sealed record SelectedPath(string Kurz);

    /// <summary>Zählerstand des Empfangs: Bilder, fehlende Bilder, Nachzügler, verworfene Bilder.</summary>
    public sealed record Empfangsmesswerte(long Pakete, long FehlendePakete, long Nachzuegler, long VerworfeneBilder);
}
