/*
 * Builds the macOS or Linux diagnostic commands and runs them as child processes with a fixed PATH
 * and the C.UTF-8 locale, a 45-second limit and output capped at 16,000 characters.
 * AusfuehrenAsync looks an id up in Liste and runs that shell command. The two path actions are
 * refused there and go through PfadaktionAsync instead. PfadaktionAsync checks the access flags,
 * normalizes the path against a home directory and, when PfadkontextQuelle is set, lets the
 * returned context veto or rewrite the process start. FormatiereAusgabe post-processes only the
 * external IP result.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// System-Verknüpfungen und Diagnose-Schaltflächen für den Koppelspiegel unter macOS und Linux.
///
/// Auswahl nach System geordnet — dieselben Namen, die das Windows-Programm nutzt, nur mit den
/// Befehlen des jeweiligen Systems.
/// </summary>
internal static class Werkzeuge
{
    /// <summary>Begrenzt die übertragene Ausgabe.</summary>
    private const int HoechstensZeichen = 16_000;

    /// <summary>Die vom Programm gelieferte Quelle des Kontenfadens der Pfadaktion.</summary>
    internal static Func<Pfadkontext>? PfadkontextQuelle { get; set; }

    /// <summary>
    /// Programm is empty for the two path actions, which MitPfad marks. MitAusgabe false means no
    /// output is expected, as with opening a path.
    /// </summary>
    internal sealed record Werkzeug(string Id, string Text, string Kategorie, string Programm, string[] Argumente,
        bool MitPfad = false, bool MitAusgabe = true);

    /// <summary>
    /// Der Kontenfaden, der mit dem Start der Pfadaktion festgehalten wird.
    /// </summary>
    /// <param name="Aktuell">Ob das Konto zu dem Zeitpunkt, an dem der Helfer den Aufruf startet, noch gilt.</param>
    /// <param name="Vorbereiten">Nimmt den vorbereiteten Aufruf ein letztes Mal, bevor er den Helfer verlässt.</param>
    internal sealed record Pfadkontext(Func<bool> Aktuell, Func<ProcessStartInfo, ProcessStartInfo> Vorbereiten);

    /// <summary>
    /// Wrapping the command in /bin/sh -c lets the command strings use pipes, redirections and ||
    /// fallbacks.
    /// </summary>
    private static Werkzeug Sh(string id, string text, string kategorie, string befehl) =>
        new(id, text, kategorie, "/bin/sh", new[] { "-c", befehl });

    /// <summary>
    /// Any value other than "macos" yields the Linux set. Both sets get the same two path actions
    /// appended at the end.
    /// </summary>
    internal static IReadOnlyList<Werkzeug> FuerSystem(string system)
    {
        var eigene = system == "macos" ? Mac() : Linux();
        return
        [
            .. eigene,
            new Werkzeug("explorer-pfad", "H.Werkzeug.PfadOeffnen", "Individuell", "", Array.Empty<string>(), MitPfad: true, MitAusgabe: false),
            new Werkzeug("ordner-inhalt", "H.Werkzeug.PfadListe", "Individuell", "", Array.Empty<string>(), MitPfad: true, MitAusgabe: true),
        ];
    }

    internal static bool IstPfadaktion(string id) => id is "explorer-pfad" or "ordner-inhalt";

    /// <summary>
    /// All five conditions must hold. A one-time grant (einmalig) or a blank account name refuses
    /// access.
    /// </summary>
    internal static bool PfadZugang(bool eigenesKonto, bool einmalig, string? konto, bool systemrecht, bool dateirecht) =>
        eigenesKonto && !einmalig && !string.IsNullOrWhiteSpace(konto) && systemrecht && dateirecht;

    /// <summary>
    /// Produces an absolute path without "." or ".." segments, or null when the input is rejected.
    /// Example with home "/home/x/": " ~/a/./b/../c " trims to "~/a/./b/../c", expands to
    /// "/home/x/a/./b/../c" and collapses to "/home/x/a/c".
    /// </summary>
    internal static string? NormalisierePfad(string roh, string? home)
    {
        if (string.IsNullOrWhiteSpace(roh)) return null;
        var pfad = roh.Trim();
        // The 260-character limit applies to the trimmed input before "~/" expansion. The 4096
        // limit further down applies after it.
        if (pfad.Length > 260 || pfad.Any(char.IsControl)
            || pfad.IndexOfAny(new[] { '"', '<', '>', '|', '*', '?', '%', '\\' }) >= 0)
        {
            return null;
        }
        if (pfad.StartsWith("~/", StringComparison.Ordinal))
        {
            // The home directory must itself be absolute and must not start with "//", or any "~/"
            // path is refused.
            if (home is null || !home.StartsWith('/') || home.StartsWith("//", StringComparison.Ordinal)) return null;
            pfad = home.TrimEnd('/') + pfad.Substring(1);
        }
        if (!pfad.StartsWith('/') || pfad.StartsWith("//", StringComparison.Ordinal) || pfad.Length > 4096) return null;

        var teile = new List<string>();
        foreach (var teil in pfad.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (teil == "..")
            {
                // A ".." at the root is dropped, so "/../etc" becomes "/etc" and the result never
                // rises above "/".
                if (teile.Count > 0) teile.RemoveAt(teile.Count - 1);
            }
            else if (teil != ".")
            {
                teile.Add(teil);
            }
        }
        return "/" + string.Join('/', teile);
    }

    /// <summary>
    /// Returns only standard output. Standard error is read so the pipe keeps draining, then
    /// discarded.
    /// </summary>
    private static async Task<(int exitCode, string text)> StartePfadprozessAsync(ProcessStartInfo start, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var p = Process.Start(start) ?? throw new IOException();
        // Without redirected output (the open action) the helper waits at most 2 seconds. If that
        // short limit expires but the caller has not cancelled, it reports success with exit code
        // 0 and leaves the process running.
        if (!start.RedirectStandardOutput)
        {
            using var startfrist = CancellationTokenSource.CreateLinkedTokenSource(ct);
            startfrist.CancelAfter(TimeSpan.FromSeconds(2));
            try
            {
                await p.WaitForExitAsync(startfrist.Token);
                return (p.ExitCode, "");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return (0, "");
            }
        }

        // Keeps reading to the end of the stream even past the cap, discarding the excess.
        // Example: with 15,000 characters held and 2,048 read, only 1,000 are appended.
        async Task<string> LiesAsync(StreamReader leser)
        {
            var text = new StringBuilder();
            var puffer = new char[2048];
            int gelesen;
            while ((gelesen = await leser.ReadAsync(puffer.AsMemory(), ct)) > 0)
            {
                if (text.Length < HoechstensZeichen)
                {
                    text.Append(puffer, 0, Math.Min(gelesen, HoechstensZeichen - text.Length));
                }
            }
            return text.ToString();
        }

        var aus = LiesAsync(p.StandardOutput);
        var fehler = LiesAsync(p.StandardError);
        try
        {
            // On any failure, including cancellation, the process tree is killed if it is still
            // running and the exception is rethrown.
            await Task.WhenAll(p.WaitForExitAsync(ct), aus, fehler);
            var exitCode = p.ExitCode;
            return (exitCode, await aus);
        }
        catch
        {
            try
            {
                if (!p.HasExited) p.Kill(true);
            }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
            throw;
        }
    }

    /// <summary>
    /// Führt eine Pfadaktion aus: "explorer-pfad" öffnet den Pfad, "ordner-inhalt" listet ihn.
    /// Nur mit eigenem Konto, dauerhafter Freigabe, System- und Dateirecht; (false, "") heißt nicht angenommen.
    /// </summary>
    internal static async Task<(bool ok, string text)> PfadaktionAsync(string id, string? pfad, bool eigenesKonto,
        bool einmalig, string? konto, bool systemrecht, bool dateirecht, CancellationToken ct)
    {
        // (false, "") signals a request that was not accepted, as opposed to a failed run.
        if (!IstPfadaktion(id) || !PfadZugang(eigenesKonto, einmalig, konto, systemrecht, dateirecht)) return (false, "");
        // Im Systemdienst gilt das Zuhause des angemeldeten Desktopnutzers.
        var home = PfadkontextQuelle is null
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : Systemdienst.AktiveSitzung() is { } sitzung ? "/home/" + sitzung.Benutzer : null;
        // With a context source but no active session, home is null, so "~/" paths are refused
        // while absolute paths still pass.
        var p = NormalisierePfad(pfad ?? "", home);
        if (p is null) return (false, "");
        // The context is fetched after the path is accepted. If Aktuell returns false, the action
        // is refused before any process starts.
        var kontext = PfadkontextQuelle?.Invoke();
        if (kontext is not null && !kontext.Aktuell()) return (false, "");
        ProcessStartInfo start;
        if (id == "explorer-pfad")
        {
            // Opening needs no output, so redirection is switched off, and StartePfadprozessAsync
            // then uses its short 2-second wait.
            start = Prozessstart("xdg-open", p);
            start.RedirectStandardOutput = false;
            start.RedirectStandardError = false;
        }
        else
        {
            // The "--" ends option parsing, so the path is always taken as an operand of ls.
            start = Prozessstart("ls", "-la", "--", p);
        }
        try
        {
            // Vorbereiten runs inside the try, so its exceptions are handled like those from
            // starting the process.
            start = kontext?.Vorbereiten(start) ?? start;
            using var frist = CancellationTokenSource.CreateLinkedTokenSource(ct);
            frist.CancelAfter(Frist);
            var (code, text) = await StartePfadprozessAsync(start, frist.Token);
            // Success means exit code 0. Listing output is returned either way.
            return (code == 0, text);
        }
        catch (UnauthorizedAccessException) { return (false, ""); }
        catch (Exception e) when (e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Only the internal 45-second limit yields the timeout text. Cancellation by the
            // caller propagates as an exception.
            return (false, ElvaVik.Host.Windows.Hostsprache.Text("H.Werkzeug.Zeitueberschreitung"));
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException) { return (false, e.Message); }
    }

    /// <summary>
    /// Mac and Linux define the same twelve ids in the same order. Only the commands differ.
    /// </summary>
    private static Werkzeug[] Mac() => new[]
    {
        Sh("ip-intern", "H.Werkzeug.IpIntern", "Netzwerk", "ifconfig | awk '/^[a-z]/{n=$1} /inet / && $2!=\"127.0.0.1\"{print n\" \"$2}'"),
        Sh("ip-extern", "H.Werkzeug.IpExtern", "Netzwerk", "curl -fsS -m 10 'https://api.ipify.org?format=json'"),
        Sh("netz-test", "H.Werkzeug.NetzTest", "Netzwerk", "ping -c 4 1.1.1.1 2>&1 | tail -4"),
        Sh("dns", "H.Werkzeug.Dns", "Netzwerk", "scutil --dns | awk '/nameserver/{print $3}' | sort -u"),
        Sh("wlan", "H.Werkzeug.Wlan", "Netzwerk", "system_profiler SPAirPortDataType 2>/dev/null | grep -E '^ +(PHY Mode|Channel|Signal / Noise|Transmit Rate|Security):' | grep -v Supported | head -5 | sed 's/^ *//'"),
        Sh("netzverbindungen", "H.Werkzeug.Verbindungen", "Netzwerk", "netstat -anp tcp | awk '$6==\"ESTABLISHED\"{print $5}' | sort | uniq -c | sort -rn | head -25"),
        Sh("systeminfo", "H.Werkzeug.Systeminfo", "Verknuepfung", "sw_vers; echo; sysctl -n machdep.cpu.brand_string hw.model; echo; hostname; uptime"),
        Sh("speicherplatz", "H.Werkzeug.Speicherplatz", "Verknuepfung", "df -h / /System/Volumes/Data 2>/dev/null"),
        Sh("programme-last", "H.Werkzeug.Programme", "Verknuepfung", "ps -Ao pid,pcpu,pmem,comm -r | head -16"),
        Sh("drucker-warteschlange", "H.Werkzeug.Drucker", "Verknuepfung", "lpstat -p -o 2>&1"),
        Sh("benutzer", "H.Werkzeug.Benutzer", "Verknuepfung", "who"),
        Sh("laufzeit", "H.Werkzeug.Laufzeit", "Verknuepfung", "uptime; echo; sysctl -n kern.boottime"),
    };

    /// <summary>
    /// Several commands fall back with || to another tool when the first is absent or fails.
    /// </summary>
    private static Werkzeug[] Linux() => new[]
    {
        Sh("ip-intern", "H.Werkzeug.IpIntern", "Netzwerk", "ip -4 -o addr show scope global 2>/dev/null | awk '{print $2\" \"$4}' || hostname -I"),
        Sh("ip-extern", "H.Werkzeug.IpExtern", "Netzwerk", "curl -fsS -m 10 'https://api.ipify.org?format=json'"),
        Sh("netz-test", "H.Werkzeug.NetzTest", "Netzwerk", "ping -c 4 1.1.1.1 2>&1 | tail -4"),
        Sh("dns", "H.Werkzeug.Dns", "Netzwerk", "resolvectl dns 2>/dev/null || grep '^nameserver' /etc/resolv.conf"),
        Sh("wlan", "H.Werkzeug.Wlan", "Netzwerk", "nmcli -t -f active,ssid,signal dev wifi 2>/dev/null | grep '^yes' || iwgetid 2>/dev/null || echo -"),
        Sh("netzverbindungen", "H.Werkzeug.Verbindungen", "Netzwerk", "ss -tn state established 2>/dev/null | awk 'NR>1{print $4}' | sort | uniq -c | sort -rn | head -25"),
        Sh("systeminfo", "H.Werkzeug.Systeminfo", "Verknuepfung", "grep -E '^(PRETTY_NAME)=' /etc/os-release; uname -srm; echo; grep -m1 'model name' /proc/cpuinfo; free -h | head -2; echo; hostname; uptime -p"),
        Sh("speicherplatz", "H.Werkzeug.Speicherplatz", "Verknuepfung", "df -h -x tmpfs -x devtmpfs -x squashfs -x overlay 2>/dev/null || df -h"),
        Sh("programme-last", "H.Werkzeug.Programme", "Verknuepfung", "ps -eo pid,pcpu,pmem,comm --sort=-pcpu | head -16"),
        Sh("drucker-warteschlange", "H.Werkzeug.Drucker", "Verknuepfung", "lpstat -p -o 2>&1"),
        Sh("benutzer", "H.Werkzeug.Benutzer", "Verknuepfung", "who"),
        Sh("laufzeit", "H.Werkzeug.Laufzeit", "Verknuepfung", "uptime -p; uptime -s"),
    };

    /// <summary>
    /// Also true for the two path actions, which AusfuehrenAsync itself refuses.
    /// </summary>
    public static bool Kennt(string id) => Liste.Any(w => w.Id == id);

    internal static (bool ok, string text) FormatiereAusgabe(string id, int exitCode, string text)
    {
        if (id != "ip-extern") return (true, text);
        var wert = text.Trim();
        if (wert.StartsWith('{'))
        {
            try
            {
                using var json = JsonDocument.Parse(wert);
                wert = json.RootElement.TryGetProperty("ip", out var ip) && ip.ValueKind == JsonValueKind.String
                    ? ip.GetString()!
                    : "";
            }
            catch (JsonException)
            {
                return (false, text);
            }
        }
        if (exitCode != 0 || !IPAddress.TryParse(wert, out var adresse)) return (false, text);
        return (true, adresse.ToString());
    }

    public static async Task<(bool ok, string text)> AusfuehrenAsync(string id)
    {
        var werkzeug = Liste.FirstOrDefault(w => w.Id == id);
        // Unknown ids and path actions are refused here; path actions run through PfadaktionAsync.
        if (werkzeug is null || werkzeug.MitPfad) return (false, "");

        // This PATH is wider than the one in Prozessstart, adding sbin directories and
        // /opt/homebrew/bin.
        var start = new ProcessStartInfo(werkzeug.Programm)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in werkzeug.Argumente) start.ArgumentList.Add(argument);
        start.Environment["PATH"] = "/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin:/opt/homebrew/bin";
        start.Environment["LC_ALL"] = "C.UTF-8";

        try
        {
            using var p = Process.Start(start)!;
            using var frist = new CancellationTokenSource(Frist);
            // Both streams are read concurrently before the wait, so a child filling one pipe
            // cannot block while only the exit is awaited.
            var aus = p.StandardOutput.ReadToEndAsync(frist.Token);
            var fehler = p.StandardError.ReadToEndAsync(frist.Token);
            try
            {
                await p.WaitForExitAsync(frist.Token);
            }
            catch (OperationCanceledException)
            {
                // On timeout the whole process tree is killed. An InvalidOperationException is
                // ignored.
                try
                {
                    p.Kill(true);
                }
                catch (InvalidOperationException)
                {
                }
                return (false, ElvaVik.Host.Windows.Hostsprache.Text("H.Werkzeug.Zeitueberschreitung"));
            }

            // Standard error is used only when standard output is empty. If both are empty, a
            // localized placeholder text takes their place.
            var text = new StringBuilder((await aus).TrimEnd());
            var fehlertext = (await fehler).Trim();
            if (text.Length == 0 && fehlertext.Length > 0) text.Append(fehlertext);
            if (text.Length == 0) text.Append(ElvaVik.Host.Windows.Hostsprache.Text("H.Werkzeug.Leer"));
            // The cap applies after trimming and fallback, to at most 16,000 characters.
            if (text.Length > HoechstensZeichen) text.Length = HoechstensZeichen;
            return FormatiereAusgabe(id, p.ExitCode, text.ToString());
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return (false, e.Message);
        }
    }

    /// <summary>
    /// The 45-second limit is shared by AusfuehrenAsync and PfadaktionAsync.
    /// </summary>
    private static readonly TimeSpan Frist = TimeSpan.FromSeconds(45);

    /// <summary>Die Werkzeuge des laufenden Systems.</summary>
    public static IReadOnlyList<Werkzeug> Liste { get; } = FuerSystem(OperatingSystem.IsMacOS() ? "macos" : "linux");

    internal static string Sprachtext(string key) => ElvaVik.Host.Windows.Hostsprache.Text(key);

    /// <summary>
    /// Arguments are added one by one to ArgumentList without a shell, and PATH is limited to three
    /// directories.
    /// </summary>
    internal static ProcessStartInfo Prozessstart(string programm, params string[] argumente)
    {
        var start = new ProcessStartInfo(programm)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in argumente) start.ArgumentList.Add(argument);
        start.Environment["PATH"] = "/usr/local/bin:/usr/bin:/bin";
        start.Environment["LC_ALL"] = "C.UTF-8";
        return start;
    }
}
