/*
 * Carries files to and from a peer over a JSON message channel. Outgoing messages go through the
 * send delegate, and incoming ones must be fed to Bearbeite, which completes whatever operation is
 * waiting. SendeAsync uploads in base64 chunks, with resume and a credit window driven by
 * file-ready and file-ack. HoleAsync downloads through an Empfang that writes chunks and
 * acknowledges them, and ListeAsync requests a directory listing. Uploads and downloads each have
 * their own semaphore, so one of each can run at once, and every message is dropped once the
 * session token is cancelled.
 */
using System.Text.Json;

namespace ElvaVik.Probe.Kern
{
    public sealed class Dateiweg
    {
        /// <summary>
        /// Upper limit for one upload, 268435456 bytes; SendeAsync refuses larger sizes before
        /// contacting the peer.
        /// </summary>
        public const long MaxBytes = 256L * 1024 * 1024;
        /// <summary>
        /// Bytes read per chunk; each chunk travels as one base64 file-chunk message.
        /// </summary>
        private const int StueckBytes = 12288;
        /// <summary>
        /// Chunks per window. The sender closes a window after 16 chunks (16 × 12288 = 196608
        /// bytes), and the receiver sends file-ack-down after every 16 chunks.
        /// </summary>
        private const int Fenster = 16;
        /// <summary>
        /// Number of windows the sender may push before it must wait for one credit; with 4, the
        /// first wait comes after 64 chunks.
        /// </summary>
        private const int FensterUnterwegs = 4;

        /// <summary>
        /// Shared limit for every wait on the peer: a credit, an upload result, a listing, or
        /// silence during a download.
        /// </summary>
        private static readonly TimeSpan Antwortfrist = TimeSpan.FromSeconds(30);

        private readonly Action<string> _sende;
        private readonly CancellationToken _sitzungsende;
        /// <summary>
        /// Completed by file-result for the running upload. It is null outside an upload, so late
        /// results are dropped.
        /// </summary>
        private TaskCompletionSource<(bool, string)>? _ergebnis;
        /// <summary>
        /// Set by a failing file-result and read by the upload loop between chunks.
        /// </summary>
        private volatile bool _abgesagt;
        /// <summary>
        /// Resume offset from the last file-ready; it is 0 when the offset is absent or not an
        /// integer.
        /// </summary>
        private long _bereitAb;
        private TaskCompletionSource<IReadOnlyList<Eintrag>>? _liste;
        /// <summary>
        /// Active download receiver; offers and chunks are ignored while it is null.
        /// </summary>
        private Empfang? _empfang;

        /// <summary>
        /// Offset where the last upload resumed; 0 when it started from the beginning.
        /// </summary>
        public long Fortgesetzt { get; private set; }

        /// <summary>
        /// _hinauf and _herunter each admit one transfer at a time. _quittungen counts credits
        /// released by file-ready, file-ack and a failing file-result.
        /// </summary>
        private readonly SemaphoreSlim _hinauf = new(1, 1);
        private readonly SemaphoreSlim _herunter = new(1, 1);
        /// <summary>
        /// Replaced at each upload start, so permits left over from an earlier transfer are not
        /// counted.
        /// </summary>
        private SemaphoreSlim _quittungen = new(0);

        public Dateiweg(Action<string> sende, CancellationToken sitzungsende = default)
        {
            _sende = sende;
            _sitzungsende = sitzungsende;
        }

        public sealed record Eintrag(string Name, long Groesse, DateTime Geaendert);

        /// <summary>
        /// Returns false only when the kind lacks the file- prefix, so the caller can route it
        /// elsewhere. Any file- message, including unknown kinds or unparsable JSON, is consumed
        /// and yields true.
        /// </summary>
        public bool Bearbeite(string art, string roh)
        {
            if (!art.StartsWith("file-", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                using JsonDocument dokument = JsonDocument.Parse(roh);
                JsonElement wurzel = dokument.RootElement;
                switch (art)
                {
                    case "file-ready":
                        {
                            // The permit released here satisfies the wait right after file-begin.
                            _bereitAb = wurzel.TryGetProperty("offset", out JsonElement offset) && offset.TryGetInt64(out long ab) ? ab : 0;
                            _quittungen.Release();
                            break;
                        }
                    case "file-ack":
                        _quittungen.Release();
                        break;
                    case "file-result":
                        {
                            // Only a JSON true counts as success; a missing or non-boolean ok
                            // means failure.
                            bool ok = wurzel.TryGetProperty("ok", out JsonElement okWert) && okWert.ValueKind == JsonValueKind.True;
                            string text = Text(wurzel, "text");
                            // A result with dir set to down fails the download receiver instead of
                            // the upload result.
                            if (Text(wurzel, "dir") == "down")
                            {
                                _empfang?.Scheitere(text.Length > 0 ? text : "Datei nicht verfügbar");
                                break;
                            }

                            // A refusal also releases a permit, so an upload blocked in WarteAsync
                            // wakes and stops at its next check of _abgesagt instead of waiting
                            // for the timeout.
                            if (!ok)
                            {
                                _abgesagt = true;
                                _quittungen.Release();
                            }

                            _ergebnis?.TrySetResult((ok, text));
                            break;
                        }
                    case "file-list-result":
                        {
                            List<Eintrag> eintraege = new();
                            if (wurzel.TryGetProperty("dateien", out JsonElement dateien) && dateien.ValueKind == JsonValueKind.Array)
                            {
                                foreach (JsonElement datei in dateien.EnumerateArray())
                                {
                                    // A missing or malformed size or modified value falls back to
                                    // 0 or the default DateTime; a missing name becomes an empty
                                    // string.
                                    long groesse = datei.TryGetProperty("size", out JsonElement size) && size.TryGetInt64(out long wert) ? wert : 0;
                                    DateTime geaendert = datei.TryGetProperty("modified", out JsonElement modified) && modified.TryGetDateTime(out DateTime zeit)
                                        ? zeit
                                        : default;
                                    eintraege.Add(new Eintrag(Text(datei, "name"), groesse, geaendert));
                                }
                            }

                            _liste?.TrySetResult(eintraege);
                            break;
                        }
                    case "file-offer":
                        {
                            // Read once into a local, so the null check and the call use the same
                            // receiver.
                            Empfang? empfang = _empfang;
                            if (empfang == null)
                            {
                                break;
                            }

                            // A missing size becomes 0, which makes Ende accept any byte count.
                            empfang.Angebot(Text(wurzel, "id"), wurzel.TryGetProperty("size", out JsonElement size) && size.TryGetInt64(out long groesse) ? groesse : 0);
                            break;
                        }
                    case "file-chunk-down":
                        _empfang?.Stueck(Text(wurzel, "data"));
                        break;
                    case "file-end-down":
                        {
                            // Only an explicit ok of false fails the download; an absent ok counts
                            // as a normal end, which Ende still checks against the offered size.
                            if (wurzel.TryGetProperty("ok", out JsonElement okWert) && okWert.ValueKind == JsonValueKind.False)
                            {
                                _empfang?.Scheitere(Text(wurzel, "text"));
                            }
                            else
                            {
                                _empfang?.Ende();
                            }

                            break;
                        }
                }
            }
            catch (JsonException)
            {
            }

            return true;
        }

        private static string Text(JsonElement element, string name)
        {
            // Returns an empty string unless the element is an object whose named property is a
            // JSON string.
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out JsonElement wert) || wert.ValueKind != JsonValueKind.String)
            {
                return "";
            }

            return wert.GetString() ?? "";
        }

        private void Sende(object nachricht)
        {
            // Once the session has ended, messages are silently dropped, so callers finish through
            // their own timeouts or cancellation.
            if (!_sitzungsende.IsCancellationRequested)
            {
                _sende(JsonSerializer.Serialize(nachricht));
            }
        }

        /// <summary>
        /// Reports peer refusal, timeouts and cancellation as (false, text) instead of throwing, as
        /// long as the upload slot is held.
        /// </summary>
        public async Task<(bool, string)> SendeAsync(string name, Stream strom, long groesse, IProgress<double>? fortschritt = null, CancellationToken abbruch = default)
        {
            using CancellationTokenSource lauf = CancellationTokenSource.CreateLinkedTokenSource(abbruch, _sitzungsende);
            abbruch = lauf.Token;
            // Cancellation here, or while waiting for _hinauf, throws OperationCanceledException
            // to the caller, because the catch below only covers the body after the slot is taken.
            abbruch.ThrowIfCancellationRequested();

            // Zero or negative sizes are refused before anything is sent.
            if (groesse <= 0)
            {
                return (false, "Die Datei ist leer.");
            }

            if (groesse > MaxBytes)
            {
                return (false, $"Die Datei ist größer als {MaxBytes / 1024 / 1024} MB.");
            }

            await _hinauf.WaitAsync(abbruch);
            try
            {
                _quittungen = new SemaphoreSlim(0);
                _ergebnis = new TaskCompletionSource<(bool, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
                _abgesagt = false;
                _bereitAb = 0;

                // Setting resume to true lets the peer answer file-ready with an offset to
                // continue from.
                Sende(new { kind = "file-begin", name, size = groesse, resume = true });
                // Waits for file-ready. A timeout, or a refusal that set _abgesagt, ends the
                // upload here, preferring the peer's own text if its file-result arrives within
                // 500 ms.
                if (!await WarteAsync(abbruch) || _abgesagt)
                {
                    return await ErgebnisOderAsync("Der Zielrechner hat die Datei nicht angenommen.");
                }

                byte[] puffer = new byte[StueckBytes];
                long gesendet = 0;
                // An offset of 0, or one above the size, restarts; one equal to the size sends only file-end.
                if (_bereitAb > 0 && _bereitAb <= groesse)
                {
                    if (strom.CanSeek)
                    {
                        strom.Seek(_bereitAb, SeekOrigin.Begin);
                    }
                    else
                    {
                        // Unseekable streams are skipped forward by reading and discarding. An
                        // offset of 30000 reads 12288, 12288 and then 5424 bytes; a stream that
                        // ends early stops the skip.
                        long rest = _bereitAb;
                        while (rest > 0)
                        {
                            int gelesen = await strom.ReadAsync(puffer.AsMemory(0, (int)Math.Min(puffer.Length, rest)), abbruch);
                            if (gelesen == 0)
                            {
                                break;
                            }

                            rest -= gelesen;
                        }
                    }

                    // Progress continues from the resume offset, so a resumed upload's first
                    // report is already above zero.
                    gesendet = _bereitAb;
                    Fortgesetzt = _bereitAb;
                }
                else
                {
                    Fortgesetzt = 0;
                }

                // imFenster counts chunks in the current window, and offen counts windows sent
                // without a matching wait.
                int imFenster = 0;
                int offen = 0;
                int anzahl;
                while ((anzahl = await strom.ReadAsync(puffer, abbruch)) > 0)
                {
                    abbruch.ThrowIfCancellationRequested();
                    if (_abgesagt)
                    {
                        return await ErgebnisOderAsync("Übertragung abgebrochen.");
                    }

                    Sende(new { kind = "file-chunk", data = Convert.ToBase64String(puffer, 0, anzahl) });
                    gesendet += anzahl;
                    fortschritt?.Report((double)gesendet / groesse);

                    // Every 16th chunk closes a window. On the fourth window offen is stepped back
                    // to 3 and one credit is awaited, so from chunk 64 on each further window
                    // needs one file-ack, keeping the sender about four windows ahead of the peer.
                    if (++imFenster >= Fenster)
                    {
                        imFenster = 0;
                        if (++offen >= FensterUnterwegs)
                        {
                            offen--;
                            // If no credit arrives within 30 s, the peer is told to abort and the
                            // upload returns failure.
                            if (!await WarteAsync(abbruch))
                            {
                                Sende(new { kind = "file-abort" });
                                return (false, "Keine Antwort vom Zielrechner.");
                            }
                        }
                    }
                }

                Sende(new { kind = "file-end" });
                try
                {
                    // Waits up to 30 s for file-result. Cancellation during this wait goes to the
                    // catch below.
                    return await _ergebnis.Task.WaitAsync(Antwortfrist, abbruch);
                }
                catch (TimeoutException)
                {
                    return (false, "Kein Ergebnis vom Zielrechner.");
                }
            }
            catch (OperationCanceledException)
            {
                // Any cancellation inside the slot, from the caller or the session, notifies the
                // peer, though Sende drops the message if the session itself has ended.
                Sende(new { kind = "file-abort" });
                return (false, "Abgebrochen.");
            }
            finally
            {
                // Clearing _ergebnis turns a late file-result into a no-op. The slot is released
                // last, so the next upload starts from fresh state.
                _ergebnis = null;
                _hinauf.Release();
            }
        }

        /// <summary>
        /// True when a credit arrives, false after 30 s; cancellation throws.
        /// </summary>
        private Task<bool> WarteAsync(CancellationToken abbruch) => _quittungen.WaitAsync(Antwortfrist, abbruch);

        private async Task<(bool, string)> ErgebnisOderAsync(string sonst)
        {
            TaskCompletionSource<(bool, string)>? ergebnis = _ergebnis;
            // Gives the peer 500 ms to deliver its own file-result text; otherwise sonst is
            // returned.
            if (ergebnis != null && await Task.WhenAny(ergebnis.Task, Task.Delay(500)) == ergebnis.Task)
            {
                return await ergebnis.Task;
            }

            return (false, sonst);
        }

        /// <summary>
        /// Not guarded by a semaphore. A second call replaces _liste, and the earlier call then
        /// waits until timeout or cancellation. A missing reply surfaces as the TimeoutException
        /// thrown by WaitAsync.
        /// </summary>
        public async Task<IReadOnlyList<Eintrag>> ListeAsync(CancellationToken abbruch = default)
        {
            using CancellationTokenSource lauf = CancellationTokenSource.CreateLinkedTokenSource(abbruch, _sitzungsende);
            abbruch = lauf.Token;
            abbruch.ThrowIfCancellationRequested();

            TaskCompletionSource<IReadOnlyList<Eintrag>> warten = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _liste = warten;
            try
            {
                Sende(new { kind = "file-list" });
                return await warten.Task.WaitAsync(Antwortfrist, abbruch);
            }
            finally
            {
                // Clears _liste only if it still belongs to this call, so a newer listing request
                // keeps its waiter.
                if (_liste == warten)
                {
                    _liste = null;
                }
            }
        }

        /// <summary>
        /// Fetches a file by name and writes the received bytes to ziel, returning (ok, text). The
        /// deadline restarts on every offer and chunk, so a long download fails only after 30 s of
        /// silence.
        /// </summary>
        public async Task<(bool, string)> HoleAsync(string name, Stream ziel, IProgress<double>? fortschritt = null, CancellationToken abbruch = default)
        {
            using CancellationTokenSource lauf = CancellationTokenSource.CreateLinkedTokenSource(abbruch, _sitzungsende);
            abbruch = lauf.Token;
            // A cancellation while waiting for the download slot throws instead of returning a
            // result.
            await _herunter.WaitAsync(abbruch);

            Empfang empfang = new(this, ziel, fortschritt);
            // Registered before file-fetch is sent, so that the file-offer which follows finds the
            // receiver.
            _empfang = empfang;
            bool erfolgreich = false;
            try
            {
                Sende(new { kind = "file-fetch", name });
                using CancellationTokenSource frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
                // Each offer or chunk calls Lebenszeichen, which pushes the deadline 30 s further
                // out.
                empfang.Lebenszeichen = () => frist.CancelAfter(Antwortfrist);
                frist.CancelAfter(Antwortfrist);
                // frist also fires when abbruch does, so gesamt tells caller or session
                // cancellation apart from the idle deadline.
                CancellationToken gesamt = abbruch;
                using CancellationTokenRegistration registrierung = frist.Token.Register(() =>
                    empfang.Scheitere(gesamt.IsCancellationRequested ? "Abgebrochen." : "Keine Antwort vom Zielrechner."));

                (bool, string) ergebnis = await empfang.Fertig.Task;
                erfolgreich = ergebnis.Item1;
                return ergebnis;
            }
            finally
            {
                // If an offer was accepted but the transfer did not succeed, file-decline is sent
                // with its id. _empfang is cleared before the slot is released, so stray chunks
                // are ignored.
                string? id = empfang.Id;
                if (id != null && !erfolgreich)
                {
                    Sende(new { kind = "file-decline", id });
                }

                _empfang = null;
                _herunter.Release();
            }
        }

        /// <summary>
        /// Per-download receiver. Every handler takes the lock and returns early once Fertig is
        /// complete, so the first outcome wins and later data is not written.
        /// </summary>
        private sealed class Empfang
        {
            private readonly Dateiweg _weg;
            private readonly Stream _ziel;
            private readonly IProgress<double>? _fortschritt;

            /// <summary>
            /// Completed once with (ok, text); HoleAsync awaits it.
            /// </summary>
            public readonly TaskCompletionSource<(bool, string)> Fertig;
            /// <summary>
            /// Offer id, set by Angebot; it stays null when no offer arrived, which suppresses
            /// file-decline.
            /// </summary>
            public string? Id;
            public Action? Lebenszeichen;

            /// <summary>
            /// Size from the offer; 0 means unknown and disables both progress reports and the
            /// completeness check.
            /// </summary>
            private long _groesse;
            private long _empfangen;
            private int _imFenster;

            public Empfang(Dateiweg weg, Stream ziel, IProgress<double>? fortschritt)
            {
                _weg = weg;
                _ziel = ziel;
                _fortschritt = fortschritt;
                Fertig = new TaskCompletionSource<(bool, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            /// <summary>
            /// Records the offer and answers straight away with file-accept.
            /// </summary>
            public void Angebot(string id, long groesse)
            {
                lock (this)
                {
                    if (Fertig.Task.IsCompleted)
                    {
                        return;
                    }

                    Id = id;
                    _groesse = groesse;
                    Lebenszeichen?.Invoke();
                    _weg.Sende(new { kind = "file-accept", id });
                }
            }

            public void Stueck(string daten)
            {
                lock (this)
                {
                    if (Fertig.Task.IsCompleted)
                    {
                        return;
                    }

                    try
                    {
                        // Invalid base64 or a failed write fails the download with the exception's
                        // message; other exceptions are not caught here.
                        byte[] bytes = Convert.FromBase64String(daten);
                        _ziel.Write(bytes);
                        _empfangen += bytes.Length;
                    }
                    catch (Exception e) when (e is FormatException or IOException)
                    {
                        Scheitere("Schreiben fehlgeschlagen: " + e.Message);
                        return;
                    }

                    Lebenszeichen?.Invoke();
                    if (_groesse > 0)
                    {
                        _fortschritt?.Report((double)_empfangen / _groesse);
                    }

                    // After every 16 chunks, tells the peer the running byte total; after 16 full
                    // 12288-byte chunks, received is 196608.
                    if (++_imFenster >= Fenster)
                    {
                        _imFenster = 0;
                        _weg.Sende(new { kind = "file-ack-down", id = Id, received = _empfangen });
                    }
                }
            }

            public void Ende()
            {
                lock (this)
                {
                    if (Fertig.Task.IsCompleted)
                    {
                        return;
                    }

                    // Flushes before judging completeness. The download succeeds when the size was
                    // unknown or matches exactly; 900 of 1000 offered bytes gives "Unvollständig:
                    // 900 von 1000 Bytes".
                    _ziel.Flush();
                    Fertig.TrySetResult(_groesse <= 0 || _empfangen == _groesse
                        ? (true, $"{_empfangen} Bytes empfangen")
                        : (false, $"Unvollständig: {_empfangen} von {_groesse} Bytes"));
                }
            }

            public void Scheitere(string text)
            {
                // The lock is re-entrant, so Stueck can call this while holding it. TrySetResult
                // leaves any earlier outcome in place.
                lock (this)
                {
                    Fertig.TrySetResult((false, text));
                }
            }
        }
    }
}
