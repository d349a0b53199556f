/*
 * Reports the Linux session and battery state, keeps the machine awake, and checks the active seat
 * session. Erlaubnisse and Akku read environment variables and sysfs files and return plain values
 * or a Stand record. Wachhalten holds a systemd-inhibit child process for its lifetime and ends it
 * in Dispose. LinuxSchutzkontext uses an interlocked flag so that only one check runs at a time,
 * and publishes the user id it finds through a volatile field.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace ElvaVik.Probe.MacHost;

/// <summary>Beschreibt die Sitzung, in der die Anwendung läuft.</summary>
public static class Erlaubnisse
{
    public static string Pruefe()
    {
        string sitzung = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") ?? "unbekannt";
        string anzeige = Environment.GetEnvironmentVariable("DISPLAY") ?? "keine";
        string arbeitsumgebung = Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "unbekannt";
        // The Wayland note is appended only when XDG_SESSION_TYPE equals wayland, ignoring case;
        // missing variables show the fallback words.
        return $"Sitzung {sitzung}, DISPLAY {anzeige}, Arbeitsumgebung {arbeitsumgebung}"
            + (sitzung.Equals("wayland", StringComparison.OrdinalIgnoreCase) ? " — Bild und Eingabe brauchen X11 (Xorg-Sitzung)" : "");
    }
}

/// <summary>Akkustand aus /sys/class/power_supply.</summary>
public static class Akku
{
    public static Stand Lies()
    {
        const string wurzel = "/sys/class/power_supply";
        try
        {
            // The first subdirectory whose type file reads Battery is taken, so a machine with two
            // batteries reports only that one.
            string? akku = Directory.Exists(wurzel)
                ? Directory.GetDirectories(wurzel).FirstOrDefault(d => LeseEintrag(d, "type") == "Battery")
                : null;
            bool netz = Directory.Exists(wurzel)
                && Directory.GetDirectories(wurzel).Any(d => LeseEintrag(d, "type") == "Mains" && LeseEintrag(d, "online") == "1");
            // Without a battery the machine counts as on mains power, and any exception below
            // gives the same result.
            if (akku == null) return new Stand(false, null, true, false, null);
            int? prozent = int.TryParse(LeseEintrag(akku, "capacity"), out int wert) ? wert : null;
            string? status = LeseEintrag(akku, "status");
            // AmNetz is true when any Mains supply is online or the battery says Charging or Full;
            // for example, Discharging with no online Mains gives false. RestMinuten stays null
            // here.
            return new Stand(true, prozent, netz || status == "Charging" || status == "Full", status == "Charging", null);
        }
        catch (Exception) { return new Stand(false, null, true, false, null); }
    }

    internal static string? LeseEintrag(string ordner, string datei)
    {
        string pfad = Path.Combine(ordner, datei);
        // A missing file gives null rather than an exception; Trim removes the trailing newline of
        // sysfs values.
        return File.Exists(pfad) ? File.ReadAllText(pfad).Trim() : null;
    }

    public sealed record Stand(bool HatAkku, int? Prozent, bool AmNetz, bool Laedt, int? RestMinuten);
}

/// <summary>Verbietet dem Schirmschoner den Ruhezustand, bis Dispose läuft.</summary>
public sealed class Wachhalten : IDisposable
{
    private readonly Process? _sperre;

    public static bool WeckeBildschirm()
    {
        Eingabe.Systemgeraete?.Wecke();
        // This reports only whether a device object existed, not whether waking worked.
        return Eingabe.Systemgeraete != null;
    }

    public Wachhalten(Action<string> melde)
    {
        // systemd-inhibit hält die Sperre, solange der Prozess läuft.
        try
        {
            // The child runs sleep infinity under the inhibitor, so the lock lasts until Dispose
            // kills it; if starting fails, the object still exists with a null process.
            _sperre = Process.Start(new ProcessStartInfo("systemd-inhibit",
                "--what=idle:sleep --who=elvavik --why=\"Fernzugriff läuft\" --mode=block sleep infinity")
            { UseShellExecute = false });
            melde("Wach halten: an (systemd-inhibit)");
        }
        catch (Exception ex) { melde($"Wach halten nicht möglich: {ex.Message}"); }
    }

    public void Dispose()
    {
        // Killing the whole tree ends the sleep child as well.
        try { if (_sperre is { HasExited: false }) _sperre.Kill(entireProcessTree: true); } catch (Exception) { }
        _sperre?.Dispose();
    }
}

/// <summary>Prüft die aktive Sitzung über libsystemd.</summary>
internal sealed partial class LinuxSchutzkontext
{
    [DllImport("libsystemd.so.0")]
    private static extern int sd_seat_get_active(string seat, out nint session, out uint uid);
    [DllImport("libsystemd.so.0")]
    private static extern int sd_session_is_active(nint session);
    [DllImport("libsystemd.so.0")]
    private static extern int sd_session_get_class(nint session, out nint value);
    [DllImport("libsystemd.so.0")]
    private static extern int sd_session_get_type(nint session, out nint value);
    [DllImport("libc")]
    private static extern void free(nint p);

    private Vermittlungsdienst _dienst;

    private readonly object _schloss = new();
    private string _kontext = "";
    private int _uid = -1;
    private int _laeuft;

    public LinuxSchutzkontext(Vermittlungsdienst dienst)
    {
        _dienst = dienst;
    }

    public int? Uid
    {
        get
        {
            int uid = Volatile.Read(ref _uid);
            return uid < 0 ? null : uid;
        }
    }

    public bool EscBereit { get; set; }

    /// <summary>Startet die Prüfung im Hintergrund, sofern nicht schon eine läuft.</summary>
    public void Pruefe()
    {
        // Only the caller that moves the flag from 0 to 1 starts a check. The finally block resets
        // the flag even if PruefeKern throws.
        if (Interlocked.CompareExchange(ref _laeuft, 1, 0) != 0) return;
        Task.Run(() => { try { PruefeKern(); } finally { Interlocked.Exchange(ref _laeuft, 0); } });
    }
}
