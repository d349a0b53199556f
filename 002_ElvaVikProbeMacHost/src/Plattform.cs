/*
 * Connects the host to Linux desktop tools: clipboard access through external helper programs,
 * launching a task manager and other desktop actions, and measuring CPU and memory from /proc.
 * Clipboard reads and writes try helpers in an order chosen by the Wayland check, and each helper
 * runs through FuehreAusAsync with a time limit. Writes and program launches check Bildschutz
 * before each attempt and stop when it is locked or its generation has changed. Clipboard contents
 * are compared by a 64-bit hash, and hints go through Hinweis so each distinct text is reported
 * once.
 */
using System.Diagnostics;
using System.Linq;
using ElvaVik.Codec.Abstractions;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Linux-Anbindung: Zwischenablage, Taskverwaltung, Auslastung und die Aktionen
/// der Anzeige.
/// </summary>
internal static class Plattform
{
    public const string Taskverwaltung = "Systemmonitor";
    public const string Systemname = "linux";

    /// <summary>Ob die eigene Sitzung unter Wayland läuft.</summary>
    private static bool Wayland
    {
        get
        {
            // The systemd answer wins. The environment fallback needs both
            // XDG_SESSION_TYPE=wayland and a nonempty WAYLAND_DISPLAY.
            var sitzung = Systemdienst.SitzungIstWayland();
            if (sitzung.HasValue) return sitzung.Value;
            // Ohne Auskunft von systemd: nach den Umgebungsvariablen.
            return string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
        }
    }

    /// <summary>
    /// The value is the first eight bytes of the SHA-256 of the UTF-8 text, read as a long. Empty
    /// text gives 0, so an empty clipboard and an unreadable one share the value 0.
    /// </summary>
    private static long Zaehler(string text)
        => text.Length == 0 ? 0 : BitConverter.ToInt64(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)), 0);

    // ----- Zwischenablage über xclip, xsel oder wl-clipboard.
    /// <summary>Zähler des aktuellen Ablageinhalts.</summary>
    public static async Task<long> AblageZaehlerAsync()
        => Zaehler(await AblageLesenAsync());

    /// <summary>
    /// Hat die Ablage seit dem letzten Gesehenen einen anderen Inhalt, und welchen?
    /// </summary>
    public static async Task<(long Zaehler, string? Neu)> AblagePruefenAsync(long bekannt)
    {
        string text = await AblageLesenAsync();
        long anwärter = Zaehler(text);
        // An unchanged hash returns null as the new text; callers pass the returned hash back as
        // the next known value.
        return anwärter == bekannt ? (anwärter, null) : (anwärter, text);
    }

    public static async Task<string> AblageLesenAsync()
    {
        // Reihenfolge nach Sitzungsart: das passende Werkzeug zuerst.
        foreach (var (programm, argument) in Wayland
            ? new[] { ("wl-paste", "--no-newline --type text"), ("xclip", "-selection clipboard -o"), ("xsel", "--clipboard --output") }
            : new[] { ("xclip", "-selection clipboard -o"), ("xsel", "--clipboard --output"), ("wl-paste", "--no-newline --type text") })
        {
            string? text = await FuehreAusAsync(programm, argument, null);
            if (text != null) return text;
        }
        // When no helper succeeds, the clipboard counts as empty.
        return "";
    }

    /// <summary>Legt den Text ab und liefert seinen Zähler; null, wenn er schon dort steht oder nicht abgelegt wurde.</summary>
    public static async Task<long?> AblageSetzenAsync(string text, Func<bool>? erlaubt = null)
    {
        // Wechselt die Generation bis zum Schreiben, wird nicht geschrieben.
        long generation = Bildschutz.Generation;
        // Comparing first avoids rewriting text that is already there. The generation was captured
        // before this read, so a change during the read is caught in the loop.
        if (await AblageLesenAsync() == text) return null; // steht schon da
        foreach (var (programm, argument) in Wayland
            ? new[] { ("wl-copy", ""), ("xclip", "-selection clipboard -i"), ("xsel", "--clipboard --input") }
            : new[] { ("xclip", "-selection clipboard -i"), ("xsel", "--clipboard --input"), ("wl-copy", "") })
        {
            // This is checked before every helper, so a lock or generation change while an earlier
            // helper was tried stops the later attempts.
            if (erlaubt?.Invoke() == false || Bildschutz.Gesperrt || generation != Bildschutz.Generation)
                return null;
            // An empty string from FuehreAusAsync means the text was written, so the hash of the
            // written text is returned.
            if (await FuehreAusAsync(programm, argument, eingabe: text) != null) return Zaehler(text);
        }
        Hinweis("Zwischenablage: weder xclip, xsel noch wl-clipboard installiert (sudo apt install xclip).");
        return null;
    }

    /// <summary>Taskverwaltung: der GNOME-Systemmonitor, sonst eine Alternative, sonst top im Terminal.</summary>
    public static Task<bool> OeffneTaskverwaltungAsync()
        => StarteErstesAsync("gnome-system-monitor", "mate-system-monitor", "xfce4-taskmanager",
            "plasma-systemmonitor", "ksysguard", "lxtask",
            "x-terminal-emulator -e top", "xfce4-terminal -e top", "gnome-terminal -- top", "konsole -e top", "xterm -e top");

    /// <summary>
    /// Auslastung, belegter Speicher und Gesamt in MB: /proc/stat und /proc/meminfo.
    /// Die CPU-Messung dauert eine halbe Sekunde.
    /// </summary>
    public static async Task<(double? Cpu, long? Frei, long? Gesamt)> MesseAsync()
    {
        double? cpu = null;
        (long Leerlauf, long Gesamt)? erst = CpuZeiten(), danach;
        // Example: if idle plus iowait grows by 150 ticks while the total grows by 200, the load
        // is 100 × (1 − 150/200) = 25.0 percent. If the total does not grow, cpu stays null.
        if (erst.HasValue) { await Task.Delay(500); danach = CpuZeiten(); if (danach.HasValue && danach.Value.Gesamt > erst.Value.Gesamt) cpu = Math.Round(100 * (1 - (double)(danach.Value.Leerlauf - erst.Value.Leerlauf) / (danach.Value.Gesamt - erst.Value.Gesamt)), 1); }

        long? gesamt = null, frei = null;
        try
        {
            foreach (var zeile in File.ReadLines("/proc/meminfo"))
            {
                var teile = zeile.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // meminfo reports kB, so dividing by 1024 gives MB; for example, 16384000 kB
                // becomes 16000.
                if (teile.Length >= 2 && teile[0] == "MemTotal:") gesamt = long.Parse(teile[1]) / 1024;
                if (teile.Length >= 2 && teile[0] == "MemAvailable:") frei = long.Parse(teile[1]) / 1024;
            }
        }
        catch (Exception) { /* bleibt null */ }
        // The second value is total minus available memory, and it is null when either line was
        // missing or parsing failed.
        return (cpu, gesamt - frei, gesamt);
    }

    /// <summary>terminal/einstellungen/dateien/systemmonitor.</summary>
    public static Task<bool> AktionAsync(string name) => name switch
    {
        "terminal" => StarteErstesAsync("x-terminal-emulator", "gnome-terminal", "kgx", "xfce4-terminal", "konsole", "mate-terminal", "tilix", "xterm"),
        "einstellungen" => StarteErstesAsync("gnome-control-center", "xfce4-settings-manager", "systemsettings", "cinnamon-settings", "mate-control-center", "lxqt-config"),
        "dateien" => StarteErstesAsync("nautilus", "nemo", "thunar", "dolphin", "caja", "pcmanfm", "pcmanfm-qt"),
        "systemmonitor" => OeffneTaskverwaltungAsync(),
        _ => Task.FromResult(false),
    };

    /// <summary>Startet das erste Programm der Liste, das sich starten lässt.</summary>
    private static async Task<bool> StarteErstesAsync(params string[] programme)
    {
        long generation = Bildschutz.Generation;
        foreach (var kandidat in programme)
        {
            if (Bildschutz.Gesperrt || generation != Bildschutz.Generation) return false;
            try
            {
                // Splitting only at the first space keeps the rest, such as -- top, as one
                // argument string.
                var teile = kandidat.Split(' ', 2);
                using var p = Process.Start(Systemdienst.Starte(teile[0], teile.Length > 1 ? teile[1] : ""));
                if (p == null) continue;
                // Waiting 1.5 s lets a launch that fails at once exit with a nonzero code, which
                // moves on to the next candidate. A program that is still running, or that ended
                // with 0, counts as success.
                await Task.Delay(1500);
                if (p.HasExited && p.ExitCode != 0) continue; // sofort mit Fehler raus = Programm nicht vorhanden
                return true;
            }
            catch (Exception) { /* nächstes */ }
        }
        return false;
    }

    public static void OeffneOrdner(string ordner)
    {
        if (Bildschutz.Gesperrt) return;
        // The quotes keep a path with spaces as one argument.
        try { Process.Start(Systemdienst.Starte("xdg-open", $"\"{ordner}\""))?.Dispose(); }
        catch (Exception ex) { Hinweis($"Ordner nicht geöffnet: {ex.Message}"); }
    }

    private static void Hinweis(string text)
    {
        lock (Gemeldet)
        {
            // Add returns false for a text seen before, so each hint reaches Melder at most once
            // per process. The lock guards the shared set.
            if (Gemeldet.Add(text)) Melder?.Invoke(text);
        }
    }
    public static Action<string>? Melder { get; set; }

    // Führt ein Hilfsprogramm aus; null, wenn es fehlt oder mit Fehler endet.
    private static async Task<string?> FuehreAusAsync(string programm, string argumente, string? eingabe)
    {
        try
        {
            using var p = new Process
            {
                StartInfo = StartdatenErweiterung.Mit(Systemdienst.Starte(programm, argumente), s =>
                {
                    s.RedirectStandardOutput = true;
                    // Stdin is redirected only when there is text to write, which also selects the
                    // write branch below.
                    s.RedirectStandardInput = eingabe != null;
                    s.RedirectStandardError = true;
                    s.StandardOutputEncoding = System.Text.Encoding.UTF8;
                }),
            };
            p.Start();
            if (eingabe != null)
            {
                // Belegungsprogramme behalten ihre Eingabe, bis ein Anfragender kommt —
                // auf ihr Ende warten hiesse, selbst zu bleiben. Fristen je Anfrage.
                await p.StandardInput.WriteAsync(eingabe);
                p.StandardInput.Close();
                using var kurz = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Hitting the two-second limit still counts as success, because a helper that
                // keeps serving the clipboard does not exit. Only a finished helper with a nonzero
                // code gives null.
                try { await p.WaitForExitAsync(kurz.Token); } catch (OperationCanceledException) { return ""; }
                return p.ExitCode == 0 ? "" : null;
            }
            using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // When the three-second limit passes, the cancellation exception falls into the catch
            // below and the read counts as failed.
            string text = await p.StandardOutput.ReadToEndAsync(frist.Token);
            await p.WaitForExitAsync(frist.Token);
            return p.ExitCode == 0 ? text : null;
        }
        catch (Exception) { return null; } // Hilfsprogramm nicht installiert
    }

    /// <summary>
    /// Pairs the names that AktionAsync accepts with their display keys.
    /// </summary>
    public static readonly (string Name, string Anzeige)[] Aktionen =
    {
        ("terminal", "H.Aktion.Terminal"), ("einstellungen", "H.Aktion.Einstellungen"),
        ("dateien", "H.Aktion.Dateimanager"), ("systemmonitor", "H.Aktion.Systemmonitor"),
    };

    private static readonly HashSet<string> Gemeldet = new();

    internal static (long Leerlauf, long Gesamt)? CpuZeiten()
    {
        try
        {
            long[] teile = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Select(long.Parse).ToArray();
            // Skip(1) drops the cpu label, so index 3 is idle and index 4 is iowait. Their sum is
            // the idle time, and the sum of all fields is the total time.
            return (teile[3] + (teile.Length > 4 ? teile[4] : 0), teile.Sum());
        }
        catch (Exception) { return null; }
    }
}
