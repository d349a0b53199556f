using System.Text.Json;

namespace ElvaVik.Probe.MacHost;

internal static partial class Aktualisierungssitzungen
{
    /// <summary>
    /// Ob die Sitzungsdatei unter <paramref name="pfad"/> eine laufende Sitzung meldet: nach der
    /// Frischeregel des Schilds (mit Stand, jünger als 6 s, höchstens 1 s voraus). Fehlt die Datei,
    /// ist nichts belegt; eine zu große oder unlesbare Meldung gilt als belegt.
    /// </summary>
    internal static bool Belegt(string pfad, DateTime jetzt)
    {
        if (!File.Exists(pfad)) return false;
        using var datei = Oeffne(pfad);
        var inhalt = new byte[131072 + 1];
        var gelesen = datei.ReadAtLeast(inhalt, inhalt.Length, throwOnEndOfStream: false);
        if (gelesen > 131072) return true;
        try
        {
            var meldung = JsonSerializer.Deserialize<Sitzungsschild.Meldung>(inhalt.AsSpan(0, gelesen));
            return !Sitzungsschild.SchildApp.VorbereitungNoetig(meldung, null, jetzt);
        }
        catch (JsonException) { return true; }
    }
}
