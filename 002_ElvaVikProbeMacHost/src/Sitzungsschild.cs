/*
 * Shows an always-on-top badge on every screen while a remote session runs, and exchanges
 * everything with the background service through small JSON files in a system or per-user folder.
 * A background loop polls the session file twice a second and hands snapshots to the UI thread,
 * which rebuilds the badges, a chat window and a protection prompt; a separate writer records a
 * visibility proof once rendering is confirmed. Service-side helper classes poll request files
 * written by the controlled user, check the opened file's owner and type with statx before
 * parsing, and answer with atomically written files that are handed to that user with chown. Each
 * request is matched to its answer by a fresh GUID.
 */
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>Das Schild der laufenden Fernsitzung, gespeist aus der vom Dienst veröffentlichten Sitzungsdatei.</summary>
/// <remarks>
/// Bei einer Systemsitzung liegt die Datei unter <c>/run/elvavik</c>; bei einer gewöhnlichen unter
/// <c>XDG_RUNTIME_DIR</c> oder dem benutzereigenen Temp-Verzeichnis.
///
/// Die Verbindung zwischen den Prozessen sind <i>nur</i> Dateien.
/// </remarks>
internal static partial class Sitzungsschild
{
    /// <summary>
    /// Folder used for a system-wide session; Ordner ignores it whenever Pruefordner is set.
    /// </summary>
    private const string SystemOrdner = "/run/elvavik";

    /// <summary>Testhaken, Produktion bleibt die Annahme.</summary>
    internal static string? Pruefordner;

    /// <summary>Testbare Zeitmessung vom frühesten zulässigen Prozesspunkt bis zur Fensterdruckstufe.</summary>
    internal static Action<string>? Startmessung;

    /// <summary>
    /// Called with uint.MaxValue as the group, which is -1 as an unsigned value and tells POSIX
    /// chown to leave the group unchanged; a nonzero return means the owner was not changed.
    /// </summary>
    [DllImport("libc", EntryPoint = "chown", SetLastError = true)]
    private static extern int chown(string path, uint owner, uint group);

    /// <summary>
    /// Callers pass an already opened descriptor, an empty path and the AT_EMPTY_PATH flag, so the
    /// status describes the open file itself rather than whatever the path names later; they read
    /// the owner uid and the mode from the raw result buffer.
    /// </summary>
    [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
    private static extern int statx(int fd, string path, int flags, uint mask, byte[] result);

    /// <summary>
    /// One chat state file per controlled user, e.g. uid 1000 gives chat-1000 in the session
    /// folder; Chatdienst writes it and the badge's polling loop reads it.
    /// </summary>
    private static string Chatdatei(bool system, int uid) => Path.Combine(Ordner(system), "chat-" + uid);
    /// <summary>
    /// A single shared file into which the badge drops its next outgoing chat message; Chatdienst
    /// reads it only when its owner is the controlled user.
    /// </summary>
    private static string Chatantwort(bool system) => Path.Combine(Ordner(system), "anfragen", "chat");

    /// <summary>
    /// An empty XDG_RUNTIME_DIR counts as unset. The fallback is a per-user folder in the temp
    /// directory. Both paths end in a "elvavik" subfolder.
    /// </summary>
    private static string BenutzerOrdner
    {
        get
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            // Example: XDG_RUNTIME_DIR set to /run/user/1000 yields /run/user/1000/elvavik; when
            // unset, a user named u gets elvavik-u/elvavik below the temp path.
            return Path.Combine(xdg is { Length: > 0 } ? xdg : Path.Combine(Path.GetTempPath(), "elvavik-" + Environment.UserName),
                "elvavik");
        }
    }

    /// <summary>
    /// Called at fixed points during startup and badge building so a test hook can time the path
    /// from process start to the visible window.
    /// </summary>
    internal static void MesseStart(string phase)
    {
        Startmessung?.Invoke(phase);
    }

    /// <summary>
    /// Example: with Pruefordner set to /tmp/p, Ordner(true) is /tmp/p/system and Ordner(false) is
    /// /tmp/p/benutzer; without it, the fixed system folder or BenutzerOrdner is used.
    /// </summary>
    private static string Ordner(bool system) =>
        Pruefordner is null ? (system ? SystemOrdner : BenutzerOrdner) : Path.Combine(Pruefordner, system ? "system" : "benutzer");

    /// <summary>
    /// Written by the service; the first loop in StarteLebenslauf reads it every 500 ms from both
    /// folders.
    /// </summary>
    public static string Sitzungsdatei(bool system) => Path.Combine(Ordner(system), "sitzung");
    /// <summary>
    /// Path under the request subfolder of the chosen folder; no code here writes to it.
    /// </summary>
    public static string Trennwunsch(bool system) => Path.Combine(Ordner(system), "anfragen", "trennen");
    /// <summary>
    /// Answer to a request made from the badge; it is read only while _anfrage is set and with a
    /// 2048 byte cap.
    /// </summary>
    private static string Antwortdatei(bool system) => Path.Combine(Ordner(system), "schild-antwort");
    /// <summary>
    /// Visibility proof written by the second loop in StarteLebenslauf; unlike the other request
    /// files it is also readable by group and others.
    /// </summary>
    private static string Lebenszeichen(bool system) => Path.Combine(Ordner(system), "anfragen", "schild-lebt");

    /// <summary>
    /// Returns default for a missing file or one larger than the cap (128 KiB unless given), so an
    /// oversized file is never read into memory. I/O and JSON errors propagate to the caller;
    /// VersucheLesen turns them into default.
    /// </summary>
    private static T? Lies<T>(string pfad, int hoechstens = 131072)
    {
        if (!File.Exists(pfad) || new FileInfo(pfad).Length > hoechstens) return default;
        return JsonSerializer.Deserialize<T>(File.ReadAllText(pfad));
    }

    /// <summary>
    /// Writes to a uniquely named sibling, sets its mode and then renames it over the target, so a
    /// reader sees either the previous or the complete new JSON, never a half-written one. Setting
    /// the mode before the rename means the target never appears with default permissions.
    /// </summary>
    private static void SchreibeAtomar<T>(string pfad, T wert, UnixFileMode rechte)
    {
        var neu = pfad + "." + Guid.NewGuid().ToString("N") + ".neu";
        try
        {
            File.WriteAllText(neu, JsonSerializer.Serialize(wert));
            File.SetUnixFileMode(neu, rechte);
            // Overwriting is allowed, so a newer answer replaces an older one in one step.
            File.Move(neu, pfad, true);
        }
        finally
        {
            // Only left behind when a step before the rename failed; after a successful move the
            // temporary name no longer exists.
            if (File.Exists(neu)) File.Delete(neu);
        }
    }

    /// <summary>
    /// The request lives in the anfragen subfolder, the answer directly in the session folder; e.g.
    /// uid 1000 with antwort true gives familienalarm-1000 next to the session file.
    /// </summary>
    private static string Alarmpfad(bool system, bool antwort, int uid) =>
        Path.Combine(Ordner(system), antwort ? "familienalarm-" + uid : Path.Combine("anfragen", "familienalarm-" + uid));

    /// <summary>
    /// Opens the file first and then checks the opened descriptor, so the owner and type checks
    /// apply to exactly the bytes read. Returns default unless the file is a regular file owned by
    /// uid and no larger than maximum; a missing file throws from the FileStream constructor.
    /// </summary>
    private static T? LiesLokal<T>(string pfad, int uid, int maximum)
    {
        using var stream = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var status = new byte[256];
        // The owner uid field of the statx result must equal the expected uid, and the file-type
        // bits of the mode (S_IFMT) must equal S_IFREG, so a FIFO, device or directory is rejected
        // even if its owner matches.
        if (statx(stream.SafeFileHandle.DangerousGetHandle().ToInt32(), "", 0x1000, 0x1F, status) != 0
            || (int)BitConverter.ToUInt32(status, 20) != uid
            || (BitConverter.ToUInt16(status, 28) & 0xF000) != 0x8000 || stream.Length > maximum) return default;
        // The length is taken once and the buffer is filled exactly; a file that shrinks in
        // between makes ReadExactly throw EndOfStreamException, which is an IOException and is
        // caught by the callers.
        var inhalt = new byte[(int)stream.Length];
        stream.ReadExactly(inhalt);
        return JsonSerializer.Deserialize<T>(inhalt);
    }

    /// <summary>
    /// Accepts only a request whose Id and session id are GUIDs in N format, whose session id
    /// equals the current one, and whose timestamp is at most 15 s old and at most 1 s in the
    /// future. Example: 10 s old passes, 16 s old or 2 s ahead fails. A null current session id
    /// always fails, because the second GUID parse rejects null.
    /// </summary>
    internal static bool AlarmwunschGueltig(Alarmwunsch w, string? kennung, DateTime jetzt) =>
        Guid.TryParseExact(w.Id, "N", out _) && w.Kennung == kennung && Guid.TryParseExact(w.Kennung, "N", out _) &&
        jetzt - w.ZeitpunktUtc <= TimeSpan.FromSeconds(15) && w.ZeitpunktUtc <= jetzt.AddSeconds(1);

    /// <summary>
    /// Badge side of the family alarm: writes a request with a new id, then polls the answer file
    /// every 200 ms for up to 14 s and returns the mapped status only when the answer carries this
    /// id, so an answer left from an earlier request is skipped. The 14 s wait stays below the 15 s
    /// age limit AlarmwunschGueltig applies. Timeout and I/O or JSON errors yield "fehler".
    /// </summary>
    private async static Task<string> AlarmSendenAsync(bool system, string kennung)
    {
        try
        {
            // The effective uid names both the request and the answer file.
            var uid = (int)Libc.geteuid();
            var id = Guid.NewGuid().ToString("N");
            SchreibeAtomar(Alarmpfad(system, false, uid), new Alarmwunsch(id, kennung, DateTime.UtcNow),
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
            using var ende = new CancellationTokenSource(TimeSpan.FromSeconds(14));
            using var takt = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
            while (await takt.WaitForNextTickAsync(ende.Token))
            {
                try
                {
                    var ergebnis = Lies<Alarmergebnis>(Alarmpfad(system, true, uid), 1024);
                    // The status string from the service is mapped by
                    // DesktopFamilienalarm.Mailstand; the caller passes the result to
                    // DesktopSchutzengeltexte.T as a text key.
                    if (ergebnis?.Id == id) return DesktopFamilienalarm.Mailstand(ergebnis.Stand);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        // Reached when the 14 s window elapses or writing the request fails.
        return "fehler";
    }
    /// <summary>
    /// Same layout as Alarmpfad: request in the anfragen subfolder, answer directly in the session
    /// folder, both suffixed with the uid.
    /// </summary>
    private static string Meldepfad(bool system, bool antwort, int uid) =>
        Path.Combine(Ordner(system), antwort ? "missbrauch-" + uid : Path.Combine("anfragen", "missbrauch-" + uid));
    /// <summary>
    /// Badge side of an abuse report: writes the account and reported id together with a fresh
    /// request GUID, then polls the answer every 200 ms until its Id equals that GUID. There is no
    /// own deadline here; the caller's token ends the wait, and cancellation surfaces as an
    /// OperationCanceledException from WaitForNextTickAsync.
    /// </summary>
    internal static async Task<Missbrauchsantwort> MeldeAsync(bool system, long konto, string id, CancellationToken ct)
    {
        var uid = (int)Libc.geteuid();
        var anfrage = Guid.NewGuid().ToString("N");
        // Positional order is Id, Konto, time, Anfrage: the reported id goes into Id and the
        // request GUID into Anfrage, which the service echoes back as Meldeergebnis.Id.
        SchreibeAtomar(Meldepfad(system, false, uid), new Meldewunsch(id, konto, DateTime.UtcNow, anfrage),
            UnixFileMode.UserRead | UnixFileMode.UserWrite);
        using var takt = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
        while (await takt.WaitForNextTickAsync(ct))
        {
            try
            {
                var ergebnis = Lies<Meldeergebnis>(Meldepfad(system, true, uid), 1024);
                if (ergebnis?.Id == anfrage) return ergebnis.Antwort;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
        return new Missbrauchsantwort(false, "fehler", false);
    }
    /// <summary>
    /// Protection finding written by the badge roughly every 400 ms and read by SchutzLeser; it is
    /// world-readable like the visibility proof.
    /// </summary>
    private static string Schutzdatei(bool system) => Path.Combine(Ordner(system), "anfragen", "schutz-befund");
    /// <summary>
    /// Content of the session file and of the visibility proof; a null Stand means no session is to
    /// be shown.
    /// </summary>
    internal record Meldung(Schildstand Stand, DateTime ZeitpunktUtc, DesktopSchutzstand? Schutz = null, bool EscDienst = false);
    internal record Anfrage(string Id, string Kennung, string Aktion);
    internal record Antwort(string Id, bool Erledigt);
    /// <summary>
    /// Request shape for the family alarm; ZeitpunktUtc is compared against UTC now in
    /// AlarmwunschGueltig.
    /// </summary>
    internal record Alarmwunsch(string Id, string Kennung, DateTime ZeitpunktUtc);
    private record Alarmergebnis(string Id, string Stand);
    private record Meldewunsch(string Id, long Konto, DateTime ZeitpunktUtc, string Anfrage);
    private record Meldeergebnis(string Id, Missbrauchsantwort Antwort);
    /// <summary>
    /// Snapshot of what the badge sees: detected windows and whether detection worked, Esc
    /// readiness and press counter, the current hold press with its revision and elapsed
    /// milliseconds, and the screen layout.
    /// </summary>
    private record Schutzbefund(string Id, string Kennung, DateTime ZeitpunktUtc, string[] Fenster, bool Bereit, bool EscBereit, long EscZaehler,
        string? Halten, long Revision, long Haltedauer, LinuxAnordnung? Bildschirme = null);

    /// <summary>
    /// Service-side poller for family alarm requests. At most one request is handled at a time
    /// (_lauf), and a request id already taken is never handled again (_letzte). benutzer yields
    /// the uid whose files are accepted, or null to accept none.
    /// </summary>
    private sealed class Alarmdienst(Vermittlungsdienst dienst, bool system, Func<int?> benutzer)
    {
        private Task? _lauf;
        private string? _letzte;

        public void Pruefe()
        {
            // The whole step is skipped while an earlier request is still being handled or no user
            // is controlled.
            if (_lauf is { IsCompleted: false } || benutzer() is not { } uid) return;
            try
            {
                // A missing request file throws FileNotFoundException, an IOException that the
                // catch below ignores, so the absence of a request costs one failed open per poll.
                var wunsch = LiesLokal<Alarmwunsch>(Alarmpfad(system, false, uid), uid, 1024);
                // benutzer() is asked again after reading: if the controlled user changed during
                // the read, the request is dropped instead of being handled for the wrong user.
                if (wunsch is null || wunsch.Id == _letzte ||
                    !AlarmwunschGueltig(wunsch, dienst.AktuellerSchildstand?.Kennung, DateTime.UtcNow) || benutzer() != uid) return;
                // The id is recorded before the work starts, so the same file seen on the next
                // poll is ignored even while its 15 s window is still open.
                _letzte = wunsch.Id;
                _lauf = BearbeiteAsync(wunsch, uid);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }

        /// <summary>
        /// Waits for the service call, then writes the answer only if the user is unchanged and the
        /// service is not shutting down. In system mode the answer is created by this process and
        /// handed to the user with chown; if chown fails the file is deleted, and the badge then
        /// runs into its 14 s timeout.
        /// </summary>
        private async Task BearbeiteAsync(Alarmwunsch wunsch, int uid)
        {
            // Exceptions from AlarmiereSchutzengelAsync are not caught here; they fault the task
            // stored in _lauf, and the next Pruefe sees it as completed.
            var stand = await dienst.AlarmiereSchutzengelAsync(wunsch.Kennung);
            try
            {
                if (benutzer() != uid || dienst.Lebensende.IsCancellationRequested) return;
                var pfad = Alarmpfad(system, true, uid);
                SchreibeAtomar(pfad, new Alarmergebnis(wunsch.Id, stand), UnixFileMode.UserRead | UnixFileMode.UserWrite);
                if (system && chown(pfad, (uint)uid, uint.MaxValue) != 0) File.Delete(pfad);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Service-side poller for abuse reports with the same single-flight and duplicate rules as
    /// Alarmdienst, plus a 1 s pause after any read error so a missing or unreadable file is not
    /// reopened on every tick.
    /// </summary>
    private sealed class Missbrauchsdienst(Vermittlungsdienst dienst, bool system, Func<int?> benutzer)
    {
        private Task? _lauf;
        private string? _letzte;
        private DateTime _pauseBis;

        public void Pruefe()
        {
            if (_lauf is { IsCompleted: false } || benutzer() is not { } uid || DateTime.UtcNow < _pauseBis) return;
            try
            {
                using var stream = new FileStream(Meldepfad(system, false, uid), FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                var status = new byte[256];
                // Same owner and regular-file check as LiesLokal, here with a 1024 byte cap.
                if (statx(stream.SafeFileHandle.DangerousGetHandle().ToInt32(), "", 0x1000, 0x1F, status) != 0
                    || (int)BitConverter.ToUInt32(status, 20) != uid
                    || (BitConverter.ToUInt16(status, 28) & 0xF000) != 0x8000 || stream.Length > 1024) return;
                var inhalt = new byte[(int)stream.Length];
                stream.ReadExactly(inhalt);
                var wunsch = JsonSerializer.Deserialize<Meldewunsch>(inhalt);
                // Rejects the request unless both ids are N-format GUIDs, the account is positive
                // and the stamp lies within 30 s in either direction; Duration makes the check
                // symmetric, so 31 s ahead fails just like 31 s old. Duplicates are detected by
                // Anfrage, the per-request GUID, not by the reported Id.
                if (wunsch is null || wunsch.Anfrage == _letzte || !Guid.TryParseExact(wunsch.Id, "N", out _) ||
                    !Guid.TryParseExact(wunsch.Anfrage, "N", out _) || wunsch.Konto <= 0 ||
                    (DateTime.UtcNow - wunsch.ZeitpunktUtc).Duration() > TimeSpan.FromSeconds(30) || benutzer() != uid) return;
                _letzte = wunsch.Anfrage;
                _lauf = Bearbeite(wunsch, uid);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Also reached on every poll without a request file, so the idle state is one open
                // attempt per second.
                _pauseBis = DateTime.UtcNow.AddSeconds(1);
            }
        }

        /// <summary>
        /// Bounds the service call to 25 s or service shutdown through a linked token; any failure,
        /// including that timeout, becomes the generic error answer, so the badge still receives an
        /// answer file as long as the user is unchanged and the write succeeds.
        /// </summary>
        private async Task Bearbeite(Meldewunsch wunsch, int uid)
        {
            Missbrauchsantwort antwort;
            try
            {
                using var frist = CancellationTokenSource.CreateLinkedTokenSource(dienst.Lebensende);
                frist.CancelAfter(TimeSpan.FromSeconds(25));
                // A user change before the call drops the request without writing any answer.
                if (benutzer() != uid) return;
                antwort = await dienst.MissbrauchMeldenAsync(wunsch.Konto, wunsch.Id, frist.Token);
            }
            catch (Exception)
            {
                antwort = new Missbrauchsantwort(false, "fehler", false);
            }
            try
            {
                if (benutzer() != uid) return;
                var pfad = Meldepfad(system, true, uid);
                // The answer's Id is the request GUID that MeldeAsync waits for.
                SchreibeAtomar(pfad, new Meldeergebnis(wunsch.Anfrage, antwort), UnixFileMode.UserRead | UnixFileMode.UserWrite);
                // chown with group -1 gives the file to the user; on failure the file is removed
                // so no answer with the wrong owner remains.
                if (system && chown(pfad, (uint)uid, uint.MaxValue) != 0) File.Delete(pfad);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Service-side reader of the protection finding. It remembers the last finding id so each
    /// finding is applied once, the session id so a new session resets state, and the last Esc
    /// counter so counter increments become Esc presses. The statx buffer is reused across calls.
    /// </summary>
    private sealed class SchutzLeser
    {
        private string? _letzteId;
        private string? _kennung;
        private long _esc;
        private readonly byte[] _status = new byte[256];
        public void Pruefe(Vermittlungsdienst dienst, bool system, int? uid, bool escDienst)
        {
            // Runs before any early return, so it happens on every poll regardless of user or
            // file.
            dienst.Schutz.PruefeFrische();
            // Without a controlled user the screen layout is cleared and no finding is read.
            if (uid is null) { LinuxDesktoplage.Uebernehme(null); return; }
            var stand = dienst.Schutz.Stand;
            // A new session id discards the dedup id and the Esc baseline, so a counter from the
            // previous session is never compared against the new one.
            if (_kennung != stand.Kennung) { _kennung = stand.Kennung; _letzteId = null; _esc = 0; LinuxDesktoplage.Uebernehme(null); }
            try
            {
                using var stream = new FileStream(Schutzdatei(system), FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                var status = _status;
                // Same descriptor-based owner and regular-file check as LiesLokal, with a 32 KiB
                // cap.
                if (statx(stream.SafeFileHandle.DangerousGetHandle().ToInt32(), "", 0x1000, 0x1F, status) != 0
                    || (int)BitConverter.ToUInt32(status, 20) != uid.Value
                    || (BitConverter.ToUInt16(status, 28) & 0xF000) != 0x8000 || stream.Length > 32768) return;
                // Parses straight from the stream; the size cap was already checked against the
                // length above.
                var befund = JsonSerializer.Deserialize<Schutzbefund>(stream);
                // A finding must be new, belong to the current session, be at most 2 s old and at
                // most 1 s ahead; the badge rewrites it after a 400 ms delay per cycle, so a
                // running badge stays inside this window.
                if (befund is null || !Guid.TryParseExact(befund.Id, "N", out _) || befund.Id == _letzteId ||
                    befund.Kennung != stand.Kennung || DateTime.UtcNow - befund.ZeitpunktUtc > TimeSpan.FromSeconds(2) ||
                    befund.ZeitpunktUtc > DateTime.UtcNow.AddSeconds(1)) return;
                // Marked as seen before it is applied, so a caught I/O error in the steps below
                // does not lead to the same finding being applied twice.
                _letzteId = befund.Id;
                LinuxDesktoplage.Uebernehme(befund.Bildschirme);
                // With the service's own Esc source (escDienst) Esc readiness is reported as true
                // regardless of what the badge saw.
                dienst.Schutz.Befund(befund.Kennung, befund.Fenster ?? [], befund.Bereit, escDienst || befund.EscBereit, "bankfenster");
                dienst.Schutz.Halten(befund.Kennung, befund.Revision, befund.Halten, true, befund.Haltedauer);
                // Counter increments are replayed as press and release pairs only when the service
                // has no own Esc source and the jump is 1 to 3; a larger jump, e.g. from 2 to 9,
                // is not replayed and only moves the baseline. Replay stops at the first press for
                // which Esc reports its threshold reached, which starts disconnecting all
                // sessions.
                if (!escDienst && befund.EscBereit && befund.EscZaehler > _esc && befund.EscZaehler - _esc <= 3)
                    for (var i = _esc; i < befund.EscZaehler; i++)
                    {
                        var erreicht = dienst.Schutz.Esc(true, true);
                        dienst.Schutz.Esc(false, true);
                        if (erreicht) { dienst.TrenneAlleAsync(null, true, true); break; }
                    }
                // The baseline follows every applied finding, including a drop or a large jump, so
                // only later increments count as presses.
                _esc = befund.EscZaehler;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Ein unvollständiger Befund ist beim nächsten atomaren Austausch korrigiert.
            }
        }
    }

    /// <summary>Der Inhalt eines Chats ist vertraulich. Seine Dateien gehören nur dem kontrollierten Benutzer.</summary>
    private sealed class Chatdienst : IDisposable
    {
        /// <summary>
        /// Shared service, folder choice and a getter for the controlled uid; the getter is asked
        /// again at each step because the user can change between polls.
        /// </summary>
        private readonly Vermittlungsdienst _dienst;
        private readonly bool _system;
        private readonly Func<int?> _uid;
        /// <summary>
        /// State file currently written by this instance; null while there is no user or no
        /// session.
        /// </summary>
        private string? _datei;
        /// <summary>
        /// Set to 5 s in the future after an I/O or permission error in PruefeKern; Pruefe does
        /// nothing until then.
        /// </summary>
        private DateTime _pauseBis;
        private readonly DesktopChatverlauf _verlauf = new();
        /// <summary>
        /// Revision last written to the state file; -1 forces the next write.
        /// </summary>
        private long _revision = -1;

        /// <summary>
        /// Subscribes to incoming chat messages; only Dispose unsubscribes, so each instance must
        /// be disposed to stop receiving.
        /// </summary>
        public Chatdienst(Vermittlungsdienst dienst, bool system, Func<int?> uid)
        {
            _dienst = dienst;
            _system = system;
            _uid = uid;
            dienst.ChatEmpfangen += Empfange;
        }

        private void Empfange(string text)
        {
            // Incoming text is recorded only while both a user and a session exist; otherwise it
            // is dropped.
            if (_uid() is { } id && _dienst.AktuellerSchildstand is { } stand) _verlauf.Empfange(stand.Kennung, id, text);
        }

        public void Pruefe()
        {
            if (DateTime.UtcNow < _pauseBis) return;
            try { PruefeKern(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _pauseBis = DateTime.UtcNow.AddSeconds(5); }
        }

        /// <summary>
        /// One poll: bind the history to the current session and user, take at most one outgoing
        /// message from the shared request file, forward it to the service and record whether it
        /// arrived, then write the history for the badge if its revision changed.
        /// </summary>
        private void PruefeKern()
        {
            var user = _uid();
            var stand = _dienst.AktuellerSchildstand;
            _verlauf.Kontext(stand?.Kennung, user);
            var datei = user is { } uidInt && stand is not null ? Chatdatei(_system, uidInt) : null;
            // On any change of user or session the old state file and any pending request are
            // deleted and the revision is reset, so the previous conversation file is not left in
            // place for the next user.
            if (_datei != datei)
            {
                Loesche();
                // File.Delete does not throw for a missing file; other I/O or permission errors
                // propagate to Pruefe and pause polling for 5 s.
                File.Delete(Chatantwort(_system));
                _datei = datei;
                _revision = -1;
            }
            if (datei is null || user is not { } id || stand is null) return;
            try
            {
                using var stream = new FileStream(Chatantwort(_system), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var status = new byte[256];
                // The request is taken only if the opened file is a regular file owned by the
                // controlled user and at most 32 KiB.
                if (statx(stream.SafeFileHandle.DangerousGetHandle().ToInt32(), "", 0x1000, 0x1F, status) == 0
                    && (int)BitConverter.ToUInt32(status, 20) == id
                    && (BitConverter.ToUInt16(status, 28) & 0xF000) == 0x8000 && stream.Length <= 32768)
                {
                    // The request is sent only when the history accepts it as a new message for
                    // this user at this time.
                    if (JsonSerializer.Deserialize<Chatwunsch>(stream) is { } wunsch && _verlauf.Beginne(wunsch, id, DateTime.UtcNow))
                    {
                        // The user is checked again right before sending, and the callback lets
                        // SendeChat recheck it, so a message is not sent after the controlled user
                        // changed.
                        var angekommen = _uid() == user && _dienst.SendeChat(wunsch.Text, wunsch.Kennung, () => _uid() == user);
                        _verlauf.Bestaetige(wunsch, id, angekommen);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
            var zustand = _verlauf.Lies();
            // Written only for the current user and session and only when the revision differs
            // from the last one written.
            if (zustand.Uid != user || zustand.Kennung != stand.Kennung || zustand.Revision == _revision) return;
            SchreibeAtomar(datei, zustand, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // In system mode the file is handed to the user; if chown fails the file is deleted
            // and _revision stays unchanged, so the next poll writes it again.
            if (_system && chown(datei, (uint)id, uint.MaxValue) != 0) { File.Delete(datei); return; }
            _revision = zustand.Revision;
        }

        /// <summary>
        /// Errors are swallowed so that a session change and Dispose continue with their remaining
        /// steps.
        /// </summary>
        private void Loesche()
        {
            if (_datei is null) return;
            try { File.Delete(_datei); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Unsubscribes first so no message arrives while the files are being deleted.
        /// </summary>
        public void Dispose()
        {
            _dienst.ChatEmpfangen -= Empfange;
            Loesche();
            try { File.Delete(Chatantwort(_system)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Die Avalonia-Anwendung, die das Schild, den Chat und die Schutzabfrage zeigt.</summary>
    internal sealed partial class SchildApp : Avalonia.Application
    {
        private Window? _chatfenster;
        private TextBox? _chateingabe;
        private StackPanel? _chatzeilen;
        /// <summary>
        /// Six chat brushes in the order surface, text, accent, text on accent, line, muted; set
        /// when the chat window is built and read by ZeichneChat.
        /// </summary>
        private (IBrush, IBrush, IBrush, IBrush, IBrush, IBrush)? _chatfarben;
        private Button? _chatsenden;
        private TextBlock? _chatfehler;
        private ScrollViewer? _chatrollen;
        private Chatstand? _chatstand;
        /// <summary>
        /// _chatkennung is the session the chat state belongs to; _chatwartet is the id of the sent
        /// message whose outcome is awaited, or null.
        /// </summary>
        private string? _chatkennung, _chatwartet;
        /// <summary>
        /// _chatzeit is when the awaited message was sent; _chatdateizeit is the last-write time of
        /// the state that was last applied.
        /// </summary>
        private DateTime _chatzeit, _chatdateizeit;
        /// <summary>
        /// Highest line number already seen, used to detect new incoming lines.
        /// </summary>
        private long _chatgesehen;

        /// <summary>
        /// Runs on the UI thread with the chat state and file time read by the polling loop. A new
        /// session closes the chat window and forgets all chat state. A state is applied only once
        /// per file time and only if it belongs to this session and the effective uid and holds at
        /// most 100 lines of at most 4000 characters each.
        /// </summary>
        private void PruefeChat(Chatstand? s, DateTime zeit)
        {
            if (_chatkennung != _stand?.Kennung)
            {
                _chatfenster?.Close();
                _chatfenster = null;
                _chatstand = null;
                _chatwartet = null;
                _chatgesehen = 0;
                _chatdateizeit = DateTime.MinValue;
                _chatkennung = _stand?.Kennung;
            }
            if (_stand is null) return;
            try
            {
                if (zeit != _chatdateizeit && s is not null && s.Kennung == _stand.Kennung && s.Uid == (int)Libc.geteuid() &&
                    s.Zeilen is { Length: <= 100 } && s.Zeilen.All(z => z.Text is not null and { Length: <= 4000 }))
                {
                    _chatdateizeit = zeit;
                    _chatstand = s;
                    var neu = s.Zeilen.Any(z => !z.VonMir && z.Nr > _chatgesehen);
                    _chatgesehen = s.Zeilen.Select(z => z.Nr).DefaultIfEmpty(0).Max();
                    if (neu) OeffneChat();
                    ZeichneChat();
                    // The awaited send is settled once the state reports it by id: success clears
                    // the input, failure shows the send error.
                    if (_chatwartet is not null && s.Antwort == _chatwartet)
                    {
                        _chatwartet = null;
                        if (s.Gesendet && _chateingabe is not null) _chateingabe.Text = "";
                        if (_chatfehler is not null) _chatfehler.Text = s.Gesendet ? "" : T("H.Chat.Sendefehler");
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
            // With no settlement after 8 s the send counts as failed, and the line below enables
            // the button again.
            if (_chatwartet is not null && DateTime.UtcNow - _chatzeit > TimeSpan.FromSeconds(8))
            {
                _chatwartet = null;
                if (_chatfehler is not null) _chatfehler.Text = T("H.Chat.Sendefehler");
            }
            if (_chatsenden is not null) _chatsenden.IsEnabled = _chatwartet is null;
        }

        /// <summary>
        /// Shows the existing chat window, or builds a new one with colours for the current theme;
        /// the controls are kept in fields so PruefeChat, ZeichneChat and Sende can update them
        /// later.
        /// </summary>
        private void OeffneChat()
        {
            if (_stand is null) return;
            if (_chatfenster is { } offen) { offen.Show(); return; }
            var p = Schildgestaltung.Farben(_dunkel);
            var fundament = Hex(_dunkel ? "#0B1220" : "#F2F5F8");
            var flaeche = Hex(p.Flaeche);
            var schrift = Hex(p.Schrift);
            var akzent = Hex(p.Akzent);
            var aufAkzent = Hex(_dunkel ? "#08131F" : "#FFFFFF");
            var linie = Hex(_dunkel ? "#3D4D64" : "#D5E0EB");
            var leise = Hex(_dunkel ? "#B8C5D6" : "#5D6880");
            _chatfarben = (flaeche, schrift, akzent, aufAkzent, linie, leise);
            _chatzeilen = new StackPanel { Spacing = 8 };
            _chatrollen = new ScrollViewer { Content = _chatzeilen };
            _chateingabe = new TextBox
            {
                MaxLength = 4000, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MinHeight = 64, MaxHeight = 120, PlaceholderText = T("H.Chat.Eingabe"), FontSize = 15,
                Background = flaeche, Foreground = schrift, BorderBrush = linie, CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 10)
            };
            // Overriding these Fluent resources keeps the input background unchanged on focus and
            // hover.
            foreach (var key in new[] { "TextControlBackgroundFocused", "TextControlBackgroundPointerOver" })
                _chateingabe.Resources[key] = flaeche;
            _chatfehler = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = leise, FontSize = 12.5 };
            _chatsenden = new Button
            {
                Content = T("H.Chat.Senden"), MinHeight = 44, MinWidth = 110, HorizontalAlignment = HorizontalAlignment.Right,
                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                Background = akzent, Foreground = aufAkzent, FontWeight = FontWeight.SemiBold, FontSize = 15,
                CornerRadius = new CornerRadius(10), Padding = new Thickness(18, 8)
            };
            // Ignores empty input and a second send while one is pending; writes the trimmed
            // message as a request file for the service, marks its id as awaited and disables the
            // button until PruefeChat settles it or the 8 s limit passes.
            void Sende()
            {
                if (_stand is null || _chatwartet is not null || string.IsNullOrWhiteSpace(_chateingabe.Text)) return;
                var wunsch = new Chatwunsch(Guid.NewGuid().ToString("N"), _stand.Kennung, DateTime.UtcNow, _chateingabe.Text.Trim());
                try
                {
                    SchreibeAtomar(Chatantwort(_system), wunsch, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    _chatwartet = wunsch.Id;
                    _chatzeit = DateTime.UtcNow;
                    _chatsenden.IsEnabled = false;
                    _chatfehler.Text = T("H.Chat.Wartet");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _chatfehler.Text = T("H.Chat.Sendefehler"); }
            }
            _chatsenden.Click += (_, _) => Sende();
            // Registered for the tunnel phase so plain Enter sends before the TextBox inserts a
            // newline; Enter with any modifier such as Shift passes through and, with
            // AcceptsReturn, adds a line.
            _chateingabe.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
                e.Handled = true;
                Sende();
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            AutomationProperties.SetName(_chateingabe, T("H.Chat.Eingabe"));
            AutomationProperties.SetName(_chatsenden, T("H.Chat.Senden"));
            var unten = new StackPanel { Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
            unten.Children.Add(_chateingabe);
            unten.Children.Add(_chatfehler);
            unten.Children.Add(_chatsenden);
            DockPanel.SetDock(unten, Dock.Bottom);
            var kopf = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 0, 0, 12) };
            kopf.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M4,5 H20 V16 H12.5 L8.5,20 V16 H4 Z"), Stroke = akzent, StrokeThickness = 1.7,
                StrokeJoin = PenLineJoin.Round, Width = 22, Height = 22, Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            });
            kopf.Children.Add(new TextBlock { Text = T("H.Chat.Fenstertitel"), FontSize = 17, FontWeight = FontWeight.SemiBold, Foreground = schrift,
                VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(kopf, Dock.Top);
            var rand = new Border
            {
                Background = fundament, BorderBrush = linie, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10), Child = _chatrollen
            };
            var grund = new DockPanel { Margin = new Thickness(16), Children = { kopf, unten, rand } };
            var fenster = new Window
            {
                Title = T("H.Chat.Fenstertitel"), Width = 420, Height = 480, MinWidth = 300, MinHeight = 280, Content = grund,
                Background = flaeche, RequestedThemeVariant = _dunkel ? ThemeVariant.Dark : ThemeVariant.Light
            };
            _chatfenster = fenster;
            // Only clears the field if it still points at this window, so closing an older window
            // does not drop a newer one.
            fenster.Closed += (_, _) => { if (ReferenceEquals(_chatfenster, fenster)) _chatfenster = null; };
            fenster.Opened += (_, _) => PositioniereChat();
            fenster.SizeChanged += (_, _) => PositioniereChat();
            ZeichneChat();
            fenster.Show();
            _chateingabe.Focus();
        }

        /// <summary>
        /// Places the chat window on its current screen, or the primary one, so that it avoids the
        /// visible badges; each size is converted to pixels with its own window's scaling.
        /// </summary>
        private void PositioniereChat()
        {
            var fenster = _chatfenster;
            if (fenster is null || !fenster.IsVisible) return;
            var schirm = fenster.Screens.ScreenFromWindow(fenster) ?? fenster.Screens.Primary;
            // Without any working area, e.g. before a screen is known and no root area exists, the
            // window stays where it is.
            if ((schirm?.WorkingArea ?? SchildFensterhilfe.Wurzelflaeche()) is not { } flaeche) return;
            var skala = schirm?.Scaling ?? 1;
            var eigene = PixelSize.FromSize(fenster.FrameSize ?? fenster.Bounds.Size, skala);
            var schilder = _schilder.Where(static s => s.IsVisible)
                .Select(static s => new PixelRect(s.Position, PixelSize.FromSize(s.Bounds.Size, s.RenderScaling))).ToArray();
            fenster.Position = SchildFensterhilfe.Chatposition(flaeche, eigene, schilder);
        }

        /// <summary>
        /// Rebuilds every bubble from the current state, own lines on the right in the accent
        /// colour and helper lines on the left, then scrolls to the end. Fallback brushes apply if
        /// the window was never built.
        /// </summary>
        private void ZeichneChat()
        {
            if (_chatzeilen is null) return;
            _chatzeilen.Children.Clear();
            var (flaeche, schrift, akzent, aufAkzent, linie, leise) = _chatfarben
                ?? (Brushes.White, Brushes.Black, Brushes.Teal, Brushes.White, Brushes.LightGray, Brushes.Gray);
            foreach (var z in _chatstand?.Zeilen ?? [])
            {
                var eintrag = new StackPanel { Spacing = 2, HorizontalAlignment = z.VonMir ? HorizontalAlignment.Right : HorizontalAlignment.Left };
                var name = new TextBlock
                {
                    Text = z.VonMir ? T("H.Chat.Ich") : T("H.Chat.Helfer"), FontSize = 11, Foreground = leise,
                    HorizontalAlignment = eintrag.HorizontalAlignment, Margin = new Thickness(4, 0)
                };
                var blase = new Border
                {
                    Background = z.VonMir ? akzent : flaeche,
                    BorderBrush = z.VonMir ? null : linie, BorderThickness = new Thickness(z.VonMir ? 0 : 1),
                    CornerRadius = z.VonMir ? new CornerRadius(14, 14, 4, 14) : new CornerRadius(14, 14, 14, 4),
                    Padding = new Thickness(12, 8), MaxWidth = 300,
                    Child = new TextBlock
                    {
                        Text = z.Text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 14.5,
                        Foreground = z.VonMir ? aufAkzent : schrift
                    }
                };
                // The accessible name combines the speaker and the text so a screen reader
                // announces both.
                AutomationProperties.SetName(blase, (z.VonMir ? T("H.Chat.Ich") : T("H.Chat.Helfer")) + ": " + z.Text);
                eintrag.Children.Add(name);
                eintrag.Children.Add(blase);
                _chatzeilen.Children.Add(eintrag);
            }
            _chatrollen?.ScrollToEnd();
        }

        /// <summary>
        /// When true, OnFrameworkInitializationCompleted shows only the chat preview instead of
        /// starting the badge.
        /// </summary>
        internal static bool Chatbild { get; set; }

        /// <summary>
        /// Renders the chat window with two sample lines into the file named by ELVAVIK_SELBSTBILD,
        /// then shuts down. Sending and typing are disabled.
        /// </summary>
        private void ZeigeChatbild()
        {
            // Any value of ELVAVIK_BILDSCHEMA other than Dunkel gives the light theme.
            RequestedThemeVariant = Environment.GetEnvironmentVariable("ELVAVIK_BILDSCHEMA") == "Dunkel"
                ? ThemeVariant.Dark : ThemeVariant.Light;
            _dunkel = RequestedThemeVariant == ThemeVariant.Dark;
            _stand = new Schildstand("pruefbild", [], false);
            _chatstand = new Chatstand("pruefbild", 0, 1, new[] { new Chatzeile(1, false, "Hallo! Können Sie das Fenster jetzt sehen?"),
                new Chatzeile(2, true, "Ja, das Fenster ist sichtbar. Vielen Dank!") }, null, true);
            OeffneChat();
            _chatsenden!.IsEnabled = false;
            _chateingabe!.IsReadOnly = true;
            _chatfehler!.Text = "Prüfbild · keine Verbindung";
            if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime leben) return;
            leben.MainWindow = _chatfenster;
            // Posted and delayed so the window can lay out and render first; the capture is twice
            // the logical size at 192 DPI, a scale factor of 2, and saving ends the app.
            Dispatcher.UIThread.Post(async () =>
            {
                await Task.Delay(350);
                var fenster = _chatfenster!;
                using var aufnahme = new RenderTargetBitmap(
                    new PixelSize((int)fenster.Bounds.Width * 2, (int)fenster.Bounds.Height * 2), new Vector(192, 192));
                aufnahme.Render(fenster);
                aufnahme.Save(Environment.GetEnvironmentVariable("ELVAVIK_SELBSTBILD")!);
                leben.Shutdown();
            });
        }

        /// <summary>
        /// Looks up a localised text by key.
        /// </summary>
        private static string T(string s) => ElvaVik.Host.Windows.Hostsprache.Text(s);
        public override void Initialize()
        {
            Sitzungsschild.MesseStart("thema-start");
            Styles.Add(new FluentTheme());
            Sitzungsschild.MesseStart("thema-fertig");
        }

        /// <summary>
        /// Either the chat preview or the normal start: no host menu under a test folder, no
        /// automatic shutdown when the last window closes, then a one-time render of a badge, the
        /// polling loops and the protection workers.
        /// </summary>
        public override void OnFrameworkInitializationCompleted()
        {
            Sitzungsschild.MesseStart("avalonia-bereit");
            if (Chatbild)
            {
                ZeigeChatbild();
                base.OnFrameworkInitializationCompleted();
                return;
            }
            RequestedThemeVariant = ThemeVariant.Default;
            if (Sitzungsschild.Pruefordner is null)
            {
                _hostmenue = new HostmenueLinux();
            }
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime leben)
                leben.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            BereiteSchildVor();
            StarteLebenslauf();
            StarteSchutzUi();
            base.OnFrameworkInitializationCompleted();
        }

        private HostmenueLinux? _hostmenue;
        /// <summary>
        /// All badges currently shown, one per screen; Neu replaces the whole list.
        /// </summary>
        private readonly List<Window> _schilder = [];
        /// <summary>
        /// Last position per screen key, kept across rebuilds; cleared when a 17th key would be
        /// added.
        /// </summary>
        private readonly Dictionary<string, PixelPoint> _schildlagen = [];
        /// <summary>
        /// Screens whose badge is shrunk, keyed by the screen bounds text.
        /// </summary>
        private readonly HashSet<string> _klein = [];
        /// <summary>
        /// Screen signature from the last rebuild; a change triggers Neu.
        /// </summary>
        private string _monitore = "";
        private Schildstand? _stand;
        /// <summary>
        /// _intern is true while badges are closed by this class, so their Closing handlers let it
        /// happen; _dunkel is the theme used for the current badges.
        /// </summary>
        private bool _system, _intern, _dunkel;
        /// <summary>
        /// _anfrage is the id of the pending request from the badge, _kleinZiel the screen key when
        /// that request is a shrink request.
        /// </summary>
        private string? _fehler, _anfrage, _kleinZiel;
        private DateTime _angefragt;
        private Hostsprachwahl? _sprache;
        /// <summary>
        /// Loaded on first use and shared by all badges.
        /// </summary>
        private readonly Lazy<Bitmap> _logo = new(static () =>
        {
            using var quelle = AssetLoader.Open(new Uri("avares://elvavik-host/Assets/logo.png"));
            return new(quelle);
        });
        private readonly CancellationTokenSource _schildEnde = new();
        /// <summary>
        /// _sitzungswecker wakes the protection workers while a session is visible; _sichtbeleg
        /// holds the confirmed visibility proof; _schreibwecker wakes the proof writer.
        /// </summary>
        private readonly SchildSitzungswecker _sitzungswecker = new();
        private readonly SchildLebensnachweis _sichtbeleg = new();
        private readonly SchildSchreibwecker _schreibwecker = new();
        /// <summary>
        /// Proof that could not be written; Pruefe turns it into the disconnect error for the same
        /// session.
        /// </summary>
        private volatile SchildLebensnachweis.Beleg? _lebensfehler;

        /// <summary>
        /// One snapshot from the polling loop. GleicherInhalt decides whether the UI needs an
        /// update, comparing the badge state through GleicherStand and the other parts field by
        /// field.
        /// </summary>
        private sealed record UiDaten(Meldung? Meldung, bool System, Antwort? Antwort, Chatstand? Chat, DateTime Chatzeit)
        {
            internal bool GleicherInhalt(UiDaten? andere) =>
                andere is not null && System == andere.System && Antwort == andere.Antwort && Chatzeit == andere.Chatzeit &&
                Meldung?.Schutz == andere.Meldung?.Schutz && Meldung?.EscDienst == andere.Meldung?.EscDienst &&
                SchildFensterhilfe.GleicherStand(Meldung?.Stand, andere.Meldung?.Stand);
        }
        /// <summary>
        /// _gelesen is the newest snapshot written by the poller; _angezeigt is the one last
        /// applied on the UI thread. Both are volatile because they cross threads.
        /// </summary>
        private volatile UiDaten? _gelesen, _angezeigt;
        /// <summary>
        /// 1 while a ZeigeGelesenes post is queued, so at most one post is pending.
        /// </summary>
        private int _uiAusstehend;
        /// <summary>
        /// TickCount64 of the last UI apply, used for the once-a-second refresh.
        /// </summary>
        private long _letzterUiTakt;

        /// <summary>
        /// Starts two background loops that run until the app exits: a 500 ms poller that reads
        /// session, answer and chat files and posts snapshots to the UI, and a proof writer that
        /// writes the visibility proof whenever it is woken.
        /// </summary>
        private void StarteLebenslauf()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime leben1)
                leben1.Exit += (_, _) =>
                {
                    // On exit the proof is dropped first, then both loops are cancelled.
                    _sichtbeleg.Verwerfe();
                    _schildEnde.Cancel();
                };

            _ = Task.Run(async () =>
            {
                Chatstand? c = null;
                var cZeit = DateTime.MinValue;
                string? datei = null;
                using var takt = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
                try
                {
                    while (await takt.WaitForNextTickAsync(_schildEnde.Token))
                    {
                        Meldung? meldung = null;
                        var system = false;
                        // The system folder is tried first, so a fresh system session wins over a
                        // user session; a session counts only if it is less than 6 s old and at
                        // most 1 s ahead.
                        foreach (var kandidat in new[] { true, false })
                        {
                            var geleseneMeldung = VersucheLesen<Meldung>(Sitzungsdatei(kandidat));
                            if (geleseneMeldung is not null && DateTime.UtcNow - geleseneMeldung.ZeitpunktUtc < TimeSpan.FromSeconds(6) &&
                                geleseneMeldung.ZeitpunktUtc <= DateTime.UtcNow.AddSeconds(1))
                            {
                                meldung = geleseneMeldung;
                                system = kandidat;
                                break;
                            }
                        }

                        var sichtbar = meldung?.Stand is not null;
                        // The answer file is read only while a request is pending; Volatile.Read
                        // because _anfrage is set on the UI thread.
                        var antwort = Volatile.Read(ref _anfrage) is null ? null : VersucheLesen<Antwort>(Antwortdatei(system), 2048);
                        var chatdatei = sichtbar ? Chatdatei(system, (int)Libc.geteuid()) : null;
                        // A change of chat file, such as the session appearing or disappearing or
                        // the other folder being used, resets the cached chat state.
                        if (chatdatei != datei)
                        {
                            datei = chatdatei;
                            cZeit = DateTime.MinValue;
                            c = null;
                        }
                        if (chatdatei is not null)
                        {
                            try
                            {
                                var zeit = File.GetLastWriteTimeUtc(chatdatei);
                                // Re-read only when the last-write time changes; a failed read
                                // stores null with that time, so it is not retried until the file
                                // changes again.
                                if (zeit != cZeit) { c = VersucheLesen<Chatstand>(chatdatei, 2600000); cZeit = zeit; }
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                        }
                        var gelesen = _gelesen = new UiDaten(meldung, system, antwort, c, cZeit);
                        _sitzungswecker.Setze(sichtbar);
                        // Posts to the UI when the content differs from what is shown, or at least
                        // once a second while a session is visible, which also re-runs the
                        // visibility probe.
                        if (!gelesen.GleicherInhalt(_angezeigt) ||
                            (sichtbar && Environment.TickCount64 - Interlocked.Read(ref _letzterUiTakt) >= 1_000))
                        {
                            // Only one post is queued at a time; ZeigeGelesenes reads the newest
                            // snapshot and then clears the flag, so polls skipped meanwhile are
                            // covered.
                            if (Interlocked.CompareExchange(ref _uiAusstehend, 1, 0) == 0)
                            {
                                Dispatcher.UIThread.Post(ZeigeGelesenes,
                                    sichtbar ? DispatcherPriority.Normal : DispatcherPriority.Background);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (_schildEnde.IsCancellationRequested) { }
            });

            // Proof writer: after each wake-up it takes the proof for the newest snapshot's
            // session and folder and writes it; on failure the proof is stored in _lebensfehler so
            // the badge shows the disconnect error.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (!_schildEnde.IsCancellationRequested)
                    {
                        await _schreibwecker.WarteAsync(_schildEnde.Token);
                        if (_gelesen is not { } deren) continue;
                        var beleg = _sichtbeleg.Hole(deren.Meldung?.Stand?.Kennung, deren.System, Environment.TickCount64);
                        if (beleg is null) continue;
                        try
                        {
                            SchreibeAtomar(Lebenszeichen(beleg.System),
                                new Meldung(new Schildstand(beleg.Kennung, [], false), beleg.ZeitpunktUtc),
                                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
                            MesseStart("sichtbeleg-geschrieben");
                            _lebensfehler = null;
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _lebensfehler = beleg; }
                    }
                }
                catch (OperationCanceledException) when (_schildEnde.IsCancellationRequested) { }
            });
        }

        /// <summary>
        /// Applies the newest snapshot, records it as shown with its time and starts a visibility
        /// probe; the finally always releases the post flag, even if applying throws.
        /// </summary>
        private void ZeigeGelesenes()
        {
            try
            {
                if (_schildEnde.IsCancellationRequested || _gelesen is not { } daten) return;
                Pruefe(daten);
                _angezeigt = daten;
                Interlocked.Exchange(ref _letzterUiTakt, Environment.TickCount64);
                BestaetigeSichtbarkeit();
            }
            finally { Interlocked.Exchange(ref _uiAusstehend, 0); }
        }

        /// <summary>
        /// Turns I/O, permission and JSON errors into default, so a half-written or missing file
        /// just reads as absent.
        /// </summary>
        private static T? VersucheLesen<T>(string pfad, int grenze = 131072)
        {
            try { return Lies<T>(pfad, grenze); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return default; }
        }

        /// <summary>
        /// Proves visibility by waiting until every badge has rendered a frame and then checking
        /// that nothing changed in the meantime. A missing session, no badge or a hidden badge
        /// drops the proof at once.
        /// </summary>
        private void BestaetigeSichtbarkeit()
        {
            var stand = _stand;
            var system = _system;
            var schilder = _schilder.ToArray();
            if (stand is null || schilder.Length == 0 || schilder.Any(static s => !SchildFensterhilfe.Sichtbar(s)))
            {
                _sichtbeleg.Verwerfe();
                return;
            }
            // Only one probe at a time; Neu bumps the generation and clears this flag, which
            // abandons a probe still waiting on old windows.
            if (_sichtprobeAusstehend) return;
            _sichtprobeAusstehend = true;
            var generation = _sichtprobeGeneration;
            var offen = schilder.Length;
            foreach (var schild in schilder)
                schild.RequestAnimationFrame(_ =>
                {
                    // offen counts the badges still to report; only the last callback checks.
                    // Example: with 3 badges, the third frame brings it to 0.
                    if (--offen != 0) return;
                    if (generation != _sichtprobeGeneration) return;
                    _sichtprobeAusstehend = false;
                    // The session, folder, snapshot and badge list must all match what the probe
                    // started with, and every badge must still be visible.
                    if (_schildEnde.IsCancellationRequested || _stand?.Kennung != stand.Kennung || _system != system ||
                        _gelesen?.Meldung?.Stand?.Kennung != stand.Kennung || _gelesen.System != system ||
                        !schilder.SequenceEqual(_schilder) || schilder.Any(static s => !SchildFensterhilfe.Sichtbar(s)))
                    {
                        _sichtbeleg.Verwerfe();
                        return;
                    }
                    // A confirmed proof wakes the writer, which writes the life-sign file.
                    _sichtbeleg.Bestaetige(stand.Kennung, system, DateTime.UtcNow, Environment.TickCount64);
                    MesseStart("render-bestaetigt");
                    _schreibwecker.Wecke();
                });
        }

        private volatile SchutzZiel? _schutzZiel;
        private Window? _schutzFrage;
        private DesktopSchutzstand? _schutzAnzeige;
        private bool _schutzIntern;
        private volatile EscStand? _escStand;
        private volatile LinuxAnordnung? _bildschirmlage;
        private sealed record SchutzZiel(Meldung Meldung, bool System);
        private sealed record EscStand(string? Kennung, bool Bereit, long Zaehler);

        /// <summary>
        /// Starts three workers that run only while a session is visible: an Esc watcher, a screen
        /// layout reader every 2 s and a writer of the protection finding about every 400 ms.
        /// </summary>
        private void StarteSchutzUi()
        {
            StarteSchutzarbeit(async ct =>
            {
                string? escKennung = null;
                var untenVorher = false;
                long escZaehler = 0;
                // Counts Esc presses as transitions from up to down, and only for the protection
                // session being watched.
                using var esc = new LokalesEsc(false, unten =>
                {
                    if (_schutzZiel?.Meldung.Schutz?.Kennung != escKennung) return;
                    if (unten && !untenVorher) escZaehler++;
                    untenVorher = unten;
                });
                while (!ct.IsCancellationRequested)
                {
                    if (_schutzZiel?.Meldung.Stand is null)
                    {
                        esc.Dispose();
                        _escStand = null;
                        escKennung = null;
                        untenVorher = false;
                        escZaehler = 0;
                    }
                    await _sitzungswecker.WarteAsync(ct);
                    var ziel = _schutzZiel;
                    if (ziel?.Meldung.Stand is not null)
                    {
                        // A new protection session restarts the Esc source and its counter.
                        if (escKennung != ziel.Meldung.Schutz?.Kennung) { esc.Dispose(); escKennung = ziel.Meldung.Schutz?.Kennung; untenVorher = false; escZaehler = 0; }
                        esc.Pruefe();
                        _escStand = new EscStand(escKennung, esc.Bereit, escZaehler);
                    }
                    await Task.Delay(50, ct);
                }
            });
            StarteSchutzarbeit(async ct =>
            {
                while (!ct.IsCancellationRequested)
                {
                    await _sitzungswecker.WarteAsync(ct);
                    // Screen layout is refreshed every 2 s while a session is shown and cleared
                    // otherwise.
                    _bildschirmlage = _schutzZiel?.Meldung.Stand is null ? null : await LinuxDesktoplage.LiesAsync();
                    await Task.Delay(2000, ct);
                }
            });
            StarteSchutzarbeit(async ct =>
            {
                while (!ct.IsCancellationRequested)
                {
                    await _sitzungswecker.WarteAsync(ct);
                    await Task.Delay(400, ct);
                    var ziel = _schutzZiel;
                    // Findings are written only for a shown session with a non-empty protection
                    // id.
                    if (ziel?.Meldung.Schutz is { Kennung.Length: > 0 } stand && ziel.Meldung.Stand is not null)
                    {
                        var fenster = Array.Empty<string>();
                        var bereit = false;
                        try
                        {
                            // A detection failure leaves an empty list with bereit false, so the
                            // finding reports detection as not working.
                            fenster = BankfensterLinux.Lies();
                            bereit = true;
                        }
                        catch (Exception ex) when (ex is IOException or DllNotFoundException or EntryPointNotFoundException) { }
                        // Written only if the target is unchanged or still the same protection
                        // session, so a finding for an old session is not written after a switch.
                        if (ReferenceEquals(ziel, _schutzZiel) || _schutzZiel?.Meldung.Schutz?.Kennung == stand.Kennung)
                        {
                            var halten = _haltdruck;
                            var esc = _escStand;
                            var escBereit = esc?.Kennung == stand.Kennung;
                            // The hold id is sent only when the hold press belongs to this
                            // session; with no hold the revision is -1 and the duration 0,
                            // otherwise the duration is milliseconds since the press began, from
                            // TickCount64.
                            var befund = new Schutzbefund(Guid.NewGuid().ToString("N"), stand.Kennung, DateTime.UtcNow, fenster, bereit,
                                escBereit && esc!.Bereit, escBereit ? esc!.Zaehler : 0, halten?.Kennung == stand.Kennung ? halten.Id : null,
                                halten?.Revision ?? -1, halten is null ? 0 : Environment.TickCount64 - halten.Beginn, _bildschirmlage);
                            try
                            {
                                SchreibeAtomar(Schutzdatei(ziel.System), befund,
                                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Runs a worker on the thread pool and ends quietly once shutdown cancels it.
        /// </summary>
        private void StarteSchutzarbeit(Func<CancellationToken, Task> arbeit)
        {
            _ = Task.Run(async () =>
            {
                try { await arbeit(_schildEnde.Token); } catch (OperationCanceledException) when (_schildEnde.IsCancellationRequested) { }
            });
        }

        /// <summary>
        /// Shows the topmost protection prompt while the session's protection state is locked and
        /// closes it otherwise; the prompt is rebuilt only when that state changes or the window is
        /// no longer visible.
        /// </summary>
        private void AktualisiereSchutzUi(Meldung? meldung, bool system)
        {
            // A change of protection session ends any running hold press.
            if (_schutzZiel?.Meldung.Schutz?.Kennung != meldung?.Schutz?.Kennung) _haltdruck = null;
            _schutzZiel = meldung is null ? null : new SchutzZiel(meldung, system);
            var stand = meldung?.Schutz;
            if (meldung?.Stand is null || stand?.Gesperrt != true) { SchliesseSchutz(); return; }
            if (_schutzAnzeige == stand && _schutzFrage?.IsVisible == true) return;
            SchliesseSchutz();
            _schutzAnzeige = stand;
            var inhalt = new StackPanel { Margin = new Thickness(22), Spacing = 14 };
            // At most four helper names go into the question.
            var namen = string.Join(", ", meldung.Stand.Helfer.Select(static h => h.Name).Take(4));
            inhalt.Children.Add(new TextBlock
            {
                Text = Hostsprache.Text("H.Schutz.Frage", namen),
                FontSize = 21, FontWeight = FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
            inhalt.Children.Add(new TextBlock
            {
                Text = T(stand.Bereit ? "H.Schutz.Info" : "H.Schutz.ErkennungFehlt"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
            if (!stand.EscBereit)
                inhalt.Children.Add(new TextBlock { Text = T("H.Schutz.EscFehlt"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            // Yes is a hold button with no Click action: holding it sets _haltdruck, which the
            // finding writer in StarteSchutzUi reports with its elapsed time. It is disabled while
            // detection is not ready.
            var ja = new Button
            {
                Content = new TextBlock { Text = T("H.Schutz.Ja"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                MinHeight = 44, HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = stand.Bereit
            };
            inhalt.Children.Add(ja);
            var beenden = new Button { Content = T("H.Schild.Beenden"), MinHeight = 44, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Ending the session cancels any hold and sends an emergency stop request.
            beenden.Click += (_, _) => { _haltdruck = null; Fordere("notbremse", null); };
            inhalt.Children.Add(beenden);
            var familie = new Button
            {
                Content = new TextBlock
                {
                    Text = DesktopSchutzengeltexte.T("senden"),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                },
                MinHeight = 44,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var rueckmeldung = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            // Sends the alarm without blocking the UI; the result is shown only if the same prompt
            // is still open for the same state.
            familie.Click += async (_, _) =>
            {
                var ausloeser = _schutzFrage;
                familie.IsEnabled = false;
                var text = await AlarmSendenAsync(system, meldung.Stand.Kennung);
                if (_schutzAnzeige != stand || !ReferenceEquals(_schutzFrage, ausloeser)) return;
                rueckmeldung.Text = DesktopSchutzengeltexte.T(text);
                familie.IsEnabled = true;
            };
            inhalt.Children.Add(familie);
            inhalt.Children.Add(rueckmeldung);

            var fenster = new Window
            {
                Title = T("H.Schutz.Titel"), Width = 460, MaxHeight = 620, SizeToContent = SizeToContent.Height,
                CanResize = false, Topmost = true, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = new ScrollViewer { Content = inhalt }
            };
            _schutzFrage = fenster;
            // A hold starts only if the button is enabled, the prompt is active and no hold is
            // running, so repeated key-down events while holding do not restart the elapsed time.
            void HaltenAus() { if (ja.IsEnabled && fenster.IsActive && _haltdruck is null) _haltdruck = new(stand.Kennung, stand.Revision, Guid.NewGuid().ToString("N"), Environment.TickCount64); }
            // A left press captures the pointer so the release still arrives when it happens
            // outside; handling in the tunnel phase keeps the button's own press handling out.
            ja.AddHandler(InputElement.PointerPressedEvent, (_, e) => { if (!e.GetCurrentPoint(ja).Properties.IsLeftButtonPressed) return; ja.Focus(); e.Pointer.Capture(ja); HaltenAus(); e.Handled = true; }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            ja.AddHandler(InputElement.PointerReleasedEvent, (_, e) => { _haltdruck = null; e.Pointer.Capture(null); e.Handled = true; }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            // Losing capture, leaving the button area, losing focus or the prompt being
            // deactivated all end the hold.
            ja.PointerCaptureLost += (_, _) => _haltdruck = null;
            ja.PointerMoved += (_, e) => { if (!new Rect(ja.Bounds.Size).Contains(e.GetPosition(ja))) _haltdruck = null; };
            ja.AddHandler(InputElement.KeyDownEvent, (_, e) => { if (e.Key == Key.Space) { HaltenAus(); e.Handled = true; } }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            ja.AddHandler(InputElement.KeyUpEvent, (_, e) => { if (e.Key == Key.Space) { _haltdruck = null; e.Handled = true; } }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            ja.LostFocus += (_, _) => _haltdruck = null;
            fenster.Deactivated += (_, _) => _haltdruck = null;
            // A close by the user is cancelled and turned into an emergency stop; only
            // SchliesseSchutz closes it, signalled by _schutzIntern.
            fenster.Closing += (_, e) => { if (!_schutzIntern) { _haltdruck = null; e.Cancel = true; Fordere("notbremse", null); } };
            fenster.Show();
        }
        /// <summary>
        /// Written on the UI thread and read by the finding writer, hence volatile.
        /// </summary>
        private volatile Haltedruck? _haltdruck;
        private sealed record Haltedruck(string Kennung, long Revision, string Id, long Beginn);
        /// <summary>
        /// Clears the hold and the shown state and closes the prompt with _schutzIntern set, so its
        /// Closing handler lets the close through.
        /// </summary>
        private void SchliesseSchutz()
        {
            _haltdruck = null;
            _schutzAnzeige = null;
            _schutzIntern = true;
            try { _schutzFrage?.Close(); _schutzFrage = null; }
            finally { _schutzIntern = false; }
        }

        /// <summary>
        /// When no fresh session exists at startup, builds a badge with placeholder content without
        /// showing it, lays it out, renders it into a bitmap and closes it again.
        /// </summary>
        private void BereiteSchildVor()
        {
            if (!VorbereitungNoetig(VersucheLesen<Meldung>(Sitzungsdatei(true)), VersucheLesen<Meldung>(Sitzungsdatei(false)), DateTime.UtcNow))
                return;
            var stand = new Schildstand("vorbereitung", [new Schildkontakt("elvavik", null)], false);
            var fenster = Baue(null, stand, false);
            try
            {
                fenster.Arrange(new Rect(0, 0, fenster.Width, fenster.Height));
                using var bild = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(fenster.Width), (int)Math.Ceiling(fenster.Height)));
                bild.Render(fenster);
            }
            finally { fenster.Close(); }
        }

        /// <summary>
        /// Needed only when neither the system nor the user session file holds a fresh session.
        /// </summary>
        internal static bool VorbereitungNoetig(Meldung? system, Meldung? benutzer, DateTime jetzt) =>
            !FrischeSitzung(system, jetzt) && !FrischeSitzung(benutzer, jetzt);

        /// <summary>
        /// Example: written 5 s ago counts as fresh, 6 s ago does not; a stamp more than 1 s in the
        /// future does not either.
        /// </summary>
        private static bool FrischeSitzung(Meldung? meldung, DateTime jetzt) =>
            meldung?.Stand is not null && jetzt - meldung.ZeitpunktUtc < TimeSpan.FromSeconds(6) && meldung.ZeitpunktUtc <= jetzt.AddSeconds(1);

        /// <summary>
        /// Applies one snapshot on the UI thread: updates the protection prompt, detects a new
        /// session, settles a pending request from its answer or the 8 s timeout, updates the chat,
        /// and rebuilds the badges when anything shown has changed.
        /// </summary>
        private void Pruefe(UiDaten daten)
        {
            var m = daten.Meldung;
            var system = daten.System;
            var stand = m?.Stand;
            AktualisiereSchutzUi(m, system);
            // Eine neue Kennung oder der andere Ordner ist eine andere Sitzung.
            var sitzungNeu = stand?.Kennung != _stand?.Kennung || system != _system;
            var neu = sitzungNeu || !SchildFensterhilfe.GleicherStand(stand, _stand);
            // A new session drops shrink states, the error text and any pending request.
            if (sitzungNeu) { _klein.Clear(); _fehler = null; _anfrage = null; _kleinZiel = null; }
            _stand = stand;
            _system = system;

            var meinBeleg = _lebensfehler;
            // A failed proof write for this very session shows the disconnect error once, while no
            // other error is shown.
            if (stand is not null && meinBeleg?.Kennung == stand.Kennung && meinBeleg.System == system && _fehler is null)
            {
                _fehler = Trennfehler();
                neu = true;
            }
            if (_anfrage is not null)
            {
                try
                {
                    var antwort = daten.Antwort;
                    if (antwort?.Id == _anfrage)
                    {
                        // A finished shrink request marks that screen small; a refused shrink
                        // shows the on-site hint, a refused disconnect the disconnect error.
                        if (antwort.Erledigt && _kleinZiel is not null) _klein.Add(_kleinZiel);
                        else if (!antwort.Erledigt) _fehler = _kleinZiel is not null ? T("H.Schild.NurVorOrt") : Trennfehler();
                        _anfrage = null;
                        _kleinZiel = null;
                        neu = true;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
                // Without a matching answer after 8 s the request counts as failed.
                if (_anfrage is not null && DateTime.UtcNow - _angefragt > TimeSpan.FromSeconds(8))
                {
                    _fehler = Trennfehler();
                    _anfrage = null;
                    _kleinZiel = null;
                    neu = true;
                }
            }
            var monitore = Monitorstand();
            PruefeChat(daten.Chat, daten.Chatzeit);
            // Rebuilds when content changed, when screens, language or theme changed, or when a
            // badge is missing or hidden while a session runs.
            if (neu || monitore != _monitore || _sprache != Hostsprache.Aktuell ||
                _dunkel != (ActualThemeVariant == ThemeVariant.Dark) || (stand is not null && (_schilder.Count == 0 || _schilder.Any(static s => !s.IsVisible)))) Neu();
        }

        /// <summary>
        /// Formats the disconnect error with all helper names joined by commas.
        /// </summary>
        private string Trennfehler()
        {
            var namen = string.Join(", ", _stand?.Helfer.Select(static h => h.Name) ?? []);
            return string.Format(T("H.Ballon.TrennenFehler"), namen);
        }

        /// <summary>
        /// Example: two screens give two WorkingArea/Scaling entries joined by a semicolon; with no
        /// badge the result is empty.
        /// </summary>
        private string Monitorstand()
        {
            var fenster = _schilder.FirstOrDefault();
            return fenster is null
                ? ""
                : string.Join(";", fenster.Screens.All.Select(static s => $"{s.WorkingArea}/{s.Scaling}"));
        }

        private bool _sichtprobeAusstehend;
        private long _sichtprobeGeneration;

        /// <summary>
        /// Closes and rebuilds all badges; invalidates the proof and any running probe first.
        /// </summary>
        private void Neu()
        {
            _sichtbeleg.Verwerfe();
            _sichtprobeGeneration++;
            _sichtprobeAusstehend = false;
            // Ein Schild pro Bildschirm.
            var neu = _schilder.Count == 0;
            // With no badge a temporary window is created only to read the screen list and is
            // closed right away.
            var vorlage = _schilder.FirstOrDefault() ?? new Window();
            var schirme = vorlage.Screens.All.ToArray();
            if (neu) vorlage.Close();
            _intern = true;
            try
            {
                foreach (var alt in _schilder) alt.Close();
                _schilder.Clear();
                _dunkel = ActualThemeVariant == ThemeVariant.Dark;
                _sprache = Hostsprache.Aktuell;
                // Example: two screens give two badges; with no screens one badge is built with a
                // null screen and placed on the root area.
                if (_stand is not null)
                    foreach (var schirm in schirme.Length != 0 ? schirme : [null])
                        _schilder.Add(Baue(schirm, _stand));
                _monitore = Monitorstand();
            }
            finally { _intern = false; }
            if (_schilder.Count > 0)
            {
                var generation = _sichtprobeGeneration;
                // The probe is posted at Loaded priority, after layout, and skipped if another
                // rebuild happened meanwhile.
                Dispatcher.UIThread.Post(() => { if (generation == _sichtprobeGeneration) BestaetigeSichtbarkeit(); }, DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Builds one badge for a screen, or the small badge if that screen is shrunk and no
        /// restart is pending, measures it and shows it unless zeigen is false.
        /// </summary>
        private Window Baue(Screen? schirm, Schildstand stand, bool zeigen = true)
        {
            MesseStart(zeigen ? "schild-bau-start" : "vorbereitung-start");
            var p = Schildgestaltung.Farben(_dunkel);
            var monitor = schirm?.Bounds.ToString() ?? "";
            // The key is the screen bounds text, with an empty string for no screen; a pending
            // restart forces the full badge.
            var klein = _klein.Contains(monitor) && !stand.Neustart;
            if (klein) return BaueKlein(schirm, p, monitor);
            // Width is 288 or the screen's working width in logical units minus 24, whichever is
            // smaller. Example: 1280 px at scale 2 is 640, so 288.
            var breite = Math.Min(288.0, schirm is null ? 288.0 : schirm.WorkingArea.Width / schirm.Scaling - 24);

            var kleinKnopf = new Button
            {
                Content = klein ? "+" : "−", Background = Brushes.Transparent, Foreground = Brushes.White,
                BorderThickness = new Thickness(0), Width = 32, Height = 28, Margin = new Thickness(0, 4, 8, 4),
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            ToolTip.SetTip(kleinKnopf, T(klein ? "H.Schild.Zurueck" : "H.Schild.Verkleinern"));
            AutomationProperties.SetName(kleinKnopf, T(klein ? "H.Schild.Zurueck" : "H.Schild.Verkleinern"));
            kleinKnopf.Click += (_, _) =>
            {
                if (klein) { _klein.Remove(monitor); Neu(); return; }
                // The shrink is not applied locally; a klein request goes to the service and the
                // answer in Pruefe marks the screen.
                Fordere("klein", monitor);
            };
            Grid.SetColumn(kleinKnopf, 1);
            var kopf = new Grid
            {
                Background = Pinsel(p.Kopf), Height = 36, ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new Image
                    {
                        Source = _logo.Value, Width = 126, Height = 20,
                        HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(14, 8)
                    },
                    kleinKnopf
                }
            };

            var f = new StackPanel { Margin = new Thickness(14, 9, 14, 0), Spacing = 6 };
            if (!klein)
            {
                var namenszeile = new Grid { ColumnDefinitions = new ColumnDefinitions("16,*") };
                namenszeile.Children.Add(new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 9, Height = 9, Fill = Pinsel(p.Gruen), HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center
                });
                var titel = Textzeile(T("H.Schild.Titel"), 12, false, p.Schrift);
                Grid.SetColumn(titel, 1);
                namenszeile.Children.Add(titel);
                f.Children.Add(namenszeile);
            }
            var namen = new Grid { ColumnDefinitions = new ColumnDefinitions("*,50") };
            var helfer = new StackPanel { Spacing = 4 };
            foreach (var kontakt in stand.Helfer)
            {
                helfer.Children.Add(Textzeile(kontakt.Name, klein ? 13 : 18, true, p.Schrift));
                if (!klein) helfer.Children.Add(Textzeile(kontakt.Rueckruf ?? T("H.Schild.OhneRueckruf"),
                    kontakt.Rueckruf is null ? 12 : 18, kontakt.Rueckruf is not null, p.Akzent));
            }
            if (!klein)
            {
                var warnung = Textzeile(T("H.Schild.Warnung"), 12, false, p.Schrift);
                warnung.Margin = new Thickness(0, 4, 0, 0);
                helfer.Children.Add(warnung);
            }
            namen.Children.Add(helfer);
            var gruen = Color.Parse(p.Gruen);
            var schildsymbol = new Grid
            {
                Width = 40, Height = 40, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Avalonia.Controls.Shapes.Path
                    {
                        Data = Geometry.Parse("M12,1.6 L21,4.8 L21,11 C21,16.4 17.2,20.7 12,22.4 C6.8,20.7 3,16.4 3,11 L3,4.8 Z"),
                        Fill = new SolidColorBrush(Color.FromArgb(31, gruen.R, gruen.G, gruen.B)), Stroke = Pinsel(p.Gruen),
                        StrokeThickness = 1.3, Stretch = Stretch.Uniform
                    },
                    new Avalonia.Controls.Shapes.Path
                    {
                        Data = Geometry.Parse("M7.6,11.9 L10.7,15 L16.5,9.2"), Stroke = Pinsel(p.Gruen), StrokeThickness = 2.2,
                        StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, Stretch = Stretch.Uniform,
                        Width = 18.18181818181818, Height = 18.18181818181818, HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
            Grid.SetColumn(schildsymbol, 1);
            namen.Children.Add(schildsymbol);
            f.Children.Add(namen);

            var fuss = new StackPanel { Margin = new Thickness(14, 9, 14, 14), Spacing = 6 };
            if (_stand?.Neustart == true) fuss.Children.Add(Textzeile(Hostsprache.Schutztext("neustart-hinweis"), 12, true, p.Gefahr));
            if (_fehler is not null) fuss.Children.Add(Textzeile(_fehler, 12, false, p.Gefahr));
            // Disabled while a disconnect request is pending and shown with an ellipsis; a pending
            // shrink request does not block it.
            var beendenK = new Button
            {
                Content = T("H.Schild.Beenden") + (_anfrage is not null && _kleinZiel is null ? " …" : ""),
                Background = Pinsel(p.Gefahr), Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeight.Bold,
                BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(6), MinHeight = 36,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
                IsEnabled = _anfrage is null || _kleinZiel is not null
            };
            beendenK.Click += (_, _) => Fordere("trennen", null);
            fuss.Children.Add(beendenK);
            var chatK = new Button { Content = T("H.Chat.Fenstertitel"), MinHeight = 32, HorizontalAlignment = HorizontalAlignment.Stretch };
            chatK.Click += (_, _) => OeffneChat();
            fuss.Children.Add(chatK);

            var wurzel = schirm is null ? SchildFensterhilfe.Wurzelflaeche() : null;
            // Height limit is the working height in logical units minus 24; without a screen it is
            // 600 or the root area height minus 24, whichever is smaller.
            var hoeheMax = schirm is null
                ? (wurzel is { } w ? Math.Min(600, w.Height - 24) : 600)
                : schirm.WorkingArea.Height / schirm.Scaling - 24;

            // f kann höher werden als der Schild; ohne Rollfläche würde der Rahmen den Knopf abschneiden.
            var hauptbereich = new DockPanel { MaxHeight = hoeheMax };
            DockPanel.SetDock(kopf, Dock.Top);
            hauptbereich.Children.Add(kopf);
            DockPanel.SetDock(fuss, Dock.Bottom);
            hauptbereich.Children.Add(fuss);
            hauptbereich.Children.Add(new ScrollViewer { Content = f, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

            var fenster = new Window
            {
                Width = breite, SizeToContent = SchildFensterhilfe.Groessenmodus(schirm is not null, SizeToContent.Height),
                MaxHeight = hoeheMax, CanResize = false, Topmost = true, ShowInTaskbar = false, ShowActivated = false,
                WindowDecorations = WindowDecorations.None, Title = T("H.Schild.Sicher"), Content = new Border
                {
                    Background = Pinsel(p.Flaeche), CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = hauptbereich
                }
            };
            // The window background is also set through SchildFensterhilfe so the rounded border
            // shows on the same surface colour.
            SchildFensterhilfe.Hintergrund(fenster, Pinsel(p.Flaeche));

            MesseStart("schrift-layout-start");
            SchildFensterhilfe.Messe(fenster, breite, hoeheMax);
            MesseStart("schrift-layout-fertig");
            // Screen bounds text as the key for the saved position, or standard when there is no
            // screen.
            var lageKey = schirm?.Bounds.ToString() ?? "standard";
            var positioniert = false;
            var sichtbar = false;
            ToolTip.SetTip(kopf, new TextBlock { Text = T("H.Schild.Verschieben"), MaxWidth = 210, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            // Places the badge: after a user move its new spot is kept, otherwise the saved spot
            // for this screen or the bottom-right corner with a 12 px margin; Begrenze then keeps
            // it inside the working area. Example: area right 1920, bottom 1040, scale 1, badge
            // 288 by 300: start 1620, 728. The positioniert flag stops re-entry, since setting
            // Position or the size limits raises PositionChanged or SizeChanged again.
            void Positioniere(bool vomBenutzer = false)
            {
                if (positioniert || (schirm?.WorkingArea ?? wurzel) is not { } flaeche) return;
                var skala = schirm?.Scaling ?? 1.0;
                positioniert = true;
                try
                {
                    var rand = (int)(12 * skala);
                    var start = vomBenutzer
                        ? fenster.Position
                        : _schildlagen.TryGetValue(lageKey, out var gespeichert)
                            ? gespeichert
                            : new PixelPoint(flaeche.Right - (int)(fenster.Bounds.Width * skala) - rand,
                                flaeche.Bottom - (int)(fenster.Bounds.Height * skala) - rand);
                    var ziel = DesktopSchildlage.Begrenze(
                        new(start.X, start.Y, fenster.Bounds.Width * skala, fenster.Bounds.Height * skala),
                        new(flaeche.X, flaeche.Y, flaeche.Width, flaeche.Height));
                    // Nach einer Verschiebung bestimmt der aktuelle Bildschirm die Obergrenze der Fenstergröße.
                    fenster.MaxWidth = Math.Max(1, (flaeche.Width - 2 * rand) / skala);
                    fenster.MaxHeight = Math.Max(1, Math.Min(hoeheMax, (flaeche.Height - 2 * rand) / skala));
                    var pixelziel = new PixelPoint((int)ziel.X, (int)ziel.Y);
                    if (fenster.Position != pixelziel) fenster.Position = pixelziel;
                    PositioniereChat();
                    // At most 16 screen keys are kept; a new key beyond that clears all saved
                    // positions.
                    if (!_schildlagen.ContainsKey(lageKey) && _schildlagen.Count >= 16) _schildlagen.Clear();
                    _schildlagen[lageKey] = pixelziel;
                }
                finally { positioniert = false; }
            }

            // Ziehen außerhalb von Schaltflächen und Eingabefeldern verschiebt das Schild.
            fenster.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(fenster).Properties.IsLeftButtonPressed) return;
                // Walks up from the pressed element; a press inside a button, text box or
                // selectable text keeps its normal behaviour.
                for (Control? main = e.Source as Control; main is not null; main = main.Parent as Control)
                    if (main is Button or TextBox or SelectableTextBlock) return;
                e.Handled = true;
                fenster.BeginMoveDrag(e);
            };
            fenster.Opened += (_, _) =>
            {
                Positioniere();
                sichtbar = true;
                MesseStart("fenster-geoeffnet");
            };
            fenster.SizeChanged += (_, _) => Positioniere();
            // Only moves after the window opened count as moves by the user.
            fenster.PositionChanged += (_, _) => { if (sichtbar) Positioniere(true); };

            // While a session runs a badge cannot be closed from outside; internal rebuilds set
            // _intern to allow it.
            fenster.Closing += (_, e) => e.Cancel = !_intern && _stand is not null;
            if (zeigen)
            {
                fenster.Show();
                MesseStart("fenster-show-fertig");
            }
            return fenster;
        }

        /// <summary>Das verkleinerte Schild: ein Knopf, der das große Schild wiederherstellt.</summary>
        private Window BaueKlein(Screen? schirm, Schildgestaltung.Palette p, string monitor)
        {
            var kopf = new Grid
            {
                Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center, Children =
                {
                    new Avalonia.Controls.Shapes.Path
                    {
                        Data = Geometry.Parse("M12,1.6 L21,4.8 L21,11 C21,16.4 17.2,20.7 12,22.4 C6.8,20.7 3,16.4 3,11 L3,4.8 Z"),
                        Fill = Kleinpinsel(p.Gruen), Stretch = Stretch.Uniform
                    },
                    new Avalonia.Controls.Shapes.Path
                    {
                        Data = Geometry.Parse("M7.6,11.9 L10.7,15 L16.5,9.2"), Stroke = Brushes.White, StrokeThickness = 2.2,
                        StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, Stretch = Stretch.Uniform,
                        Width = 9, Height = 6.5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
            var kasten = new StackPanel
            {
                Orientation = Orientation.Horizontal, Children =
                {
                    kopf,
                    new TextBlock
                    {
                        Text = "elvavik", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 2, 0)
                    }
                }
            };
            // Loslassen des Zeigers stellt das große Schild wieder her.
            var b = new Border
            {
                Background = Kleinpinsel(p.Kopf), CornerRadius = new CornerRadius(18), Padding = new Thickness(10, 7, 14, 7),
                Cursor = new Cursor(StandardCursorType.Hand), Child = kasten
            };
            ToolTip.SetTip(b, T("H.Schild.Zurueck"));
            // Releasing the pointer anywhere on the pill removes the shrink mark for this screen
            // and rebuilds the badges.
            b.PointerReleased += (_, _) =>
            {
                _klein.Remove(monitor);
                Neu();
            };

            var wurzel = schirm is null ? SchildFensterhilfe.Wurzelflaeche() : null;
            var fenster = new Window
            {
                SizeToContent = SchildFensterhilfe.Groessenmodus(schirm is not null, SizeToContent.WidthAndHeight), CanResize = false, Topmost = true,
                ShowInTaskbar = false, ShowActivated = false, WindowDecorations = WindowDecorations.None,
                Title = T("H.Schild.Sicher"), Content = b
            };
            SchildFensterhilfe.Hintergrund(fenster, Kleinpinsel(p.Kopf));
            SchildFensterhilfe.Messe(fenster, 220, 100);
            // Always snaps to the bottom-right corner with an 8 px margin; the small badge keeps
            // no saved position.
            void Eck()
            {
                if ((schirm?.WorkingArea ?? wurzel) is not { } flaeche) return;
                var skala = schirm?.Scaling ?? 1.0;
                var rand = (int)(8 * skala);
                fenster.Position = new PixelPoint(flaeche.Right - (int)(fenster.Bounds.Width * skala) - rand,
                    flaeche.Bottom - (int)(fenster.Bounds.Height * skala) - rand);
            }
            fenster.Opened += (_, _) => Eck();
            fenster.SizeChanged += (_, _) => Eck();
            // Same close rule as the full badge: only internal rebuilds may close it while a
            // session runs.
            fenster.Closing += (_, e) => e.Cancel = !_intern && _stand is not null;
            fenster.Show();
            return fenster;
        }

        /// <summary>
        /// Uses software rendering on X11 and turns off the DBus menu and file picker; popups are
        /// drawn inside their window.
        /// </summary>
        internal static AppBuilder BaueApp() => AppBuilder.Configure<SchildApp>().UsePlatformDetect().WithInterFont().With(new X11PlatformOptions
        { RenderingMode = [X11RenderingMode.Software], UseDBusMenu = false, UseDBusFilePicker = false, OverlayPopups = true });

        /// <summary>
        /// Color.Parse throws for a string it cannot parse, so every colour passed here must be a
        /// valid colour string.
        /// </summary>
        internal static IBrush Hex(string c) => new SolidColorBrush(Color.Parse(c));

        internal static IBrush Pinsel(string hex) => new SolidColorBrush(Color.Parse(hex));

        internal static TextBlock Textzeile(string text, double groesse, bool fett, string farbe) => new()
        {
            Text = text, FontSize = groesse, FontWeight = fett ? FontWeight.Bold : FontWeight.Normal, Foreground = Pinsel(farbe),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        internal static IBrush Kleinpinsel(string hex) => new SolidColorBrush(Color.Parse(hex));
    }
}
