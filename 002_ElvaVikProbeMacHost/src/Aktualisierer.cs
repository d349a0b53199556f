/*
 * Checks for and installs a newer host package on Linux systems installed from a .deb or .rpm.
 * EinmalAsync requires root and prepares a private directory. It then takes a file lock so only
 * one run proceeds, detects the package format and passes everything to PruefeAsync as delegates.
 * PruefeAsync defers while a session is active, checks the offer against its key and the running
 * version, and downloads it. It then verifies the package's own metadata and installs under an
 * exclusive lock. External tools run through StarteAsync with a deadline, a fixed environment and
 * bounded output capture.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Probe.MacHost;

/// <summary>Selbstaktualisierung für Linux-Paketinstallationen des Hosts.</summary>
internal static class Aktualisierer
{
    /// <summary>
    /// Holds the lock file and the downloaded packages; EinmalAsync restricts the directory to
    /// owner access (0700).
    /// </summary>
    internal const string Ordner = "/var/lib/elvavik/aktualisierung";

    /// <summary>
    /// Returns 3 when preconditions fail. Returns 0 when nothing is done or another run holds the
    /// lock. Otherwise returns whatever PruefeAsync returns.
    /// </summary>
    internal static async Task<int> EinmalAsync(string vermittlung, Action<string> melde, CancellationToken abbruch)
    {
        if (!OperatingSystem.IsLinux() || Libc.geteuid() != 0u)
        {
            melde("Selbstaktualisierung: Systemrechte erforderlich");
            return 3;
        }
        // CreateDirectory succeeds when the path already exists, so a symlink placed here
        // beforehand is caught by the LinkTarget check rather than followed.
        Directory.CreateDirectory(Ordner);
        if (new DirectoryInfo(Ordner).LinkTarget is not null)
        {
            melde("Selbstaktualisierung: unsicherer Ablagepfad");
            return 3;
        }
        File.SetUnixFileMode(Ordner,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var sperrpfad = Path.Combine(Ordner, "lauf.sperre");
        // A symlinked lock file ends the run with 3 and no message.
        if (new FileInfo(sperrpfad).LinkTarget is not null) return 3;
        FileStream sperre;
        try
        {
            // FileShare.None makes a second opener fail with IOException while this stream is
            // open; the lock lasts until the using block disposes it.
            sperre = new FileStream(sperrpfad, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            melde("Selbstaktualisierung: anderer Paketlauf aktiv");
            return 0;
        }
        using (sperre)
        {
        string art;
        // A dpkg file list for the package marks a .deb install. Otherwise a successful rpm -q
        // marks .rpm. Any other result, including a timeout, leaves art empty.
        if (File.Exists("/var/lib/dpkg/info/elvavik-host.list")) art = "deb";
        else art = (await StarteAsync("/usr/bin/rpm", new[] { "-q", "elvavik-host" },
            TimeSpan.FromSeconds(15), abbruch)).Code == 0 ? "rpm" : "";
        if (art.Length == 0) { melde("Selbstaktualisierung: keine Paketinstallation (.deb/.rpm)"); return 0; }
        // A missing assembly version counts as 0.0.0, so any valid offer is newer.
        var eigene = typeof(Aktualisierer).Assembly.GetName().Version ?? new Version(0, 0, 0);
        // For art "deb" the key reads host-linux-<architecture>-deb, with the middle part from
        // Desktopangebot.Architektur.
        var schluessel = "host-linux-" + Desktopangebot.Architektur(art) + "-" + art;
        melde($"Selbstaktualisierung: prüfe {schluessel}, Programm {eigene}");
        // Downloads go to Ordner, each tool run for checking or installing gets 12 minutes, and
        // Aktualisierungssperre.Installation supplies the exclusive lock.
        return await PruefeAsync(art, eigene, schluessel,
            () => Desktopangebot.HoleAsync(vermittlung, schluessel, eigene, abbruch, melde),
            angebot => Desktopangebot.LadeAsync(angebot, Ordner, null, abbruch),
            () => Aktualisierungssitzungen.Belegt(),
            (programm, args) => StarteAsync(programm, args, TimeSpan.FromMinutes(12), abbruch),
            melde, Aktualisierungssperre.Installation);
        }
    }

    /// <summary>Testpflichtig isolierbare Angebots-/Lock-/Paketprüfung.</summary>
    internal static async Task<int> PruefeAsync(string art, Version eigene, string schluessel,
        Func<Task<Desktopangebot.Angebot?>> hole,
        Func<Desktopangebot.Angebot, Task<string>> lade, Func<bool> sitzung,
        Func<string, string[], Task<Ergebnis>> starte, Action<string> melde,
        Func<IDisposable?> installationssperre)
    {
        // Active or unknown session status defers with 0 before anything is fetched.
        if (sitzung())
        {
            melde("Selbstaktualisierung: Sitzung aktiv oder Status unklar — verschoben");
            return 0;
        }
        var angebot = await hole();
        if (angebot is null) return 0;
        if (!Desktopangebot.PasstZu(angebot, schluessel)
            || angebot.Fassung <= new Version(eigene.Major, eigene.Minor,
                Math.Max(0, eigene.Build)))
            throw new InvalidOperationException("Unpassendes Aktualisierungsangebot.");
        var pfad = await lade(angebot);
        // Name, version and architecture are read from the downloaded file itself, independent of
        // what the offer claims.
        var daten = art == "deb"
            ? await starte("/usr/bin/dpkg-deb",
                new[] { "-f", pfad, "Package", "Version", "Architecture" })
            : await starte("/usr/bin/rpm",
                new[] { "-qp", "--qf", "%{NAME}\n%{VERSION}\n%{ARCH}\n", pfad });
        // A failing tool or any mismatch returns 2 and leaves the package uninstalled.
        if (daten.Code != 0 || !PaketdatenPassen(art, angebot, daten.Ausgabe))
        {
            melde("Selbstaktualisierung: Paketmetadaten passen nicht"); return 2;
        }
        // A null lock means it could not be taken. The session is checked again under the lock
        // because one may have started during the download.
        using (var exklusiv = installationssperre())
        {
            if (exklusiv is null || sitzung())
            {
                melde("Selbstaktualisierung: Sitzung begonnen — Installation verschoben");
                return 0;
            }
            melde($"Selbstaktualisierung: installiere {angebot.Fassung}");
            // "--" ends option parsing so the path is taken as a package file; apt-get waits up to
            // 60 seconds for the dpkg lock.
            var ergebnis = art == "deb"
                ? await starte("/usr/bin/apt-get", new[] {
                    "-o", "DPkg::Lock::Timeout=60", "install", "-y", "--", pfad })
                : await starte("/usr/bin/rpm", new[] { "-U", "--", pfad });
            melde(ergebnis.Code == 0
                ? "Selbstaktualisierung: Paket installiert"
                : $"Selbstaktualisierung: Paketinstallation fehlgeschlagen (Code {ergebnis.Code})");
            // Any nonzero installer exit maps to 2.
            return ergebnis.Code == 0 ? 0 : 2;
        }
    }

    /// <summary>
    /// Expects exactly three non-empty lines in the order name, version, architecture.
    /// </summary>
    internal static bool PaketdatenPassen(
        string art, Desktopangebot.Angebot angebot, string text)
    {
        var zeilen = text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (zeilen.Length != 3) return false;
        if (art == "deb")
        {
            // dpkg-deb -f prints "Field: value" lines, so each is checked for its field and cut
            // after the first colon: "Architecture: amd64" becomes "amd64". The rpm query format
            // already prints bare values.
            if (!zeilen[0].StartsWith("Package: ", StringComparison.Ordinal) ||
                !zeilen[1].StartsWith("Version: ", StringComparison.Ordinal) ||
                !zeilen[2].StartsWith("Architecture: ", StringComparison.Ordinal))
                return false;
            zeilen = zeilen.Select(x => x[(x.IndexOf(':') + 1)..].Trim()).ToArray();
        }
        // The version must parse as System.Version and equal the offer exactly, so a value like
        // 1.4.2-1 fails. The architecture is checked by rebuilding the key, e.g.
        // host-linux-amd64-deb.
        return zeilen[0] == "elvavik-host" &&
            Version.TryParse(zeilen[1], out var version) &&
            version == angebot.Fassung &&
            Desktopangebot.PasstZu(angebot, "host-linux-" + zeilen[2] + "-" + art);
    }

    /// <summary>
    /// Returns the exit code and at most 8192 characters of stdout. Returns -1 with empty output if
    /// starting fails, I/O fails, the deadline passes or the caller cancels.
    /// </summary>
    internal static async Task<Ergebnis> StarteAsync(
        string programm, string[] argumente, TimeSpan frist, CancellationToken abbruch)
    {
        using var ende = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        Process? p = null;
        try
        {
            // The deadline and the caller's cancellation share one token, so either ends the wait
            // the same way.
            ende.CancelAfter(frist);
            var start = new ProcessStartInfo(programm) {
                UseShellExecute = false, RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in argumente) start.ArgumentList.Add(a);
            // A fixed PATH, the C locale and the noninteractive Debian frontend keep tool lookup
            // and output parsing predictable and suppress prompts.
            start.Environment["DEBIAN_FRONTEND"] = "noninteractive";
            start.Environment["PATH"] = "/usr/sbin:/usr/bin:/sbin:/bin";
            start.Environment["LC_ALL"] = "C";
            p = Process.Start(start);
            if (p is null) return new Ergebnis(-1, "");
            // Stderr is read with limit 0, so it is drained and discarded. Reading both pipes
            // alongside the wait keeps the child from blocking on a full pipe.
            var aus = Bindeausgabe(p.StandardOutput, 8192, ende.Token); var fehl = Bindeausgabe(p.StandardError, 0, ende.Token);
            await Task.WhenAll(p.WaitForExitAsync(ende.Token), aus, fehl);
            var code = p.ExitCode;
            var text = await aus;
            return new Ergebnis(code, text);
        }
        catch (Exception x) when (x is System.ComponentModel.Win32Exception or IOException
            or OperationCanceledException)
        {
            // Kill(true) ends the whole process tree; InvalidOperationException covers a process
            // that exited in between.
            try { if (p is not null && !p.HasExited) p.Kill(true); }
            catch (InvalidOperationException) { /* bereits beendet */ }
            return new Ergebnis(-1, "");
        }
        finally { p?.Dispose(); }
    }

    internal sealed record Ergebnis(int Code, string Ausgabe);

    /// <summary>Unbegrenzt lesen, aber höchstens einen festen Anzeigepuffer sammeln.</summary>
    private static async Task<string> Bindeausgabe(StreamReader leser, int grenze, CancellationToken abbruch)
    {
        var text = new System.Text.StringBuilder();
        var block = new char[2048];
        int n;
        // Reading continues past the limit but appends only while under it: with limit 8192 and
        // 10000 characters arriving, the first 8192 are kept.
        while ((n = await leser.ReadAsync(block.AsMemory(), abbruch)) > 0)
            if (text.Length < grenze)
                text.Append(block, 0, Math.Min(n, grenze - text.Length));
        return text.ToString();
    }
}

internal static partial class Aktualisierungssitzungen
{
    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int open(string path, int flags);

    /// <summary>
    /// Returns true if any session marker counts as active, and also when the state cannot be
    /// determined.
    /// </summary>
    internal static bool Belegt()
    {
        try
        {
            var pfade = new List<string> { "/run/elvavik/sitzung" };
            foreach (var wurzel in new[] { "/run/user", "/tmp" })
                if (Directory.Exists(wurzel))
                {
                    // Every directory under /run/user, but only elvavik-* under /tmp, adds a
                    // candidate elvavik/sitzung path.
                    var bänke = Directory.EnumerateDirectories(wurzel,
                        wurzel == "/tmp" ? "elvavik-*" : "*").Take(257).ToArray();
                    // Taking 257 detects more than 256 entries without enumerating them all; that
                    // many counts as busy.
                    if (bänke.Length > 256) return true;
                    foreach (var b in bänke)
                        pfade.Add(Path.Combine(b, "elvavik", "sitzung"));
                }
            // Each path is judged by the two-argument Belegt overload against the current UTC
            // time.
            return pfade.Any(p => Belegt(p, DateTime.UtcNow));
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        { return true; }
    }

    /// <summary>
    /// On Linux, opens read-only without following a symlink at the last component, without
    /// blocking and without inheritance into child processes; elsewhere it uses a plain
    /// File.OpenRead.
    /// </summary>
    private static FileStream Oeffne(string pfad)
    {
        if (!OperatingSystem.IsLinux()) return File.OpenRead(pfad);
        const int romnur = 0, nofollow = 0x20000, cloexec = 0x80000, nonblock = 0x0800;
        var fd = open(pfad, romnur | nofollow | cloexec | nonblock);
        if (fd < 0) throw new IOException("Sitzungsstatus nicht lesbar.");
        // The SafeFileHandle owns and closes the descriptor; if creating the FileStream throws,
        // the handle is disposed before rethrowing.
        var handle = new Microsoft.Win32.SafeHandles.SafeFileHandle((IntPtr)fd, true);
        try { return new FileStream(handle, FileAccess.Read); }
        catch { handle.Dispose(); throw; }
    }
}
