/*
 * Handles file requests from the support side over a message channel. Bearbeite dispatches each
 * incoming message kind: it lists the receive folder, opens it, starts a fetch on a background
 * task, or completes the waits of a running transfer. SendeAsync checks the requested name, sends
 * an offer and waits up to 90 seconds for an accept. It then streams the file as base64 chunks and
 * waits for an acknowledgement after every 16 chunks. _laufendeId, _zusage, _bestaetigung and
 * _abgelehnt are shared between Bearbeite and the sending task, and a semaphore lets only one
 * transfer run at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElvaVik.Transport.WebRtc;

namespace ElvaVik.Probe.MacHost;

/// Der Dateiaustausch auf der Mac-Seite: der Support darf die Liste des Empfangsordners sehen,
/// den Ordner oeffnen lassen und eine Datei holen. Jede Datei muss am Mac zugesagt werden.
public sealed class DateiVersand
{
    /// <summary>
    /// 268435456 bytes is 256 MB, and the size error divides by 1048576 to show 256.
    /// </summary>
    public const long MaxDateigroesse = 268435456L;
    private const int StueckBytes = 12288;
    /// <summary>
    /// 16 chunks of 12288 bytes make 196608 bytes per window, the amount later passed to
    /// takt.Quittiert.
    /// </summary>
    private const int BestaetigungsFenster = 16;

    private static readonly TimeSpan Antwortfrist = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Zusagefrist = TimeSpan.FromSeconds(90);

    /// <summary>
    /// A false return stops SendeAsync without sending any further message.
    /// </summary>
    private readonly Func<object, bool> _sende;
    private readonly Action<string> _melde;
    /// <summary>
    /// Null between transfers, and then Passt accepts any id.
    /// </summary>
    private string? _laufendeId;
    /// <summary>
    /// Written by Bearbeite and read by the send loop, which runs on another thread.
    /// </summary>
    private volatile bool _abgelehnt;
    private TaskCompletionSource<bool>? _zusage;
    private TaskCompletionSource<bool>? _bestaetigung;
    private readonly SemaphoreSlim _einerNachDemAnderen = new SemaphoreSlim(1, 1);
    private readonly CancellationTokenSource _ende = new CancellationTokenSource();

    public DateiVersand(Func<object, bool> sende, Action<string> melde)
    {
        _sende = sende;
        _melde = melde;
    }

    /// <summary>
    /// Returns true for every kind handled here, even when the message is ignored, and false for
    /// any other kind.
    /// </summary>
    public bool Bearbeite(string art, JsonElement w)
    {
        switch (art)
        {
            case "file-list":
                Liste();
                return true;
            case "file-open-folder":
                /// Der Finder oeffnet den Ordner, in dem der Empfang liegt.
                Directory.CreateDirectory(DateiEmpfang.Ordner);
                Plattform.OeffneOrdner(DateiEmpfang.Ordner);
                return true;
            case "file-fetch":
                if (!w.TryGetProperty("name", out var fetchName))
                {
                    return true;
                }
                /// Das Holen geht nebenbei, damit die Nachrichtenverarbeitung nicht wartet.
                var name = fetchName.GetString();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // The task is not awaited, so SendeAsync reports its own failures.
                    Task.Run(() => SendeAsync(name));
                }
                return true;
            case "file-accept":
                if (Passt(w))
                {
                    _zusage?.TrySetResult(true);
                }
                return true;
            case "file-decline":
                if (Passt(w))
                {
                    _abgelehnt = true;
                    _zusage?.TrySetResult(false);
                    _bestaetigung?.TrySetResult(false);
                }
                return true;
            // This kind is not checked with Passt, so any acknowledgement completes the current
            // window wait.
            case "file-ack-down":
                _bestaetigung?.TrySetResult(true);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Completing both sources with false makes any pending WarteAsync return false at once.
    /// </summary>
    public void Beende()
    {
        _ende.Cancel();
        _zusage?.TrySetResult(false);
        _bestaetigung?.TrySetResult(false);
    }

    /// Eine alte Zusage darf keinen neuen Strom eröffnen.
    private bool Passt(JsonElement w)
    {
        // Only a string id that differs from the running transfer's id is rejected. A message
        // without an id, or one that arrives while no transfer runs, passes.
        if (w.TryGetProperty("id", out var i) && i.GetString() is { } id && _laufendeId is { } laufend)
        {
            return id == laufend;
        }
        return true;
    }

    private void Liste()
    {
        var ordner = DateiEmpfang.Ordner;
        try
        {
            Directory.CreateDirectory(ordner);
            /// Versteckte Dateien und halbe Teile bleiben unsichtbar.
            var dateien = new DirectoryInfo(ordner).EnumerateFiles()
                .Where(f => !f.Name.StartsWith('.') && !f.Name.EndsWith(".teil", StringComparison.Ordinal))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => new { name = f.Name, size = f.Length, modified = f.LastWriteTimeUtc })
                .ToArray();
            _sende(new { kind = "file-list-result", ordner, dateien });
        }
        catch (Exception e)
        {
            // On failure the reply still arrives, with an empty list and the exception text.
            _sende(new { kind = "file-list-result", ordner, dateien = Array.Empty<object>(), fehler = e.Message });
        }
    }

    /// Der Ordner bleibt der Ordner: der Name darf nicht hinausfuehren.
    public static string? ZumLesen(string name, string ordner)
    {
        // Backslashes become slashes so GetFileName strips them as separators too, for example
        // "..\\x\\a.txt" gives "a.txt".
        var sauber = Path.GetFileName(name.Replace('\\', '/'));
        // Rejects names made only of dots, such as "." or "..".
        if (sauber.Length == 0 || sauber.Trim('.').Length == 0)
        {
            return null;
        }
        var voll = Path.Combine(ordner, sauber);
        // The file must exist and its resolved parent must equal the folder, with the folder's
        // trailing slash trimmed.
        return File.Exists(voll) && Path.GetDirectoryName(Path.GetFullPath(voll)) == Path.GetFullPath(ordner).TrimEnd('/')
            ? voll : null;
    }

    private async Task SendeAsync(string name)
    {
        /// Immer nur eine Datei auf der Leitung.
        await _einerNachDemAnderen.WaitAsync();
        var id = Guid.NewGuid().ToString("N");
        try
        {
            var voll = ZumLesen(name, DateiEmpfang.Ordner);
            var info = voll is null ? null : new FileInfo(voll);
            // Checked in order: missing, empty, then over 256 MB.
            var fehler = info is null ? "Datei nicht gefunden"
                : info.Length <= 0 ? "Die Datei ist leer (0 Byte)."
                : info.Length > MaxDateigroesse ? $"Die Datei ist größer als {MaxDateigroesse / 1048576} MB."
                : null;
            if (fehler is not null)
            {
                _sende(new { kind = "file-result", dir = "down", id, name, ok = false, text = fehler });
                return;
            }

            // Id and accept source are set before the offer goes out, so a fast accept is matched
            // and not lost.
            _laufendeId = id;
            _abgelehnt = false;
            _zusage = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!_sende(new { kind = "file-offer", id, name = info!.Name, size = info.Length }))
            {
                // The semaphore is still released in finally.
                return;
            }
            // False on decline, on 90 seconds without an answer, or after Beende.
            if (!await WarteAsync(_zusage, Zusagefrist))
            {
                return; // Ablehnung oder keine Antwort.
            }

            await using var strom = info.OpenRead();
            var puffer = new byte[StueckBytes];
            var seitBestaetigung = 0;
            var takt = new Sendetakt();
            // A decline ends the loop without an end message.
            while (!_abgelehnt)
            {
                var gelesen = await strom.ReadAsync(puffer, _ende.Token);
                if (gelesen == 0)
                {
                    _sende(new { kind = "file-end-down", id, name = info.Name, size = info.Length });
                    _melde($"Datei an den Support gesendet ({info.Length} Bytes)");
                    return;
                }
                /// Der Sendetakt gibt vor, wie lange vor dem naechsten Stueck gewartet wird.
                var pause = takt.Wartezeit(gelesen);
                if (pause > TimeSpan.Zero)
                {
                    await Task.Delay(pause, _ende.Token);
                }
                // True for the 16th chunk of a window, when seitBestaetigung is 15. The source is
                // created before that chunk is sent, so an acknowledgement that arrives quickly is
                // caught.
                var amWinkel = seitBestaetigung + 1 >= BestaetigungsFenster;
                if (amWinkel)
                {
                    /// Das letzte Stueck eines Fensters wartet auf eine Bestaetigung des Supports.
                    _bestaetigung = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                }
                if (!_sende(new { kind = "file-chunk-down", id, data = Convert.ToBase64String(puffer, 0, gelesen) }))
                {
                    return;
                }
                if (++seitBestaetigung >= BestaetigungsFenster)
                {
                    seitBestaetigung = 0;
                    takt.FensterGesendet();
                    // A missing acknowledgement aborts the transfer. After a decline the code
                    // falls through, and the loop then exits on _abgelehnt.
                    if (_bestaetigung is { } w && !await WarteAsync(w, Antwortfrist) && !_abgelehnt)
                    {
                        // Keine Bestaetigung: der Versand bricht ab.
                        return;
                    }
                    takt.Quittiert(196608L);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Schliessen oder Trennen: kein Bericht.
        }
        catch (Exception e)
        {
            _melde("Datei nicht gesendet: " + e.Message);
            // The failure report carries the same id as the offer.
            _sende(new { kind = "file-end-down", id, ok = false, text = e.Message });
        }
        finally
        {
            // Clearing the id lets Passt accept messages again without an id match.
            _laufendeId = null;
            _einerNachDemAnderen.Release();
        }
    }

    private async Task<bool> WarteAsync(TaskCompletionSource<bool> warten, TimeSpan frist)
    {
        try
        {
            // True only if the awaited source finishes first with true. If Beende cancels the
            // delay, WhenAny returns the delay task and the result is false.
            return await Task.WhenAny(warten.Task, Task.Delay(frist, _ende.Token)) == warten.Task && await warten.Task;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
