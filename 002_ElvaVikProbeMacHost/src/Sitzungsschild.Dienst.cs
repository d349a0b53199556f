using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ElvaVik.Probe.MacHost;

/// <summary>Die Dienstseite der Schilddateien und der Start des Schildprozesses.</summary>
internal static partial class Sitzungsschild
{
    private const UnixFileMode Lesbar = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;

    /// <summary>Das Menügeheimnis des Benutzer-Hosts im Schildordner des Benutzers (<see cref="HostmenueSicherheit.Clientpfad"/>).</summary>
    internal static string Menueschluessel => Path.Combine(BenutzerOrdner, "menue-schluessel");

    /// <summary>
    /// Verdrahtet den Dienst mit dem Schild: legt die Ordner an, schreibt die Sitzungsmeldung
    /// (jede Sekunde und sofort bei einer Änderung), prüft alle 200 ms die Anfragen des Schilds
    /// und hält den Schildprozess am Laufen. Kehrt sofort zurück; endet mit dem Dienst.
    /// </summary>
    internal static void Verbinde(Vermittlungsdienst dienst, bool system, Action<string> melde)
    {
        // Der kontrollierte Benutzer: im Systemweg der der aktiven Sitzung, sonst dieser Prozess.
        Func<int?> benutzer = system ? () => Systemdienst.AktiveSitzung()?.Uid : () => (int)Libc.geteuid();
        _ = Task.Run(() => BedieneAsync(dienst, system, benutzer, melde));
    }

    private static async Task BedieneAsync(Vermittlungsdienst dienst, bool system, Func<int?> benutzer, Action<string> melde)
    {
        // Der Dienst hat keine eigene Esc-Quelle; die Esc-Zählung des Schilds gilt.
        const bool escDienst = false;
        var alarm = new Alarmdienst(dienst, system, benutzer);
        var missbrauch = new Missbrauchsdienst(dienst, system, benutzer);
        var schutz = new SchutzLeser();
        using var chat = new Chatdienst(dienst, system, benutzer);
        using var schild = new Schildprozess(system, melde);
        var gesehen = new HashSet<string>(StringComparer.Ordinal);
        int? besitzer = null;
        Meldung? geschrieben = null;
        long geschriebenUm = 0;
        string? sichtbar = null, letzterFehler = null, kennung = null;
        using var takt = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
        try
        {
            while (await takt.WaitForNextTickAsync(dienst.Lebensende))
            {
                var uid = benutzer();
                var stand = dienst.AktuellerSchildstand;
                if (stand?.Kennung != kennung) { kennung = stand?.Kennung; gesehen.Clear(); }
                try
                {
                    besitzer = RichteOrdnerEin(system, uid, besitzer);
                    // Stand null heißt: keine Sitzung; das Schild verschwindet.
                    var meldung = new Meldung(stand!, DateTime.UtcNow, dienst.Schutz.Stand, escDienst);
                    if (geschrieben is null || !SchildFensterhilfe.GleicherStand(meldung.Stand, geschrieben.Stand)
                        || meldung.Schutz != geschrieben.Schutz || Environment.TickCount64 - geschriebenUm >= 1000)
                    {
                        SchreibeAtomar(Sitzungsdatei(system), meldung, Lesbar);
                        (geschrieben, geschriebenUm) = (meldung, Environment.TickCount64);
                    }
                    letzterFehler = null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    if (ex.Message != letzterFehler) melde("Schilddateien: " + (letzterFehler = ex.Message));
                }
                alarm.Pruefe();
                missbrauch.Pruefe();
                schutz.Pruefe(dienst, system, uid, escDienst);
                chat.Pruefe();
                if (uid is { } u && stand is not null)
                {
                    _ = BeantworteTrennwunsch(system, u, stand.Kennung, gesehen, dienst.SchildAnfrageAsync, melde);
                    if (sichtbar != stand.Kennung && SchildSichtbar(system, u, stand.Kennung))
                    {
                        sichtbar = stand.Kennung;
                        melde("Sitzungsschild sichtbar.");
                    }
                }
                schild.Pruefe(uid);
            }
        }
        catch (OperationCanceledException) when (dienst.Lebensende.IsCancellationRequested) { }
        finally
        {
            try { File.Delete(Sitzungsdatei(system)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Legt den Ordner und "anfragen" an. Im Benutzerweg beide 0700; im Systemweg bleibt der
    /// Ordner 0755 (root), "anfragen" gehört dem kontrollierten Benutzer (0700), damit das Schild
    /// dort schreiben kann. Gibt den Benutzer zurück, dem "anfragen" jetzt gehört.
    /// </summary>
    private static int? RichteOrdnerEin(bool system, int? uid, int? besitzer)
    {
        const UnixFileMode privat = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        var ordner = Ordner(system);
        Directory.CreateDirectory(ordner, system ? privat | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
            | UnixFileMode.OtherRead | UnixFileMode.OtherExecute : privat);
        var anfragen = Directory.CreateDirectory(Path.Combine(ordner, "anfragen"), privat);
        if (!system || uid is not { } u || u == besitzer) return besitzer;
        if (chown(anfragen.FullName, (uint)u, uint.MaxValue) != 0)
            throw new IOException("anfragen lässt sich nicht übergeben: " + Marshal.GetLastPInvokeErrorMessage());
        return u;
    }

    /// <summary>
    /// Nimmt eine neue Anfrage des Schilds (trennen, notbremse, klein) aus "anfragen/trennen" an:
    /// Datei des Benutzers, neue Id, Kennung der laufenden Sitzung. Das Ergebnis von
    /// <paramref name="ausfuehren"/> geht als Antwort zurück. Gibt die Beantwortung zurück, sonst null.
    /// </summary>
    internal static Task? BeantworteTrennwunsch(bool system, int uid, string kennung, ISet<string> gesehen,
        Func<string, Task<bool>> ausfuehren, Action<string> melde)
    {
        Anfrage? anfrage;
        try { anfrage = File.Exists(Trennwunsch(system)) ? LiesLokal<Anfrage>(Trennwunsch(system), uid, 1024) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
        if (anfrage is null || !Guid.TryParseExact(anfrage.Id, "N", out _) || anfrage.Kennung != kennung || !gesehen.Add(anfrage.Id))
            return null;
        return Task.Run(async () =>
        {
            bool erledigt;
            try { erledigt = await ausfuehren(anfrage.Aktion); }
            catch (Exception ex)
            {
                melde("Schildanfrage " + anfrage.Aktion + " gescheitert: " + ex.Message);
                erledigt = false;
            }
            try { SchreibeAtomar(Antwortdatei(system), new Antwort(anfrage.Id, erledigt), Lesbar); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { melde("Schildantwort: " + ex.Message); }
        });
    }

    /// <summary>Ob das Schild für diese Sitzung ein frisches Lebenszeichen (höchstens 5 s alt) geschrieben hat.</summary>
    private static bool SchildSichtbar(bool system, int uid, string kennung)
    {
        try
        {
            return File.Exists(Lebenszeichen(system)) && LiesLokal<Meldung>(Lebenszeichen(system), uid, 2048) is { } m
                && m.Stand?.Kennung == kennung && (DateTime.UtcNow - m.ZeitpunktUtc).Duration() <= TimeSpan.FromSeconds(5);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }

    /// <summary>
    /// Startet <c>elvavik-host --schild</c> für den kontrollierten Benutzer, neu bei einem anderen
    /// Benutzer und nach einem Ende mit Fehlercode (höchstens alle 10 s). Ein Ende mit 0 (etwa
    /// nach dem Start des Nachfolgers einer neuen Programmdatei) bleibt stehen. Mit dem Testhaken
    /// <see cref="Pruefordner"/> startet nichts.
    /// </summary>
    private sealed class Schildprozess(bool system, Action<string> melde) : IDisposable
    {
        private Process? _prozess;
        private int? _fuer;
        private long _gestartet = long.MinValue / 2;

        public void Pruefe(int? uid)
        {
            if (Pruefordner is not null || uid is null) return;
            if (uid == _fuer && (_prozess is null || !_prozess.HasExited || _prozess.ExitCode == 0)) return;
            if (Environment.TickCount64 - _gestartet < 10_000) return;
            Dispose();
            _fuer = uid;
            _gestartet = Environment.TickCount64;
            if (Environment.ProcessPath is not { } exe) return;
            // Läuft der dotnet-Host, kommt der Pfad der dll voran.
            var argumente = Path.GetFileNameWithoutExtension(exe) == "dotnet"
                ? "\"" + Path.Combine(AppContext.BaseDirectory, "elvavik-host.dll") + "\" --schild" : "--schild";
            try { _prozess = Process.Start(system ? ElvaVik.Probe.MacHost.Systemdienst.Starte(exe, argumente) : new ProcessStartInfo(exe, argumente) { UseShellExecute = false }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                melde("Sitzungsschild nicht gestartet: " + ex.Message);
            }
        }

        /// <summary>Beendet das gestartete Schild, damit kein zweites neben dem nächsten läuft.</summary>
        public void Dispose()
        {
            try { if (_prozess is { HasExited: false }) _prozess.Kill(true); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            _prozess?.Dispose();
            _prozess = null;
        }
    }

    internal sealed partial class SchildApp
    {
        /// <summary>
        /// Schreibt eine Anfrage an den Dienst (trennen, notbremse, klein). Solange ein Trennen
        /// aussteht, bleibt jede weitere Anfrage aus; ein ausstehendes "klein" darf ersetzt werden.
        /// Die Antwort liest der Lebenslauf, solange <c>_anfrage</c> gesetzt ist.
        /// </summary>
        private void Fordere(string aktion, string? monitor)
        {
            if (_stand is null || (_anfrage is not null && _kleinZiel is null)) return;
            _anfrage = Guid.NewGuid().ToString("N");
            _kleinZiel = monitor;
            _angefragt = DateTime.UtcNow;
            _fehler = null;
            try
            {
                SchreibeAtomar(Trennwunsch(_system), new Anfrage(_anfrage, _stand.Kennung, aktion), UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _anfrage = null;
                _kleinZiel = null;
                _fehler = Trennfehler();
            }
            Neu();
        }
    }
}
