/*
 * Describes screens, routes native X11 errors to flags for each connection, and reports network
 * state while a desktop session runs. X11Bildfehler installs one process-wide error handler when
 * the first instance is built, and passes errors from displays it does not know to the previous
 * handler. DesktopNetzlage runs the throughput measurement and a five-second reporter side by
 * side. Each report is JSON holding the connection kind and the measured download and upload
 * rates.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using ElvaVik.Shell.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>Ein Bildschirm des Rechners — Lage und Größe im Anzeigeraum und ob er der
/// Hauptschirm ist.</summary>
public sealed record Bildschirm(int X, int Y, int Width, int Height, bool Haupt);

/// <summary>Fängt X11-Fehler je Anzeigeverbindung ab. Fehler einer angemeldeten Verbindung werden
/// vermerkt; Fehler anderer Verbindungen gehen an den zuvor gesetzten Handler.</summary>
internal sealed class X11Bildfehler : IDisposable
{
    private static readonly object Schloss = new();
    private static readonly Dictionary<nint, X11Bildfehler> Verbindungen = new();
    /// <summary>
    /// Kept in a static field so the delegate behind the native function pointer stays alive for
    /// the whole process.
    /// </summary>
    private static readonly Fehler Handler = Melde;
    private static Fehler? _vorher;
    private static bool _installiert;
    private readonly nint _anzeige;
    private int _fehler;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Fehler(nint display, nint ereignis);

    [DllImport("libX11.so.6")]
    private static extern nint XSetErrorHandler(Fehler handler);

    internal X11Bildfehler(nint anzeige)
    {
        _anzeige = anzeige;
        lock (Schloss)
        {
            if (!_installiert)
            {
                // Installed only once per process; Dispose removes the display from the registry
                // but leaves the handler in place.
                var vorher = XSetErrorHandler(Handler);
                if (vorher != 0)
                {
                    _vorher = Marshal.GetDelegateForFunctionPointer<Fehler>(vorher);
                }
                _installiert = true;
            }
            // Dictionary.Add throws if the same display is already registered, so only one
            // instance per connection may exist at a time.
            Verbindungen.Add(anzeige, this);
        }
    }

    /// <summary>
    /// Runs on the native call. A registered display only sets its flag and returns 0, and other
    /// displays go to the previous handler or get 0 when there is none.
    /// </summary>
    private static int Melde(nint display, nint ereignis)
    {
        lock (Schloss)
        {
            if (Verbindungen.TryGetValue(display, out var leitung))
            {
                Interlocked.Exchange(ref leitung._fehler, 1);
                return 0;
            }
        }
        return _vorher?.Invoke(display, ereignis) ?? 0;
    }

    /// <summary>
    /// The flag stays set until it is cleared, so clear it before the X11 calls whose errors
    /// Aufgetreten should reflect.
    /// </summary>
    internal void Leere() => Interlocked.Exchange(ref _fehler, 0);

    internal bool Aufgetreten => Volatile.Read(ref _fehler) != 0;

    public void Dispose()
    {
        lock (Schloss)
        {
            Verbindungen.Remove(_anzeige);
        }
    }
}

/// <summary>Die Netzlage neben der Bildübertragung: Durchsatzmessung und Art der Anbindung,
/// gemeldet alle fünf Sekunden, solange eine Sitzung besteht.</summary>
internal sealed class DesktopNetzlage
{
    private readonly Durchsatzautomatik _messung;
    private readonly Func<string>? _anbindung;
    private readonly TimeProvider? _uhr;

    public DesktopNetzlage(Durchsatzautomatik messung, Func<string>? anbindung = null,
        TimeProvider? uhr = null)
    {
        _messung = messung;
        _anbindung = anbindung;
        _uhr = uhr;
    }

    internal static DesktopNetzlage Erzeuge(string ordner) => new(Durchsatzautomatik.Erzeuge(
        Path.Combine(ordner, "durchsatz-v1.json")));

    internal string Meldung()
    {
        // Read once, so download, upload and the raw state all come from the same snapshot.
        var stand = _messung.Aktuell;
        return JsonSerializer.Serialize(new
        {
            kind = "netzlage",
            anbindung = (_anbindung ?? Anbindung)(),
            wlanQualitaet = (int?)null,
            wlanMbit = (int?)null,
            internetMs = (int?)null,
            wlanBand = (string?)null,
            wlanStandard = (string?)null,
            downMbit = Mbit(stand?.Download),
            upMbit = Mbit(stand?.Upload),
            durchsatz = stand,
        });
    }

    /// <summary>
    /// Both loops share the token, and the measurement receives the inverse of hatSitzung.
    /// </summary>
    internal Task LaufeAsync(Func<bool> hatSitzung, Action<string> sende, CancellationToken ct) =>
        Task.WhenAll(
            _messung.LaufeAsync(() => Task.FromResult(!hatSitzung()), ct),
            MeldeAsync(hatSitzung, sende, ct));

    private async Task MeldeAsync(Func<bool> hatSitzung, Action<string> sende, CancellationToken ct)
    {
        using var uhr = new PeriodicTimer(TimeSpan.FromSeconds(5), _uhr ?? TimeProvider.System);
        try
        {
            // The do-while sends the first report without waiting. Continue jumps to the tick
            // wait, so a missing session skips one five-second slot.
            do
            {
                if (!hatSitzung())
                {
                    continue;
                }
                try
                {
                    sende(Meldung());
                }
                // Eine Meldung im falschen Augenblick ist weder Fehler noch Aussetzer.
                // Die Spur hält die Art fest; das Netz meldet wieder.
                catch (Exception fehler)
                {
                    // Only the exception type is traced, and the loop carries on at the next tick.
                    Trace.WriteLine($"Netzlage: {fehler.GetType().Name}");
                }
            }
            while (await uhr.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private static string Anbindung()
    {
        try
        {
            // Counts only interfaces that are up, are neither loopback nor tunnel, and have a
            // gateway.
            var arten = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback
                        or NetworkInterfaceType.Tunnel)
                    && n.GetIPProperties().GatewayAddresses.Count > 0)
                .Select(n => n.NetworkInterfaceType)
                .ToArray();
            // Mobile comes first, then wireless, then Ethernet: a host with both Wi-Fi and
            // Ethernet reports wlan, and one with none of the three reports "?".
            if (arten.Any(a => a is NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2))
            {
                return "mobil";
            }
            if (arten.Contains(NetworkInterfaceType.Wireless80211))
            {
                return "wlan";
            }
            return arten.Contains(NetworkInterfaceType.Ethernet) ? "lan" : "?";
        }
        catch (Exception fehler) when (fehler is NetworkInformationException
            or PlatformNotSupportedException)
        {
            return "?";
        }
    }

    /// <summary>
    /// Returns the rate only for a measured direction with a finite, non-negative value. NaN fails
    /// the &gt;= 0 test and +infinity fails IsFinite, while -1 or any other status gives null.
    /// </summary>
    internal static double? Mbit(Durchsatzrichtung? r)
        => r?.Status == "gemessen" && r.Mbit is >= 0 and var m && double.IsFinite(m) ? r.Mbit : null;
}
