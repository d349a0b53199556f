using System.Text.Json;

namespace ElvaVik.Probe.MacHost;

internal static partial class LinuxDesktoplage
{
    /// <summary>
    /// Liest die Antwort von Mutters GetCurrentState (busctl --json=short): je Anschluss eines logischen
    /// Monitors dessen Fläche in Desktopkoordinaten; gespiegelte Anschlüsse teilen sich die Fläche.
    /// Null bei allem Unerwarteten und wenn die Anordnung die Prüfung nicht besteht.
    /// </summary>
    private static LinuxAnordnung? AusMutter(string json, DateTime jetzt)
    {
        using var dokument = JsonDocument.Parse(json);
        if (dokument.RootElement.ValueKind != JsonValueKind.Object || !dokument.RootElement.TryGetProperty("data", out var daten))
            return null;
        var (monitore, logische, eigenschaften) = (Teil(daten, 1), Teil(daten, 2), Teil(daten, 3));
        if (monitore.ValueKind != JsonValueKind.Array || logische.ValueKind != JsonValueKind.Array)
            return null;
        // Layout-Modus 2 = physisch (Größe des Modus); sonst logisch (Größe des Modus geteilt durch den Maßstab).
        var physisch = eigenschaften.ValueKind == JsonValueKind.Object && eigenschaften.TryGetProperty("layout-mode", out var modus)
            && Zahl(Wert(modus)) == 2;
        var groessen = new Dictionary<string, (int Breite, int Hoehe)>();
        foreach (var monitor in monitore.EnumerateArray())
        {
            if (Anschluss(Teil(monitor, 0)) is not { } name || Teil(monitor, 1).ValueKind != JsonValueKind.Array)
                return null;
            foreach (var m in Teil(monitor, 1).EnumerateArray())
                if (Teil(m, 6) is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty("is-current", out var aktuell)
                    && Wert(aktuell).ValueKind == JsonValueKind.True && Zahl(Teil(m, 1)) is { } b && Zahl(Teil(m, 2)) is { } h)
                    groessen[name] = (b, h);
        }
        var liste = new List<LinuxMonitorlage>();
        foreach (var l in logische.EnumerateArray())
        {
            if (Zahl(Teil(l, 0)) is not { } x || Zahl(Teil(l, 1)) is not { } y || Teil(l, 2).ValueKind != JsonValueKind.Number
                || Zahl(Teil(l, 3)) is not { } drehung || Teil(l, 5).ValueKind != JsonValueKind.Array || Teil(l, 2).GetDouble() <= 0)
                return null;
            var massstab = Teil(l, 2).GetDouble();
            foreach (var a in Teil(l, 5).EnumerateArray())
            {
                if (Anschluss(a) is not { } name || !groessen.TryGetValue(name, out var g))
                    return null;
                // Die ungeraden Transformationen (90°, 270°, auch gespiegelt) vertauschen Breite und Höhe.
                var (b, h) = (drehung & 1) == 1 ? (g.Hoehe, g.Breite) : g;
                if (!physisch)
                    (b, h) = ((int)Math.Round(b / massstab), (int)Math.Round(h / massstab));
                liste.Add(new LinuxMonitorlage(name, new DesktopBildbereich(x, y, b, h)));
            }
        }
        var lage = new LinuxAnordnung(jetzt, liste.ToArray());
        return Pruefe(lage, jetzt) ? lage : null;
    }

    /// <summary>Das Element an Stelle i eines Felds, sonst ein undefiniertes.</summary>
    private static JsonElement Teil(JsonElement e, int i) =>
        e.ValueKind == JsonValueKind.Array && i < e.GetArrayLength() ? e[i] : default;

    private static int? Zahl(JsonElement e) => e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) ? n : null;

    /// <summary>Der Anschlussname aus (Anschluss, Hersteller, Produkt, Seriennummer).</summary>
    private static string? Anschluss(JsonElement e) => Teil(e, 0) is { ValueKind: JsonValueKind.String } s ? s.GetString() : null;
}
