namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Beobachtet im Systemweg die örtlichen Zeigegeräte (nicht die eigenen uinput-Geräte) und merkt
/// sich, wann der Mensch am Rechner zuletzt die Maus benutzt hat.
/// </summary>
internal static class LokaleMaus
{
    private static int _gestartet;
    private static long _zuletzt;

    /// <summary>Zeitpunkt (UTC) des letzten örtlichen Zeigerereignisses; null, solange keines kam.</summary>
    internal static DateTime? ZuletztLokal
    {
        get
        {
            var ticks = Interlocked.Read(ref _zuletzt);
            return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    /// <summary>Startet die Beobachtung im Hintergrund und kehrt sofort zurück; ein zweiter Aufruf tut nichts.</summary>
    internal static void Starte(Action<string> melde)
    {
        if (Interlocked.Exchange(ref _gestartet, 1) != 0) return;
        _ = Task.Run(() =>
        {
            string[] geraete;
            try { geraete = Zeigegeraete(File.ReadAllText("/proc/bus/input/devices")); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                melde("Lokale Maus: Geräteliste nicht lesbar: " + e.Message);
                return;
            }
            melde(geraete.Length == 0 ? "Lokale Maus: kein örtliches Zeigegerät" : "Lokale Maus: beobachte " + string.Join(", ", geraete));
            foreach (var geraet in geraete)
                new Thread(() => Lies(geraet, melde)) { IsBackground = true, Name = "LokaleMaus" }.Start();
        });
    }

    /// <summary>Die Ereignisdateien der Einträge mit Handler <c>mouse…</c>, ohne die eigenen Geräte.</summary>
    private static string[] Zeigegeraete(string liste)
    {
        var geraete = new List<string>();
        foreach (var eintrag in liste.Split("\n\n"))
        {
            var zeilen = eintrag.Split('\n');
            var name = zeilen.FirstOrDefault(z => z.StartsWith("N: Name=", StringComparison.Ordinal)) ?? "";
            var handler = zeilen.FirstOrDefault(z => z.StartsWith("H: Handlers=", StringComparison.Ordinal))?[12..].Split(' ') ?? [];
            if (name.Contains(Uinput.Tastaturname) || name.Contains(Uinput.Zeigername) || !handler.Any(h => h.StartsWith("mouse"))) continue;
            if (handler.FirstOrDefault(h => h.StartsWith("event")) is { } ereignis) geraete.Add("/dev/input/" + ereignis);
        }
        return [.. geraete];
    }

    private static void Lies(string pfad, Action<string> melde)
    {
        try
        {
            using var datei = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            var ereignis = new byte[24];
            // input_event: type @16; SYN-Ereignisse (0) schließen nur Gruppen ab.
            while (datei.ReadAtLeast(ereignis, 24, throwOnEndOfStream: false) == 24)
                if (BitConverter.ToUInt16(ereignis, 16) != 0) Interlocked.Exchange(ref _zuletzt, DateTime.UtcNow.Ticks);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            melde("Lokale Maus: " + pfad + " nicht lesbar: " + e.Message);
        }
    }
}
