/*
 * Session-level requests of the remote-control session: fetching and running the remote machine's
 * prepared actions, and the session chat. Each request sends a JSON control message and then
 * awaits a TaskCompletionSource kept in a shared field. The wait ends when the reply completes it,
 * a timeout expires or the session ends. All pending state and the chat queue sit under
 * _werkzeugSchloss. A run is only accepted for an id in the cached action list, so that list must
 * be fetched first.
 */
using System.Text.Json;
using ElvaVik.Console.Wpf;

namespace ElvaVik.Probe.Kern;

public sealed partial class Fernsitzung
{
    /// <summary>Eine vorgefertigte Aktion des entfernten Rechners.</summary>
    public sealed record Sitzungsaktion(
        string Id, string Titel, string Beschreibung, bool Bestaetigen, bool Trennt, bool KommtZurueck, string Danach);

    /// <summary>Ergebnis einer Aktion.</summary>
    public sealed record Aktionantwort(bool Gelungen, string Meldung);

    /// <summary>Ein Eintrag des Sitzungs-Chats.</summary>
    public sealed record Chatzeile(bool VonMir, string Text, string Tag = "", string Stand = "");

    /// <summary>Vorgefertigte Aktionen des entfernten Rechners anfordern.</summary>
    public async Task<IReadOnlyList<Sitzungsaktion>> HoleSitzungsaktionenAsync()
    {
        TaskCompletionSource<IReadOnlyList<Sitzungsaktion>> anfrage;
        lock (_werkzeugSchloss)
        {
            if (!IstOffen) return Array.Empty<Sitzungsaktion>();
            // While a fetch is already pending, a second caller gets the cached list, which may
            // still be empty, instead of waiting as well.
            if (_aktionsliste is not null) return _aktionen;
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that completes the task, possibly while it holds the lock.
            anfrage = _aktionsliste = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        try
        {
            _quelle.SendControl("{\"kind\":\"sa-list\"}");
            // After 8 seconds this throws TimeoutException, and when the session ends it throws
            // OperationCanceledException; both reach the caller.
            return await anfrage.Task.WaitAsync(TimeSpan.FromSeconds(8), _ende.Token);
        }
        finally { lock (_werkzeugSchloss) if (ReferenceEquals(_aktionsliste, anfrage)) _aktionsliste = null; }
    }

    /// <summary>Eine vorgefertigte Aktion ausfuehren — nur Kennungen, die die Liste kennt.</summary>
    public async Task<Aktionantwort> FuehreSitzungsaktionAsync(string id)
    {
        var anfrage = new TaskCompletionSource<Aktionantwort>(TaskCreationOptions.RunContinuationsAsynchronously);
        var tag = Guid.NewGuid().ToString("N");
        // Refused when the session is closed, the id is not in the cached list, or another action
        // run is still pending, so at most one runs at a time.
        lock (_werkzeugSchloss)
            if (!IstOffen || !_aktionen.Any(a => a.Id == id) || _aktionsauftrag is not null)
                return new(false, Sprachmanager.Text("T.Meld.Aktion.AktionenBrauchen"));
            else _aktionsauftrag = (tag, anfrage);
        try
        {
            _quelle.SendControl(JsonSerializer.Serialize(new { kind = "sa-run", id, tag }));
            return await anfrage.Task.WaitAsync(TimeSpan.FromSeconds(10), _ende.Token);
        }
        finally { lock (_werkzeugSchloss) if (ReferenceEquals(_aktionsauftrag?.Antwort, anfrage)) _aktionsauftrag = null; }
    }

    /// <summary>Einen Chat-Text senden; <c>false</c>, wenn die Sitzung nicht offen oder der Text leer oder zu lang ist.</summary>
    public bool SendeChat(string text)
    {
        text = text.Trim();
        // The trimmed text must have 1 to 4000 characters; blank input trims to length 0 and is
        // refused.
        if (!IstOffen || text.Length > 4000 || text.Length == 0) return false;
        var tag = Guid.NewGuid().ToString("N");
        // The own line is recorded as "gesendet" before it goes out, so the history shows it at
        // once.
        MerkeChat(new Chatzeile(true, text, tag, "gesendet"));
        _quelle.SendControl(JsonSerializer.Serialize(new { kind = "chat", text, tag }));
        return true;
    }

    private void MerkeChat(Chatzeile zeile)
    {
        lock (_werkzeugSchloss)
        {
            // The history holds at most 200 lines; the 201st drops the oldest.
            if (_chat.Count == 200) _chat.Dequeue();
            _chat.Enqueue(zeile);
        }
        // Raised outside the lock, so handlers may read Chatverlauf without deadlocking.
        Chat?.Invoke(zeile);
    }

    public sealed record Bildschirm(int Index, string Name, int Breite, int Hoehe, bool Haupt);

    public event Action<Chatzeile>? Chat;

    /// <summary>Der bisherige Sitzungs-Chat.</summary>
    public IReadOnlyList<Chatzeile> Chatverlauf { get { lock (_werkzeugSchloss) return _chat.ToArray(); } }
}
