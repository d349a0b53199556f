namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Bildschutz des Hosts: eine ungerade Generation heißt „Bild geschützt“. Die Aufnahme schwärzt
/// dann jedes Bild, Ablage und Programmstarts werden verweigert; jeder Wechsel zählt die
/// Generation weiter, damit laufende Vorgänge ihn bemerken.
/// </summary>
internal static class Bildschutz
{
    private static long _generation;

    /// <summary>Beginnt bei 0 (gerade = frei).</summary>
    internal static long Generation => Interlocked.Read(ref _generation);

    internal static bool Gesperrt => (Generation & 1) != 0;

    /// <summary>Setzt den Schutz; die Generation wächst nur, wenn sich der Zustand ändert.</summary>
    internal static void Setze(bool gesperrt)
    {
        long alt;
        do
        {
            alt = Interlocked.Read(ref _generation);
            if (((alt & 1) != 0) == gesperrt) return;
        }
        while (Interlocked.CompareExchange(ref _generation, alt + 1, alt) != alt);
    }
}
