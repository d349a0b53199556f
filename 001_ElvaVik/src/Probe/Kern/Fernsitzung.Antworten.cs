using System.Text.Json;

namespace ElvaVik.Probe.Kern;

public sealed partial class Fernsitzung
{
    /// <summary>
    /// Antworten des Rechners zu Sitzungsaktionen und Chat: <c>sa-list</c>, <c>sa-ergebnis</c>,
    /// <c>chat</c>, <c>chat-stand</c>. True, wenn die Art hierher gehört.
    /// </summary>
    private bool EmpfangeSitzungswerkzeug(string art, string nachricht, string? wert)
    {
        if (art is not ("sa-list" or "sa-ergebnis" or "chat" or "chat-stand")) return false;
        Chatzeile? zeile = null;
        try
        {
            using var doc = JsonDocument.Parse(nachricht);
            var w = doc.RootElement;
            var tag = Feldtext(w, "tag");
            lock (_werkzeugSchloss)
                switch (art)
                {
                    case "sa-list":
                        // Einträge ohne Kennung lassen sich nicht ausführen und fallen weg.
                        var aktionen = Eintraege(w, "aktionen", e => new Sitzungsaktion(Feldtext(e, "id"),
                            Feldtext(e, "titel"), Feldtext(e, "beschreibung"), Bejaht(e, "bestaetigen"),
                            Bejaht(e, "trennt"), Bejaht(e, "kommtZurueck"), Feldtext(e, "danach")));
                        _aktionen = aktionen;
                        _aktionsliste?.TrySetResult(aktionen);
                        break;
                    case "sa-ergebnis":
                        if (_aktionsauftrag is { } auftrag && auftrag.Tag == tag)
                            auftrag.Antwort.TrySetResult(new Aktionantwort(Bejaht(w, "gelungen"), Feldtext(w, "meldung")));
                        break;
                    case "chat-stand":
                        // Die eigene Zeile behält ihren Platz und bekommt den gemeldeten Stand.
                        var zeilen = _chat.ToArray();
                        var i = Array.FindIndex(zeilen, z => z.VonMir && z.Tag == tag);
                        if (i < 0) break;
                        zeile = zeilen[i] = zeilen[i] with { Stand = Feldtext(w, "stand") };
                        _chat.Clear();
                        foreach (var z in zeilen) _chat.Enqueue(z);
                        break;
                }
            // Eine Zeile vom Rechner: MerkeChat nimmt das Schloss selbst.
            if (art == "chat" && !string.IsNullOrEmpty(wert))
                MerkeChat(new Chatzeile(false, wert[..Math.Min(wert.Length, 4000)], tag, ""));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return true; }
        if (zeile is not null) Chat?.Invoke(zeile);
        return true;
    }

    /// <summary>Antworten des Rechners zu seinen Werkzeugen: <c>qf-list</c>, <c>qf-ergebnis</c>.</summary>
    private bool EmpfangeWerkzeug(string art, string nachricht)
    {
        if (art is not ("qf-list" or "qf-ergebnis")) return false;
        try
        {
            using var doc = JsonDocument.Parse(nachricht);
            var w = doc.RootElement;
            lock (_werkzeugSchloss)
                if (art == "qf-list")
                {
                    // Die Namen sind die des Werkzeugangebots am Rechner.
                    var werkzeuge = Eintraege(w, "werkzeuge", e => new Werkzeug(Feldtext(e, "id"), Feldtext(e, "title"),
                        Feldtext(e, "category"), Bejaht(e, "capturesOutput"), Bejaht(e, "acceptsPath")));
                    _werkzeuge = werkzeuge;
                    _werkzeugliste?.TrySetResult(werkzeuge);
                }
                else if (_werkzeugauftraege.TryGetValue(Feldtext(w, "tag"), out var auftrag))
                    // Der Rechner kürzt die Ausgabe auf 16 000 Zeichen.
                    auftrag.TrySetResult(new Werkzeugergebnis(Bejaht(w, "angenommen"), Bejaht(w, "gelungen"),
                        Feldtext(w, "ausgabe", 16_000)));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
        return true;
    }

    /// <summary>Die Objekte einer Liste der Meldung mit nicht leerer <c>id</c>.</summary>
    private static T[] Eintraege<T>(JsonElement w, string liste, Func<JsonElement, T> lies) =>
        w.TryGetProperty(liste, out var a) && a.ValueKind == JsonValueKind.Array
            ? [.. a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object && Feldtext(e, "id").Length > 0).Select(lies)]
            : [];
}
