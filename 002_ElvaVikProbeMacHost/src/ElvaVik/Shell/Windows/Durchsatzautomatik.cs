/*
 * Measures network throughput per network and keeps the latest result in a JSON file, guarded by a
 * ".sperre" lock file. The current network is identified by a hash of its interfaces and
 * addresses, and its connection cost decides whether a measurement may run and how sparing it must
 * be. LaufeAsync ticks once a second and starts MissFallsFaelligAsync at most once a minute. It
 * cancels a running measurement when the callback reports activity or any process holds the
 * ".aktiv" marker. Aktuell returns the published result only while the generation recorded at
 * publish time still equals the current one.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElvaVik.Shell.Windows;

public sealed class Durchsatzautomatik
{
    public static Durchsatzautomatik Gemeinsam { get; } = Erzeuge(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElvaVik", "durchsatz-v1.json"));

    public static readonly Durchsatzgrenzen KleineProbe = new(512 * 1024, 256 * 1024, TimeSpan.FromSeconds(8));

    private const string Messstelle = "speed.cloudflare.com";

    /// <summary>
    /// Kostensparsam treats a cost equal to exactly this value as unrestricted; any other value,
    /// including 0, counts as sparing.
    /// </summary>
    private const uint NLM_CONNECTION_COST_UNRESTRICTED = 0x1;
    private const uint NLM_CONNECTION_COST_OVERDATALIMIT = 0x10000;
    private const uint NLM_CONNECTION_COST_ROAMING = 0x40000;
    private const uint NLM_CONNECTION_COST_APPROACHINGDATALIMIT = 0x80000;

    private string _datei;
    private Func<Durchsatznetz> _netz;
    private Func<Durchsatzgrenzen, CancellationToken, Task<Durchsatzmessung>> _messen;
    private readonly TimeProvider _uhr;
    /// <summary>
    /// Source of the network generation; a change in it invalidates the published and stored
    /// measurement.
    /// </summary>
    private readonly Func<long> _generation;
    private Durchsatzmessung? _aktuell;
    private long _netzstand;

    public Durchsatzautomatik(string datei, Func<Durchsatznetz> netz, Func<Durchsatzgrenzen, CancellationToken, Task<Durchsatzmessung>> messen, TimeProvider? uhr = null, Func<long>? netzstand = null)
    {
        _datei = datei;
        _netz = netz;
        _messen = messen;
        _uhr = uhr ?? TimeProvider.System;
        _generation = netzstand ?? (() => HttpsDurchsatzprobe.Netzstand);
        _netzstand = -1;
    }

    public static Durchsatzautomatik Erzeuge(string datei) => new(
        datei,
        Systemnetz,
        (g, ct) => HttpsDurchsatzprobe.Gemeinsam.MissAsync(g, ct));

    /// <summary>
    /// Returns null as soon as the generation moves past the one recorded by Publiziere, even
    /// before anything new is published.
    /// </summary>
    public Durchsatzmessung? Aktuell => Interlocked.Read(in _netzstand) == _generation() ? Volatile.Read(in _aktuell) : null;

    /// <summary>
    /// Sums bytes and seconds over all samples and rates them together, so 10 MB in 2 s plus 5 MB
    /// in 1 s is rated as 15 MB in 3 s. The first status other than "gemessen" or "zu-kurz" wins
    /// and suppresses the rate. The total seconds are kept only when every sample has a positive,
    /// finite value.
    /// </summary>
    internal static Durchsatzrichtung Zusammenfassen(IEnumerable<Durchsatzrichtung> werte)
    {
        var g = werte.ToArray();
        var y = g.Sum(r => r.Bytes);
        var z = g.Sum(r => r.Sekunden);
        var d = g.FirstOrDefault(r => r.Status is not("gemessen" or "zu-kurz"));
        var mbit = d is null ? HttpsDurchsatzprobe.Mbit(y, TimeSpan.FromSeconds(z)) : default(double?);
        var gs = g.All(r => r.GesamtSekunden is > 0 && double.IsFinite(r.GesamtSekunden.Value))
            ? g.Sum(r => r.GesamtSekunden!.Value)
            : default(double?);
        return new(d?.Status ?? (mbit is null ? "zu-kurz" : "gemessen"), mbit, y, z, gs);
    }

    /// <summary>
    /// Persisted state: network id, last attempt, last attempt on a sparing network, and the
    /// measurement for that network.
    /// </summary>
    sealed record Ablage(string Netz, DateTimeOffset VersuchUtc, DateTimeOffset? SparversuchUtc, Durchsatzmessung? Messung);

    /// <summary>
    /// Example, not sparing: a last attempt 5 h ago gives false and 7 h ago gives true. When
    /// sparing, both the attempt and the sparing attempt must be at least 24 h old. No attempts at
    /// all gives true.
    /// </summary>
    public static bool Faellig(DateTimeOffset jetzt, DateTimeOffset? versuch, DateTimeOffset? sparversuch, bool sparsam)
    {
        if (versuch is { } v && jetzt - v < TimeSpan.FromHours(sparsam ? 24 : 6)) return false;
        return !sparsam || sparversuch is not { } s || jetzt - s >= TimeSpan.FromHours(24);
    }

    /// <summary>
    /// Returns null whenever nothing new was measured. erzwingen skips the due and busy checks and
    /// returns a status record for blocked cost or I/O failure. nurLaden only loads and publishes.
    /// </summary>
    public async Task<Durchsatzmessung?> MissFallsFaelligAsync(bool erzwingen = false, CancellationToken ct = default, bool nurLaden = false)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var n = _netz();
            var generation = _generation();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_datei))!);
            // Held exclusively until the method ends, so a second process gets an IOException and
            // returns null or "fehler" instead of interleaving.
            using var sperre = new FileStream(_datei + ".sperre", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            Ablage? a;
            try { a = Lies(); }
            catch (JsonException) { var now = _uhr.GetUtcNow(); a = new(n.Kennung, now, now, null); Schreibe(a); }
            // A measurement stored under an earlier generation is dropped from the file before it
            // could be published.
            if (a is not null && Interlocked.Read(in _netzstand) >= 0 && _netzstand != generation)
            {
                a = a with { Messung = null };
                Schreibe(a);
            }
            Publiziere(a?.Netz == n.Kennung ? a.Messung : null, generation);
            if (nurLaden) return null;
            if (!n.Erlaubt) return erzwingen ? Status("kosten") : null;
            if (!erzwingen && (Beschaeftigt() || !Faellig(_uhr.GetUtcNow(), a?.VersuchUtc, a?.SparversuchUtc, n.Sparsam))) return null;
            var jetzt = _uhr.GetUtcNow();
            // The attempt is written before measuring, so a cancelled or crashed run still counts
            // toward Faellig.
            var stand = new Ablage(n.Kennung, jetzt, n.Sparsam ? jetzt : a?.SparversuchUtc, a?.Netz == n.Kennung ? a.Messung : null);
            Schreibe(stand);
            var proben = new List<Durchsatzmessung>(3);
            // Sparing networks take up to three small probes and average them; other networks take
            // one normal probe.
            var anzahl = n.Sparsam ? 3 : 1;
            var grenzen = n.Sparsam ? KleineProbe : Durchsatzgrenzen.Normal;
            for (var i = 0; i < anzahl; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Stops without storing if the network, its generation or the idle state changed
                // between probes.
                if (_netz() != n || generation != _generation() || (!erzwingen && Beschaeftigt())) return null;
                var p = await _messen(grenzen, ct).ConfigureAwait(false);
                if (p is null) return null;
                proben.Add(p);
                // An aborted probe ends the loop but is kept for the result.
                if (p.Download.Status == "abgebrochen" || p.Upload.Status == "abgebrochen") break;
                // If the first sparing probe is too short, anzahl becomes 2, so exactly one more
                // probe runs with doubled byte counts.
                if (n.Sparsam && i == 0 && (p.Download.Status == "zu-kurz" || p.Upload.Status == "zu-kurz"))
                {
                    grenzen = KleineProbe with { DownloadBytes = 2 * KleineProbe.DownloadBytes, UploadBytes = 2 * KleineProbe.UploadBytes };
                    anzahl = 2;
                }
            }
            ct.ThrowIfCancellationRequested();
            if (_netz() != n || generation != _generation()) return null;
            // proben has at least one entry here, because every early exit from the loop returns.
            var m = n.Sparsam ? Mittelwert(proben) : proben[0];
            Schreibe(stand with { Messung = m });
            Publiziere(m, generation);
            return m;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return erzwingen ? Status("fehler") : null;
        }
    }

    /// <summary>
    /// Placeholder measurement carrying the code as the status of both directions, with zero bytes
    /// and seconds.
    /// </summary>
    private Durchsatzmessung Status(string code)
        => new(_uhr.GetUtcNow(), _uhr.GetUtcNow(), Messstelle, new(code, default, 0, 0, default), new(code, default, 0, 0, default));

    /// <summary>
    /// The value is written before the generation.
    /// </summary>
    private void Publiziere(Durchsatzmessung? wert, long generation)
    {
        Volatile.Write(ref _aktuell, wert);
        Interlocked.Exchange(ref _netzstand, generation);
    }

    private Ablage? Lies()
    {
        if (!File.Exists(_datei)) return null;
        if (new FileInfo(_datei).Length > 64_000) throw new JsonException("Messstand zu groß");
        return JsonSerializer.Deserialize<Ablage>(File.ReadAllText(_datei)) ?? throw new JsonException("Messstand leer");
    }

    /// <summary>
    /// Writes to a ".neu" file, flushes it to disk, then moves it over the target, so readers see
    /// either the old or the new state whole.
    /// </summary>
    private void Schreibe(Ablage stand)
    {
        var neu = _datei + ".neu";
        using (var fs = new FileStream(neu, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(fs, stand);
            fs.Flush(true);
        }
        File.Move(neu, _datei, true);
    }

    public static Durchsatzmessung Mittelwert(IReadOnlyList<Durchsatzmessung> proben)
    {
        // Accepts 1 to 3 samples. The span runs from the first sample's begin to the last sample's
        // end.
        if (proben.Count is < 1 or > 3) throw new ArgumentOutOfRangeException(nameof(proben));
        return new(proben[0].BeginnUtc, proben[^1].EndeUtc, Messstelle, Zusammenfassen(proben.Select(p => p.Download)), Zusammenfassen(proben.Select(p => p.Upload)));
    }

    /// <summary>
    /// ruhig reports whether the user is idle. While it is false, this process holds the ".aktiv"
    /// marker, which makes Beschaeftigt true for every process.
    /// </summary>
    public async Task LaufeAsync(Func<Task<bool>> ruhig, CancellationToken ct)
    {
        using var uhr = new PeriodicTimer(TimeSpan.FromSeconds(1), _uhr);
        CancellationTokenSource? messabbruch = null;
        Task? probe = null;
        FileStream? aktiv = null;
        DateTimeOffset hoechstens = DateTimeOffset.MinValue;
        try
        {
            do
            {
                var ruhe = await ruhig().ConfigureAwait(false);
                if (ruhe)
                {
                    // Releasing the marker when idle lets this and other processes pass
                    // Beschaeftigt again.
                    aktiv?.Dispose();
                    aktiv = null;
                }
                else aktiv ??= MarkiereAktiv();
                var frei = ruhe && !Beschaeftigt();
                // Activity cancels an ongoing measurement through its linked token.
                if (!frei) messabbruch?.Cancel();
                if (probe is not null)
                {
                    // While a probe runs, continue jumps to the loop condition, which waits for
                    // the next tick.
                    if (!probe.IsCompleted) continue;
                    await Beobachte(probe).ConfigureAwait(false);
                    probe = null;
                    messabbruch?.Dispose();
                    messabbruch = null;
                }
                // At most one start per minute. When not free, the run only loads and republishes
                // the stored value.
                if (_uhr.GetUtcNow() >= hoechstens)
                {
                    var jetzt = _uhr.GetUtcNow();
                    hoechstens = jetzt.AddMinutes(1);
                    messabbruch = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    probe = Task.Run(() => MissFallsFaelligAsync(false, messabbruch!.Token, !frei), ct);
                }
            }
            while (await uhr.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { Trace.WriteLine("Durchsatzautomatik beendet: " + ex.GetType().Name); }
        finally
        {
            // Cancels and awaits any running probe before releasing the token source and the
            // marker.
            messabbruch?.Cancel();
            if (probe is not null) await Beobachte(probe).ConfigureAwait(false);
            messabbruch?.Dispose();
            aktiv?.Dispose();
        }
    }

    /// <summary>
    /// Swallows a probe's exceptions so one failed run does not stop the loop; cancellation is
    /// ignored silently.
    /// </summary>
    private static async Task Beobachte(Task lauf)
    {
        try { await lauf.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Trace.WriteLine("Durchsatzmessung beendet: " + ex.GetType().Name); }
    }

    /// <summary>Zeigt anderen Prozessen an, dass hier gerade keine Ruhe herrscht.</summary>
    private FileStream? MarkiereAktiv()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_datei))!);
            return new FileStream(_datei + ".aktiv", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Prüft, ob ein Prozess die Aktiv-Markierung hält.</summary>
    private bool Beschaeftigt()
    {
        // The exclusive open fails while any holder, this process included, keeps the marker open.
        // An I/O or access failure is read as busy.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_datei))!);
            using var _ = new FileStream(_datei + ".aktiv", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Ein unsicherer Befund sträubt sich eher gegen Messen als gegen Ruhe.
            return true;
        }
    }

    /// <summary>
    /// Mobile broadband or any cost other than exactly unrestricted means sparing. Cost 0 from
    /// Kosten therefore also means sparing.
    /// </summary>
    public static bool Kostensparsam(uint kosten, bool mobil) => mobil || kosten != NLM_CONNECTION_COST_UNRESTRICTED;

    /// <summary>
    /// Blocks measurement if any of the over-limit, roaming or approaching-limit bits is set; 0 is
    /// allowed.
    /// </summary>
    public static bool KostenErlauben(uint kosten) => (kosten & (NLM_CONNECTION_COST_OVERDATALIMIT | NLM_CONNECTION_COST_ROAMING | NLM_CONNECTION_COST_APPROACHINGDATALIMIT)) == 0;

    /// <summary>
    /// Only interfaces that are up, have a gateway, and are neither loopback nor tunnel are used.
    /// Ordinal sorting keeps the hash stable across calls.
    /// </summary>
    private static Durchsatznetz Systemnetz()
    {
        try
        {
            var alle = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType is not(NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) && n.GetIPProperties().GatewayAddresses.Count > 0)
                .OrderBy(n => n.Id, StringComparer.Ordinal).ToArray();
            // With no usable interface the id is empty and measuring is not allowed.
            if (alle.Length == 0) return new("", true, false);
            var drahtlos = alle.Any(n => n.NetworkInterfaceType is NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2);
            var roh = string.Join("|", alle.Select(n => n.Id + ":" + string.Join(",", n.GetIPProperties().GatewayAddresses.Select(g => g.Address.ToString())) + ":" + string.Join(",", n.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).Order(StringComparer.Ordinal))));
            var kennung = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(roh)));
            var kosten = Kosten();
            return new(kennung, Kostensparsam(kosten, drahtlos), KostenErlauben(kosten));
        }
        catch (Exception ex) when (ex is NetworkInformationException or InvalidOperationException)
        {
            return new("", true, false);
        }
    }

    private static uint Kosten()
    {
        // Outside Windows the cost is 0, so measuring is allowed but sparing.
        if (!OperatingSystem.IsWindows()) return 0;
        object? verwalter = null;
        try
        {
            // Creates the COM object from the CLSID and queries its cost. The finally block
            // releases the object even if the cast or call fails.
            verwalter = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"), true)!);
            ((INetworkCostManager)verwalter!).GetCost(out var kosten, IntPtr.Zero);
            return kosten;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidCastException or PlatformNotSupportedException) { return 0; }
        finally { if (verwalter is not null && System.Runtime.InteropServices.Marshal.IsComObject(verwalter)) System.Runtime.InteropServices.Marshal.ReleaseComObject(verwalter); }
    }

    /// <summary>
    /// COM interface declaration used by Kosten.
    /// </summary>
    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B"), System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    interface INetworkCostManager { void GetCost(out uint kosten, nint ziel); }
}
