// Beispiel: ein Betrachter auf der Konsole. Er baut eine Sitzung zum Rechner auf, fragt System,
// Bildschirme, Sitzungsaktionen und Werkzeuge ab, schickt Eingaben und eine Chatzeile, bringt eine
// kleine Datei hin und zurueck und beendet die Sitzung.
// Aufruf: Betrachter <token> <hostId> <ShortId> <konto> [vermittlung]
using System.Security.Cryptography;
using ElvaVik.Console.Wpf;
using ElvaVik.Probe.Kern;

if (args.Length < 4)
{
    Console.Error.WriteLine("Aufruf: Betrachter <token> <hostId> <ShortId> <konto> [vermittlung]");
    return 2;
}
var (token, hostId, kennung, konto) = (args[0], args[1], args[2], args[3]);
var vermittlung = args.Length > 4 ? args[4] : "https://turn.vermittlung.example";

App.Protokoll = t => Console.WriteLine($"  [protokoll] {t}");

// Die Pin zeigt der Rechner in seinem Pin-Fenster; sie wird hier auf der Konsole eingegeben.
Task<string?> FragePin() => Task.Run(() =>
{
    Console.Write("Pin des Rechners: ");
    return Console.ReadLine()?.Trim();
});

await using var sitzung = await Fernsitzung.OeffneAsync(
    vermittlung, token, hostId, kennung, konto, t => Console.WriteLine($"  [meldung] {t}"), FragePin);
if (sitzung is null)
{
    Console.WriteLine("Keine Sitzung.");
    return 1;
}
var bilder = 0;
sitzung.Bild += _ => Interlocked.Increment(ref bilder);
sitzung.Beendet += g => Console.WriteLine($"Sitzung beendet: {g}");
sitzung.Chat += z => Console.WriteLine($"Chat ({(z.VonMir ? "ich" : "Rechner")}, {z.Stand}): {z.Text}");
Console.WriteLine($"Verbunden über {sitzung.Netzweg}");
var fehler = 0;

async Task Schritt(string name, Func<Task> tun)
{
    try { await tun(); }
    catch (Exception ex) { fehler++; Console.WriteLine($"{name}: FEHLER {ex.GetType().Name} {ex.Message}"); }
}

await Schritt("System", async () =>
{
    await sitzung.SystemErfragenAsync();
    Console.WriteLine($"System: {sitzung.Zielsystem ?? "unbekannt"}");
});
await Schritt("Bildschirme", async () =>
{
    var (schirme, aktiv) = await sitzung.HoleBildschirmeAsync();
    foreach (var s in schirme)
        Console.WriteLine($"Bildschirm {s.Index}: {s.Name} {s.Breite}x{s.Hoehe}{(s.Haupt ? " (Haupt)" : "")}{(s.Index == aktiv ? " *" : "")}");
});
await Schritt("Sitzungsaktionen", async () =>
{
    foreach (var a in await sitzung.HoleSitzungsaktionenAsync())
        Console.WriteLine($"Aktion {a.Id}: {a.Titel}");
});
await Schritt("Werkzeuge", async () =>
{
    foreach (var w in await sitzung.HoleWerkzeugeAsync())
        Console.WriteLine($"Werkzeug {w.Id}: {w.Titel} ({w.Kategorie})");
});

// Eingaben: Zeiger in die Mitte, Linksklick, Text, ein Schritt am Rad.
sitzung.Zeiger(0.5, 0.5);
sitzung.Taste(0, true);
sitzung.Taste(0, false);
sitzung.Tippe("hallo");
sitzung.Rad(-1);
Console.WriteLine($"Chat gesendet: {sitzung.SendeChat("Hallo vom Betrachter")}");

await Schritt("Dateien", async () =>
{
    var inhalt = RandomNumberGenerator.GetBytes(40_000);
    var pfad = Path.GetTempFileName();
    var name = $"betrachter-{Guid.NewGuid():N}.bin";
    try
    {
        await File.WriteAllBytesAsync(pfad, inhalt);
        await using (var quelle = File.OpenRead(pfad))
        {
            var (hin, text) = await sitzung.Dateien.SendeAsync(name, quelle, inhalt.Length);
            Console.WriteLine($"Hochladen {name}: {hin} {text}");
        }
        foreach (var e in await sitzung.Dateien.ListeAsync())
            Console.WriteLine($"Austauschordner: {e.Name} {e.Groesse} B {e.Geaendert:u}");
        using var ziel = new MemoryStream();
        var (zurueck, meldung) = await sitzung.Dateien.HoleAsync(name, ziel);
        var gleich = zurueck && ziel.ToArray().AsSpan().SequenceEqual(inhalt);
        Console.WriteLine($"Herunterladen: {zurueck} {meldung}; Inhalt gleich: {gleich}");
        if (!gleich) fehler++;
    }
    finally { File.Delete(pfad); }
});

await Task.Delay(1000);
Console.WriteLine($"Bilder empfangen: {bilder}; Chatzeilen: {sitzung.Chatverlauf.Count}; Fehler: {fehler}");
return fehler == 0 ? 0 : 1;
