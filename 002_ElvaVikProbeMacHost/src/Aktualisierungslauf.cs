using System.ComponentModel;
using System.Diagnostics;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Startet die Selbstaktualisierung (<c>elvavik-host --aktualisieren</c>) aus dem Systemdienst:
/// zehn Minuten nach dem Start, dann alle sechs Stunden und auf den Menüpunkt "aktualisieren".
/// Der Lauf bekommt eine eigene systemd-Einheit, damit ein Paketskript, das den Dienst neu
/// startet, das laufende apt-get nicht mitbeendet.
/// </summary>
internal static class Aktualisierungslauf
{
    /// <summary>Ob ein Lauf hier etwas tun kann: root und eine Paketverwaltung (.deb oder .rpm).</summary>
    internal static bool Moeglich => Libc.geteuid() == 0
        && (File.Exists("/var/lib/dpkg/info/elvavik-host.list") || File.Exists("/usr/bin/rpm"));

    internal static async Task PlaneAsync(Action<string> melde, CancellationToken ende)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(10), ende);
            using var takt = new PeriodicTimer(TimeSpan.FromHours(6));
            do { if (Moeglich) Starte(melde); }
            while (await takt.WaitForNextTickAsync(ende));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Unter systemd als Einheit "elvavik-aktualisierung" (ein zweiter Start, solange sie läuft,
    /// scheitert dort), sonst als Kindprozess; die Laufsperre des Aktualisierers gilt in beiden Fällen.
    /// </summary>
    internal static void Starte(Action<string> melde)
    {
        if (Environment.ProcessPath is not { } exe) return;
        var systemd = Directory.Exists("/run/systemd/system") && File.Exists("/usr/bin/systemd-run");
        var start = new ProcessStartInfo(systemd ? "/usr/bin/systemd-run" : exe) { UseShellExecute = false };
        if (systemd)
            foreach (var a in new[] { "--unit=elvavik-aktualisierung", "--collect", "--quiet", "--", exe })
                start.ArgumentList.Add(a);
        // Läuft der dotnet-Host, kommt der Pfad der dll voran.
        if (Path.GetFileNameWithoutExtension(exe) == "dotnet")
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "elvavik-host.dll"));
        start.ArgumentList.Add("--aktualisieren");
        try
        {
            Process.Start(start)?.Dispose();
            melde("Selbstaktualisierung gestartet.");
        }
        catch (Win32Exception ex) { melde("Selbstaktualisierung nicht gestartet: " + ex.Message); }
    }
}
