using System.Diagnostics;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.MacHost;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Systemdienst-Betrieb (<c>--system</c>): das Bild kommt über DRM, die Steuerung über
/// <c>/dev/uinput</c>. Programme starten in der aktiven Benutzersitzung.
/// Der Merker <c>/run/elvavik/aktiv</c> zeigt an, dass der Systemweg läuft.
/// </summary>
internal static class Systemdienst
{
    public const string Ordner = "/var/lib/elvavik";
    public const string Merker = "/run/elvavik/aktiv";
    public const string Statusdatei = "/var/lib/elvavik/system.status";

    private static readonly string IdOrdner = Path.Combine(Ordner, "ElvaVik");
    private static volatile Sitzung? _sitzung;

    /// <summary>
    /// Ob der Systemweg aktiv ist (Merker vorhanden).
    /// </summary>
    public static bool Traegt => File.Exists(Merker);

    public static async Task<bool> RichteEinAsync(Action<string> melde)
    {
        if (Libc.geteuid() != 0)
        {
            melde("--system braucht root (systemd-Dienst).");
            return false;
        }
        if (!string.Equals(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), Ordner, StringComparison.Ordinal))
        {
            melde("--system erwartet XDG_DATA_HOME=/var/lib/elvavik (setzt die systemd-Einheit).");
            return false;
        }
        Directory.CreateDirectory(IdOrdner);
        Werkzeuge.PfadkontextQuelle = () =>
        {
            var sitzung = AktiveSitzung();
            // Records compare by value, so a freshly polled session with the same name, uid, type
            // and display still counts as the same session.
            bool Bereit() => sitzung is not null && sitzung.Uid > 0 && sitzung == AktiveSitzung();
            return new Werkzeuge.Pfadkontext(Bereit, original =>
            {
                if (!Bereit()) throw new UnauthorizedAccessException();
                var start = Starte(original.FileName, "");
                // Only runuser starts for the current session's user get through. Starte returns
                // plain start data when there is no DRM source or no session, and that fails the
                // runuser check. Bereit is checked again because the session can change between
                // the two checks.
                if (!Bereit() || start.FileName != "runuser"
                    || start.ArgumentList.Count < 2 || start.ArgumentList[1] != sitzung!.Benutzer)
                    throw new UnauthorizedAccessException();
                // An absolute path keeps the runuser binary from being looked up through PATH.
                start.FileName = "/usr/sbin/runuser";
                start.RedirectStandardOutput = original.RedirectStandardOutput;
                start.RedirectStandardError = original.RedirectStandardError;
                // Starte was given no arguments, so the original arguments follow the program name
                // after the env assignments.
                foreach (var arg in original.ArgumentList)
                    start.ArgumentList.Add(arg);
                // These set runuser's own environment, not the env assignments passed as
                // arguments.
                start.Environment["PATH"] = original.Environment["PATH"];
                start.Environment["LC_ALL"] = original.Environment["LC_ALL"];
                return start;
            });
        };
        UebernimmKennung(melde);
        Vermittlungsdienst.Identitaetsquelle = () => DeviceIdentity.LoadOrCreate(IdOrdner);
        // Kennung jetzt anlegen und für die Benutzerseite lesbar machen.
        var idDatei = Path.Combine(IdOrdner, "geraete-id.txt");
        DeviceIdentity.LoadOrCreate(IdOrdner);
        try
        {
            // Directories get 0755 and the ID file gets 0644, so the host in the user session can
            // read the ID. Failures are ignored and the service keeps running.
            File.SetUnixFileMode(Ordner, UnixFileMode.OtherExecute | UnixFileMode.OtherRead
                | UnixFileMode.GroupExecute | UnixFileMode.GroupRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            File.SetUnixFileMode(IdOrdner, UnixFileMode.OtherExecute | UnixFileMode.OtherRead
                | UnixFileMode.GroupExecute | UnixFileMode.GroupRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            File.SetUnixFileMode(idDatei, UnixFileMode.OtherRead | UnixFileMode.GroupRead
                | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        string grund = "";
        // This waits up to about 45 × 2 s = 90 s. It keeps retrying while no source opens or the
        // check reports "kein aktiver". Any other check failure ends the wait at once.
        for (int versuch = 0; versuch < 45; versuch++)
        {
            var quelle = DrmQuelle.Oeffne(out grund);
            if (quelle is not null)
            {
                if (quelle.Pruefe(out var erkannt))
                {
                    Aufnahme.Drm = quelle;
                    melde("Systemweg Bild: " + erkannt);
                    break;
                }
                grund = erkannt;
                quelle.Dispose();
                if (!erkannt.Contains("kein aktiver", StringComparison.Ordinal)) break;
            }
            await Task.Delay(2000);
        }
        if (Aufnahme.Drm is null)
        {
            SchreibeStatus("aus: " + grund);
            melde("Systemweg nicht möglich: " + grund + " — der Host in der Benutzersitzung (X11) bleibt zuständig.");
            return false;
        }
        try
        {
            var uinput = Uinput.Erzeuge();
            Eingabe.Systemgeraete = uinput;
            melde("Systemweg Steuerung: uinput, Belegung " + uinput.Beschreibung);
            LokaleMaus.Starte(melde);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException)
        {
            melde("Systemweg ohne Steuerung: " + ex.Message);
        }
        // The marker is written only after capture works, so Traegt never reports a system path
        // without an image. ProcessExit removes the marker again.
        Directory.CreateDirectory(Path.GetDirectoryName(Merker)!);
        File.WriteAllText(Merker, DateTime.UtcNow.ToString("O"));
        _ = Task.Run(HalteSitzungAktuellAsync);
        // Empfangsordner beim Benutzer der aktiven Sitzung statt unter /root
        DateiEmpfang.OrdnerQuelle = () => AktiveSitzung() is { } sitzung
            ? Path.Combine("/home", sitzung.Benutzer, "Desktop", "Austauschordner") : null;
        DateiEmpfang.NachAblage = pfad =>
        {
            if (AktiveSitzung() is not { } sitzung) return;
            // Files are written by root. Without the chown, the user could not change or delete
            // received files or their folder.
            Libc.chown(Path.GetDirectoryName(pfad)!, sitzung.Uid, sitzung.Uid);
            Libc.chown(pfad, sitzung.Uid, sitzung.Uid);
        };
        SchreibeStatus("aktiv");
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { File.Delete(Merker); } catch (IOException) { }
        };
        return true;
    }

    private static void SchreibeStatus(string text)
    {
        try { File.WriteAllText(Statusdatei, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss} {text}\n"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Übernimmt Kennung und Geheimnis eines Benutzer-Hosts auf diesem Gerät, damit das Gerät
    /// derselbe Eintrag bleibt statt ein zweiter zu werden.
    /// </summary>
    private static void UebernimmKennung(Action<string> melde)
    {
        // This runs only while the service has no ID of its own. Among the home directories, the
        // one whose host.log was written most recently wins. Homes without a log sort last, using
        // DateTime.MinValue.
        if (File.Exists(Path.Combine(IdOrdner, "geraete-id.txt")) || !Directory.Exists("/home")) return;
        var ziel = Directory.EnumerateDirectories("/home").Select(h => Path.Combine(h, ".local", "share"))
            .Where(d => File.Exists(Path.Combine(d, "ElvaVik", "geraete-id.txt")))
            .OrderByDescending(d => { var l = Path.Combine(d, "elvavik", "host.log"); return File.Exists(l) ? File.GetLastWriteTimeUtc(l) : DateTime.MinValue; })
            .FirstOrDefault();
        if (ziel is null) return;
        foreach (var name in new[] { "geraete-id.txt", "geraete-geheimnis.txt" })
        {
            var quelle = Path.Combine(ziel, "ElvaVik", name);
            if (File.Exists(quelle)) File.Copy(quelle, Path.Combine(IdOrdner, name), overwrite: true);
        }
        var gd = Path.Combine(IdOrdner, "geraete-geheimnis.txt");
        // The copied secret becomes owner-only (root). The ID file is made world-readable later.
        if (File.Exists(gd)) File.SetUnixFileMode(gd, UnixFileMode.UserWrite | UnixFileMode.UserRead);
        // Element [2] is the home directory name, e.g. "/home/u/.local/share" gives "u".
        melde("Kennung des Benutzer-Hosts übernommen (" + ziel.Split('/')[2] + ") — das Gerät bleibt derselbe Eintrag.");
    }

    /// <summary>
    /// Die zuletzt ermittelte aktive grafische Benutzersitzung, in der der Dienst Programme startet.
    /// </summary>
    public static Sitzung? AktiveSitzung() => _sitzung;

    private static async Task HalteSitzungAktuellAsync()
    {
        for (;;)
        {
            // On an error the last known session is kept. A successful poll without a matching
            // session sets null.
            try { _sitzung = await ErmittleSitzungAsync(); }
            catch (Exception ex) when (ex is IOException or FormatException
                or KeyNotFoundException or System.ComponentModel.Win32Exception or OperationCanceledException) { }

            await Task.Delay(5000);
        }
    }

    private static async Task<Sitzung?> ErmittleSitzungAsync()
    {
        var sitzungen = await LiesAsync("loginctl", "list-sessions --no-legend");
        foreach (var zeile in sitzungen.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var kennung = zeile.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (kennung is null) continue;
            var eigenschaften = (await LiesAsync("loginctl",
                    "show-session " + kennung + " -p Name -p User -p Type -p Active -p Display -p Class"))
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(z => z.Split('=', 2))
                .Where(t => t.Length == 2)
                .ToDictionary(t => t[0], t => t[1].Trim());
            // The first active user session of type wayland or x11 is used. An empty Display falls
            // back to ":0".
            if (eigenschaften.GetValueOrDefault("Active") != "yes"
                || eigenschaften.GetValueOrDefault("Class") != "user"
                || eigenschaften.GetValueOrDefault("Type") is not ("wayland" or "x11")) continue;
            return new Sitzung(eigenschaften["Name"], int.Parse(eigenschaften["User"]),
                eigenschaften["Type"],
                string.IsNullOrEmpty(eigenschaften.GetValueOrDefault("Display")) ? ":0" : eigenschaften["Display"]);
        }
        return null;
    }

    private static async Task<string> LiesAsync(string programm, string argumente)
    {
        using var p = Process.Start(new ProcessStartInfo(programm, argumente)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // One 3 s limit covers reading and waiting. When it runs out, OperationCanceledException
        // reaches the polling loop, which ignores it.
        using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var text = await p.StandardOutput.ReadToEndAsync(frist.Token);
        await p.WaitForExitAsync(frist.Token);
        return text;
    }

    public sealed record Sitzung(string Benutzer, int Uid, string Typ, string Anzeige);

    /// <summary>
    /// Startdaten für ein Programm, das im Systemweg als Benutzer der aktiven Sitzung läuft.
    /// Ohne Systemweg oder ohne Sitzung: unverändert.
    /// </summary>
    public static ProcessStartInfo Starte(string programm, string argumente)
    {
        if (Aufnahme.Drm is null || AktiveSitzung() is not { } sitzung)
            return new ProcessStartInfo(programm, argumente) { UseShellExecute = false };

        var laufzeit = $"/run/user/{sitzung.Uid}";
        // The lock file is skipped, e.g. "wayland-0" and "wayland-0.lock" give "wayland-0".
        var wayland = Directory.Exists(laufzeit)
            ? Directory.EnumerateFileSystemEntries(laufzeit, "wayland-*").Select(Path.GetFileName)
                .FirstOrDefault(n => n is not null && !n.EndsWith(".lock", StringComparison.Ordinal))
            : null;
        var start = new ProcessStartInfo("runuser") { UseShellExecute = false };
        foreach (var a in new[] { "-u", sitzung.Benutzer, "--", "env",
            "XDG_RUNTIME_DIR=" + laufzeit, "DBUS_SESSION_BUS_ADDRESS=unix:path=" + laufzeit + "/bus",
            "DISPLAY=" + sitzung.Anzeige, "XDG_SESSION_TYPE=" + sitzung.Typ })
            start.ArgumentList.Add(a);
        if (wayland is not null) start.ArgumentList.Add("WAYLAND_DISPLAY=" + wayland);
        // .Xauthority der Sitzung, sofern vorhanden.
        foreach (var kandidat in new[] { laufzeit + "/gdm/Xauthority", "/home/" + sitzung.Benutzer + "/.Xauthority" })
            if (File.Exists(kandidat))
            {
                start.ArgumentList.Add("XAUTHORITY=" + kandidat);
                break;
            }
        start.ArgumentList.Add(programm);
        foreach (var arg in SplitteArgumente(argumente)) start.ArgumentList.Add(arg);
        return start;
    }

    /// <summary>
    /// Ob die aktive Sitzung unter Wayland läuft; außerhalb des Systemwegs null.
    /// </summary>
    public static bool? SitzungIstWayland()
        => Aufnahme.Drm is not null ? AktiveSitzung()?.Typ == "wayland" : null;

    /// <summary>
    /// A double quote only toggles grouping and is dropped, and there is no escaping. For example,
    /// a "b c" d gives a, b c and d. An empty pair "" gives no argument.
    /// </summary>
    private static IEnumerable<string> SplitteArgumente(string argumente)
    {
        var aktuell = new System.Text.StringBuilder();
        bool inAnfuehrung = false;
        foreach (var c in argumente)
        {
            if (c == '"') inAnfuehrung = !inAnfuehrung;
            else if (c == ' ' && !inAnfuehrung)
            {
                if (aktuell.Length > 0) { yield return aktuell.ToString(); aktuell.Clear(); }
            }
            else aktuell.Append(c);
        }
        if (aktuell.Length > 0) yield return aktuell.ToString();
    }
}

/// <summary>Erweiterung für Programmstartdaten.</summary>
internal static class StartdatenErweiterung
{
    /// <summary>
    /// Ergänzt die Startdaten an Ort und Stelle und gibt sie zurück.
    /// </summary>
    public static ProcessStartInfo Mit(this ProcessStartInfo start, Action<ProcessStartInfo> ergaenze)
    {
        ergaenze(start);
        return start;
    }
}

/// <summary>
/// <c>TextUmschalt</c> — bringt die Umschalttasten für ein Zeichen in den gewünschten Zustand
/// und stellt sie danach wieder her.
/// </summary>
internal static class TextUmschalt
{
    /// <summary>
    /// Code 0 means the key is not available. When pressing is wanted, left is pressed only if
    /// neither key is down. When releasing, every key that is down is released, and right is
    /// skipped if it has the same code as left.
    /// </summary>
    internal static (ushort Code, bool Druecken)[] Plane(
        ushort links, ushort rechts, bool linksUnten, bool rechtsUnten, bool soll)
    {
        if (soll)
        {
            if (!linksUnten && !rechtsUnten && links != 0) return [(links, true)];
            return [];
        }
        var plan = new List<(ushort, bool)>(2);
        if (links != 0 && linksUnten) plan.Add((links, false));
        if (rechts != 0 && rechts != links && rechtsUnten) plan.Add((rechts, false));
        return [.. plan];
    }

    internal static void Ausfuehren(
        (ushort Code, bool Druecken)[] plan, Action<ushort, bool> taste, Action zeichen,
        Func<bool> darfWiederDruecken)
    {
        var getroffen = 0;
        try
        {
            foreach (var (code, druecken) in plan) { taste(code, druecken); getroffen++; }
            zeichen();
        }
        finally
        {
            // Only the steps that actually ran are undone, in reverse order, even when zeichen
            // throws. Presses are always released again. Released keys are pressed again only if
            // darfWiederDruecken allows it.
            for (var i = getroffen - 1; i >= 0; i--)
                if (plan[i].Druecken || darfWiederDruecken())
                    taste(plan[i].Code, !plan[i].Druecken);
        }
    }
}
