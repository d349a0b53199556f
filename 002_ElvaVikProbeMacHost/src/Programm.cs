using System.Diagnostics;
using Avalonia;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Sitzung;
using ElvaVik.Host.Windows;

namespace ElvaVik.Probe.MacHost;

public static class Programm
{
    private const string Vermittlung = "https://turn.vermittlung.example";

    /// <summary>
    /// Prüft alle 30 Sekunden, ob die Programmdatei von jemand anderem ersetzt wurde.
    /// Wird eine neuere Version gefunden, startet sich dieser Prozess neu mit den gleichen
    /// Argumenten.
    /// </summary>
    private static void BeobachteEigeneProgrammdatei(string[] args)
    {
        var pfad = Environment.ProcessPath;
        if (string.IsNullOrEmpty(pfad))
            return;
        // Aufgelöster Pfad ist sicherer als auf die Symlink-Datei zu prüfen.
        try { pfad = new FileInfo(pfad).ResolveLinkTarget(true)?.FullName ?? pfad; }
        catch { /* kein Symlink oder nicht ermittelbar — erstmal originalen Pfad */ }
        // DateTime.MinValue marks an unreadable stamp and is never treated as a change.
        DateTime Stand() { try { return File.GetLastWriteTimeUtc(pfad); } catch { return DateTime.MinValue; } }
        var start = Stand();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                var stand = Stand();
                // Skip when the stamp is unchanged, unreadable (Stand returned MinValue), or
                // younger than 10 seconds, so a file still being copied is not started; the next
                // 30-second round looks again.
                if (stand == start || stand == DateTime.MinValue || DateTime.UtcNow - stand < TimeSpan.FromSeconds(10))
                    continue;
                try
                {
                    var ps = new ProcessStartInfo(pfad) { UseShellExecute = false };
                    foreach (var a in args)
                        ps.ArgumentList.Add(a);
                    Process.Start(ps);
                    // Exit only after Process.Start returned. If starting fails, the catch adopts
                    // the new stamp as the baseline, so the same file is not retried every round.
                    Environment.Exit(0);
                }
                catch { start = stand; /* nächste Runde diesen Stand neu beobachten */ }
            }
        });
    }

    public static async Task<int> Main(string[] args)
    {
        // Selbstaktualisierung: einmal prüfen und gegebenenfalls aktualisieren.
        if (args.Contains("--aktualisieren"))
        {
            // Returns the result of EinmalAsync; any exception becomes exit code 2 and only its
            // type name is printed.
            using var frist = new CancellationTokenSource(TimeSpan.FromMinutes(24));
            try { return await Aktualisierer.EinmalAsync(Vermittlung, Console.WriteLine, frist.Token); }
            catch (Exception mist) { Console.WriteLine("Selbstaktualisierung fehlgeschlagen: " + mist.GetType().Name); return 2; }
        }
        // Diagnose: Menü-Bildschirmfoto fürs Support-Fenster. ClassicDesktop startet selbst,
        // der Zeitgeber auf dem Fenster macht das Bild und beendet — hier nur das Fenster bauen.
        if (args.Contains("--menuebild") && Environment.GetEnvironmentVariable("ELVAVIK_SELBSTBILD") is { Length: > 0 })
            return AppBuilder.Configure<HostmenueBilder>().UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime(args);
        if (args.Contains("--chatbild") && Environment.GetEnvironmentVariable("ELVAVIK_SELBSTBILD") is { Length: > 0 })
        {
            Hostsprache.Bestimme("de");
            Sitzungsschild.SchildApp.Chatbild = true;
            AppBuilder.Configure<Sitzungsschild.SchildApp>().UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime(args);
            return 0;
        }
        // The folder must exist before Melde appends to host.log and before the lock file is
        // opened.
        Directory.CreateDirectory(Ordner);
        Plattform.Melder = Melde;
        Hostsprache.Bestimme(null);
        if (args.Contains("--schild"))
        {
            // Sitzungsanzeige: nur mit Anzeige (DISPLAY oder WAYLAND_DISPLAY).
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")))
                return 0;
            BeobachteEigeneProgrammdatei(args);
            Sitzungsschild.SchildApp.BaueApp().StartWithClassicDesktopLifetime(args);
            return 0;
        }
        if (args.Contains("--schutzengel"))
        {
            // Absturzwache: nur mit Anzeige.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")))
                return 0;
            AppBuilder.Configure<SchutzengelApp>().UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime(args);
            return 0;
        }
        if (args.Contains("--kennung"))
        {
            try
            {
                // Only DISPLAY is checked here; the exception routes to the zenity/console
                // fallback in the catch.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                    throw new InvalidOperationException("kein DISPLAY");
                KennungsApp.Quelle = () => Kennungsquelle.Aktuell(Ordner);
                AppBuilder.Configure<KennungsApp>().UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime(args);
            }
            catch (Exception mist)
            {
                // Kein Fenster möglich — zenity/Konsole.
                Melde("Kennungsfenster nicht möglich (" + mist.Message + ") — Hinweis über zenity.");
                ZeigeKennung(Kennungsquelle.Aktuell(Ordner).Identitaet);
            }
            return 0;
        }
        // Diagnose: DRM-Aufnahme und uinput prüfen, dann Zeilen einspeisen
        // (ohne Verdrahtung am Dienst)
        if (args.Contains("--systemprobe"))
        {
            var drmFehler = "";
            var drm = DrmQuelle.Oeffne(out drmFehler);
            if (drm is null)
            {
                Melde("DRM: " + drmFehler);
                return 2;
            }
            var lesbar = drm.Pruefe(out var grund);
            Melde(lesbar ? "DRM ok: " + grund : "DRM nicht lesbar: " + grund);
            // Erstes Bild als PPM nach /tmp schreiben
            {
                // Only the first screen is written to the file.
                var bildschirm = drm.Bildschirme()[0];
                // Clearing the lowest bit rounds width and height down to even numbers, e.g.
                // 1367x769 becomes 1366x768.
                var bw = bildschirm.Width & ~1;
                var bh = bildschirm.Height & ~1;
                // Four bytes per pixel: 1366x768 needs 4,196,352 bytes here and 3,147,264 for the
                // RGB copy.
                var bgra = new byte[bw * bh * 4];
                if (lesbar && drm.Hole(0, bw, bh, bgra))
                {
                    await using var f = File.Create("/tmp/elvavik-drm.ppm");
                    var kopf = System.Text.Encoding.ASCII.GetBytes($"P6\n{bw} {bh}\n255\n");
                    f.Write(kopf);
                    var rgb = new byte[bw * bh * 3];
                    // Each BGRA pixel becomes RGB with alpha dropped, since P6 expects three bytes
                    // per pixel in RGB order after the "P6\n<w> <h>\n255\n" header.
                    for (int i = 0, j = 0; i < bgra.Length; i += 4, j += 3)
                    {
                        rgb[j] = bgra[i + 2]; rgb[j + 1] = bgra[i + 1]; rgb[j + 2] = bgra[i];
                    }
                    f.Write(rgb);
                    Melde("Bild: /tmp/elvavik-drm.ppm");
                }
            }
            Aufnahme.Drm = drm;
            using var geraete = Uinput.Erzeuge();
            Eingabe.Systemgeraete = geraete;
            Melde("uinput ok, Belegung " + geraete.Beschreibung);
            LokaleMaus.Starte(Melde);
            await Task.Delay(1500); // Belegung settle
            using var eingabe = new Eingabe(Melde);
            string? zeile;
            while ((zeile = Console.ReadLine()) is not null)
            {
                // "warte <ms>" pauses for that many milliseconds; [6..] skips the six characters
                // "warte ". Any other line, including one whose number does not parse, goes to
                // Bearbeite.
                if (zeile.StartsWith("warte ", StringComparison.Ordinal) && int.TryParse(zeile[6..], out var ms))
                    await Task.Delay(ms);
                else
                    eingabe.Bearbeite(zeile);
            }
            await eingabe.AbschliessenAsync();
            Melde($"Systemprobe: {eingabe.Ereignisse} Ereignisse");
            return 0;
        }
        // Diagnose: eine Aktion von Hand auslösen.
        if (args.Length >= 2 && args[0] == "--aktion")
        {
            var aktionOffen = await Plattform.AktionAsync(args[1]);
            Melde("Befehl " + args[1] + ": " + (aktionOffen ? "geöffnet" : "nicht möglich"));
            return aktionOffen ? 0 : 1;
        }
        if (args.Contains("--eingabe"))
        {
            // Diagnose ohne Verdrahtung am Dienst: Zeilen einzeln einspeisen
            using var e = new Eingabe(Melde);
            string? zl;
            while ((zl = Console.ReadLine()) is not null)
            {
                if (zl.StartsWith("warte ", StringComparison.Ordinal) && int.TryParse(zl[6..], out var ms))
                    await Task.Delay(ms);
                else
                    e.Bearbeite(zl);
            }
            await e.AbschliessenAsync();
            Melde($"Eingabeprobe: {e.Ereignisse} Ereignisse");
            return 0;
        }
        // Diagnose: Aufnahme für eine Dauer in eine Datei laufen lassen
        if (args.Length >= 2 && args[0] == "--probe" && int.TryParse(args[1], out var dauer))
        {
            await Aufnahme.LaufeAsync(dauer, "/tmp/elvavik-linux.h264", Melde);
            return 0;
        }
        var system = args.Contains("--system");
        // A user-level host yields when the system service is active; the loop repeats this check
        // so a service that appears later also takes over.
        if (!system && Systemdienst.Traegt)
        {
            Melde("Der Systemdienst ist zuständig (/run/elvavik/aktiv) — Benutzer-Host beendet sich.");
            return 0;
        }
        FileStream sperre;
        // FileShare.None makes this open throw IOException while another process holds the file
        // open. The stream stays open until the using block ends, which makes it the
        // single-instance lock that DienstLaeuft probes too.
        try { sperre = new FileStream(Path.Combine(Ordner, "host.sperre"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { Console.WriteLine("elvavik Host läuft schon."); return 0; }
        var neustart = false;
        var programmdatei = Path.Combine(AppContext.BaseDirectory, "elvavik-host.dll");
        // Baseline stamp taken before the service starts; the loop compares against it every 10
        // seconds.
        var dateistand = File.GetLastWriteTimeUtc(programmdatei);
        using (sperre)
        {
        var bericht = Bericht;
        // WriteAllText truncates host.log on every start, so it only covers the current run.
        File.WriteAllText(bericht, $"Start {DateTime.Now:dd.MM. HH:mm:ss}{(system ? " (Systemdienst)" : "")}\n");
        if (system && !await Systemdienst.RichteEinAsync(Melde)) return 3;

        var dienst = new Vermittlungsdienst(Vermittlung, Melde)
        {
            // Updatesperre: während einer Sitzung kein automatischer Neustart
            Aktualisierungswache = () => Aktualisierungssperre.Sitzung(),
            Aktualisierungshinweis = () => Aktualisierungssperre.Hinweis(Hostsprache.Aktuell),
        };
        // Sitzungsanzeige verdrahten
        Sitzungsschild.Verbinde(dienst, system, Melde);
        // Selbstaktualisierung: der Systemdienst stößt sie regelmäßig an
        if (system) _ = Aktualisierungslauf.PlaneAsync(Melde, dienst.Lebensende);
        // Kontozuordnung festhalten, sobald der Dienst sie meldet
        dienst.KontoZugeordnet += key =>
        {
            try { File.WriteAllText(Path.Combine(Ordner, "kontozuordnung.txt"), key); } catch (IOException) { }
        };
        // kennung.txt is overwritten on every start with the current short ID.
        File.WriteAllText(Path.Combine(Ordner, "kennung.txt"), dienst.Identitaet.ShortIdDisplay + "\n");
        Melde("Kennung " + dienst.Identitaet.ShortIdDisplay);
        try { await dienst.StarteAsync(Environment.MachineName); }
        catch (Exception mist) { Melde("Fehler beim Start: " + mist); }

        // Warten, bis SIGTERM/Strg+C kommt oder die Schleife sich selbst beendet.
        var ende = new TaskCompletionSource();
        // Cancel = true keeps Ctrl+C from ending the process at once, so the loop can leave and
        // DisposeAsync still runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; ende.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => ende.TrySetResult();
        // SIGTERM abfangen, damit die Schleife endet und DisposeAsync noch läuft.
        using var beenden = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, k => { k.Cancel = true; ende.TrySetResult(); });
        while (!ende.Task.IsCompleted)
        {
            // Wakes on shutdown or at the latest after 10 seconds to run the two checks below.
            await Task.WhenAny(ende.Task, Task.Delay(10_000));
            // Vor-Ort-Update: sobald die dll an ihrem Ort von jemand anderem ausgetauscht
            // wurde, beendet sich der Benutzer-Host sauber und startet sich neu.
            // Nicht während einer Sitzung.
            if (!system && !dienst.HatSitzung && File.GetLastWriteTimeUtc(programmdatei) != dateistand)
            {
                // Updatesperre: während einer Anzeigesitzung kein automatischer Neustart —
                // einfach beim nächsten 10-Sekunden-Takt wieder anfragen
                using var wache = Aktualisierungssperre.Sitzung();
                if (wache is not null) { neustart = true; break; }
            }
            // Doppelte Zuständigkeit vermeiden: der Systemdienst ist jetzt da,
            // dieser Benutzer-Host tritt zurück
            if (!system && Systemdienst.Traegt)
            {
                Melde("Der Systemdienst ist jetzt zuständig — Benutzer-Host beendet sich.");
                break;
            }
        }
        await dienst.DisposeAsync();
        }
        // The restart runs after the using block has closed host.sperre and disposed the service,
        // so the new process can take the lock itself.
        if (neustart)
        {
            var ps = Environment.ProcessPath;
            if (ps is not null)
            {
                var start = new ProcessStartInfo(ps) { UseShellExecute = false };
                // dotnet-Host ist der Prozess: Pfad der dll voran
                if (Path.GetFileNameWithoutExtension(ps) == "dotnet")
                    start.ArgumentList.Add(programmdatei);
                foreach (var arg in args)
                    start.ArgumentList.Add(arg);
                Process.Start(start)?.Dispose();
            }
        }
        return 0;
    }

    private static readonly string Ordner = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "elvavik");
    private static readonly string Bericht = Path.Combine(Ordner, "host.log");

    /// <summary>Fenster für Kennung und Kopplungscode — zenity/kdialog, sonst Konsolenzeile.</summary>
    private static void ZeigeKennung(ElvaVik.DeviceDirectory.Client.DeviceIdentity identitaet)
    {
        var text = $"Kennung: {identitaet.ShortIdDisplay}\nKopplungscode: {identitaet.KopplungscodeAnzeige}\n\n"
            + "Im elvavik Support oder in der App: Gerät hinzufügen → Kennung und Kopplungscode.\n"
            + "Nur weitergeben, wenn du selbst angerufen hast oder die Person kennst.";
        Console.WriteLine(text);
        foreach (var (werkzeug, argumente) in new[]
        {
            ("zenity", new[] { "--info", "--title=elvavik", "--width=420", "--text=" + text }),
            ("kdialog", new[] { "--title", "elvavik", "--msgbox", text }),
            ("notify-send", new[] { "-u", "critical", "elvavik", text }),
        })
        {
            try
            {
                var start = new ProcessStartInfo(werkzeug) { UseShellExecute = false };
                foreach (var a in argumente) start.ArgumentList.Add(a);
                using var p = Process.Start(start);
                p?.WaitForExit();
                // Exit code 0 or 1 counts as shown and stops the search; any other code or a
                // failed start falls through to kdialog, then notify-send. The console line above
                // is always printed first.
                if (p is not null && p.ExitCode is 0 or 1) break; // zenity: OK (0) / Schließen (1)
            }
            catch (Exception) { /* Werkzeug nicht da — nächstes versuchen */ }
        }
    }

    /// <summary>
    /// Läuft schon ein Host (Systemdienst oder eine Instanz, die die Sperre hält)?
    /// true heißt: diese Instanz beendet sich still.
    /// </summary>
    internal static bool DienstLaeuft()
    {
        if (Systemdienst.Traegt)
            return true; // der Systemdienst, nicht dies hier, ist zuständig
        try
        {
            using var s = new FileStream(Path.Combine(Ordner, "host.sperre"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // The probe stream closes on return, so checking never holds the lock; as a side
            // effect it creates host.sperre when absent.
            return false; // Sperre war frei — kein Host läuft
        }
        catch (IOException) { return true; }
    }

    private static readonly object Schreibsperre = new();

    private static void Melde(string text)
    {
        // Console output is outside the lock; only the file append is serialized.
        Console.WriteLine("elvavik " + text);
        // Aufrufe aus mehreren Threads nicht ineinander verschachteln.
        lock (Schreibsperre)
        {
            try { File.AppendAllText(Bericht, $"{DateTime.Now:HH:mm:ss} {text}\n"); }
            catch (Exception) { /* Berichtsdatei ist nicht wichtig */ }
        }
    }
}
