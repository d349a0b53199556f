/*
 * Keeps a locked chat history for one context, a Kennung plus uid, and a context switch wipes it.
 * Empfange adds incoming lines, Beginne screens outgoing requests before Bestaetige records them,
 * and Lies returns a snapshot of it all.
 */
namespace ElvaVik.Probe.MacHost;

internal sealed record Chatzeile(long Nr, bool VonMir, string Text);
internal sealed record Chatwunsch(string Id, string Kennung, DateTime ZeitpunktUtc, string Text);
internal sealed record Chatstand(string Kennung, int Uid, long Revision, Chatzeile[] Zeilen, string? Antwort, bool Gesendet);
internal sealed class DesktopChatverlauf
{
    private readonly object _schloss = new();
    private readonly Queue<Chatzeile> _zeilen = new();
    private readonly Queue<string> _gesehen = new();
    private string _kennung = ""; private int _uid = -1; private long _revision;
    private string? _antwort; private bool _gesendet;
    public void Kontext(string kennung, int? uid)
    {
        lock (_schloss)
        {
            kennung ??= "";
            // A null uid counts as -1, and an unchanged context keeps both history and revision.
            if (_kennung == kennung && _uid == (uid ?? -1)) return;
            _kennung = kennung; _uid = uid ?? -1; _zeilen.Clear(); _gesehen.Clear(); _antwort = null; _gesendet = false; _revision++;
        }
    }
    public void Empfange(string kennung, int uid, string text)
    {
        // Kontext takes the lock again while it is held here, which C# allows.
        lock (_schloss) { Kontext(kennung, uid); if (kennung.Length == 0 || uid < 0 || string.IsNullOrWhiteSpace(text)) return; Zeile(false, text); }
    }
    private void Zeile(bool vonMir, string text)
    {
        // Each line's Nr is the next revision, and text is cut to 4000 characters, keeping only
        // the newest 100 lines.
        _zeilen.Enqueue(new(++_revision, vonMir, text.Length > 4000 ? text[..4000] : text));
        while (_zeilen.Count > 100) _zeilen.Dequeue();
    }
    public bool Beginne(Chatwunsch w, int dateiUid, DateTime jetzt)
    {
        lock (_schloss)
        {
            // The Id must be a 32-hex-digit GUID that is not among the last 128 accepted, and
            // ZeitpunktUtc may be at most 30 s behind or 2 s ahead of jetzt.
            if (_kennung.Length == 0 || w.Kennung != _kennung || dateiUid != _uid || !Guid.TryParseExact(w.Id, "N", out _) || _gesehen.Contains(w.Id) || string.IsNullOrWhiteSpace(w.Text) || w.Text.Length is < 1 or > 4000 || jetzt - w.ZeitpunktUtc > TimeSpan.FromSeconds(30) || w.ZeitpunktUtc > jetzt.AddSeconds(2)) return false;
            _gesehen.Enqueue(w.Id); while (_gesehen.Count > 128) _gesehen.Dequeue(); return true;
        }
    }
    public void Bestaetige(Chatwunsch w, int uid, bool gesendet)
    {
        // Only a sent request adds a trimmed line of its own.
        lock (_schloss) { if (w.Kennung != _kennung || uid != _uid) return; _antwort = w.Id; _gesendet = gesendet; _revision++; if (gesendet) Zeile(true, w.Text.Trim()); }
    }
    public Chatstand Lies(){ lock (_schloss) return new(_kennung,_uid,_revision,_zeilen.ToArray(),_antwort,_gesendet);}
}
