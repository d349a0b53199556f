/*
 * Holds the rules for user-defined helper buttons that open a path or list a folder, along with
 * their per-account storage as a JSON list. Entries are matched to an operating system and their
 * paths are validated per system. A start is permitted only on the own device and only for the two
 * known actions. Lesen and Speichern form a read-modify-write pair: Speichern rewrites the file
 * only if its current content still equals the list the caller read, and it replaces the file
 * through a temporary file.
 */
namespace ElvaVik.Probe.Kern;

/// <summary>Ein eigener Hilfsknopf mit Name, Pfad und optionalem System.</summary>
public sealed record EigenesWerkzeug(string Name, string Path, bool Listing, string System = "");

/// <summary>Regeln für eigene Werkzeuge; gespeichert je Konto.</summary>
public static class EigeneWerkzeuge
{
    /// <summary>
    /// The same limit caps both the length of the list and the length of a name.
    /// </summary>
    public const int Maximum = 80;

    public static bool BekanntesSystem(string system) =>
        system is "windows" or "macos" or "linux";

    /// <summary>
    /// An empty System makes the entry apply to every known system, while an unknown system matches
    /// nothing.
    /// </summary>
    public static bool Passt(EigenesWerkzeug w, string system) =>
        BekanntesSystem(system) && (w.System is "" || w.System == system);

    /// <summary>Ein Ordner-Knopf zeigt den Ordnerinhalt, alle weiteren Einträge den Pfad.</summary>
    public static string Aktion(EigenesWerkzeug w) =>
        w.Listing ? "ordner-inhalt" : "explorer-pfad";

    /// <summary>Nur absolute Pfade ohne Steuer- und Sonderzeichen; auf Windows Laufwerks- oder UNC-Pfade.</summary>
    public static bool PfadGueltig(string pfad, string system)
    {
        // The length and character checks below run on the trimmed path.
        if (!BekanntesSystem(system) || string.IsNullOrWhiteSpace(pfad)) return false;
        var p = pfad.Trim();
        // Paths over 260 characters are rejected, as are control characters and quote,
        // redirection, pipe, wildcard and percent characters.
        if (p.Length > 260 || ((p.Any(char.IsControl)) || p.IndexOfAny(new[] { '"', '<', '>', '|', '*', '?', '%' }) >= 0)) return false;
        // Outside Windows, only absolute paths or paths under the home directory pass, such as
        // "/opt/x" or "~/bin".
        if (system != "windows") return p.StartsWith('/') || p.StartsWith("~/", StringComparison.Ordinal);
        // Windows device namespace prefixes are refused.
        if (p.StartsWith(@"\\.\", StringComparison.Ordinal) || p.StartsWith(@"\\?\", StringComparison.Ordinal)) return false;
        if (p.StartsWith(@"\\", StringComparison.Ordinal))
            return !p.Contains(':') && p[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries).Length >= 2;
        // A drive path needs a letter, a colon and a separator, as in "C:\Tools"; "C:Tools" is
        // refused.
        bool ok = p.Length >= 3 && char.IsAsciiLetter(p[0]) && p[1] == ':'
                  && (p[2] == '/' || p[2] == '\\');
        // A colon after the drive part, as in "C:\a:b", is refused.
        return ok && !p[2..].Contains(':');
    }

    /// <summary>Start nur auf eigenem Gerät, mit Pfadannahme, bekannter Aktion und gültigem Pfad.</summary>
    public static bool DarfStarten(bool eigenesGeraet, string system, string id, string pfad, bool acceptsPath) =>
        eigenesGeraet && acceptsPath && id is "explorer-pfad" or "ordner-inhalt" && PfadGueltig(pfad, system);

    /// <summary>
    /// The path is checked against the entry's own System, so only entries that name windows, macos
    /// or linux pass.
    /// </summary>
    public static bool Gueltig(EigenesWerkzeug w) =>
        !string.IsNullOrWhiteSpace(w.Name) && w.Name.Length <= Maximum
        && !w.Name.Any(char.IsControl) && PfadGueltig(w.Path, w.System);


    public static string KontoDatei(string server, string konto)
    {
        // Both parts are needed to build the account key.
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(konto))
            throw new InvalidOperationException("Konto fehlt");
        return Console.Wpf.AccountScope.FileFor(Console.Wpf.AccountScope.KeyFor(server, konto), "hilfsaktionen.json");
    }

    public static IReadOnlyList<EigenesWerkzeug> Lesen(string datei)
    {
        // A missing file counts as an empty list.
        if (!File.Exists(datei)) return [];
        // Files larger than 128,000 bytes are refused before parsing.
        if (new System.IO.FileInfo(datei).Length > 128_000) throw new InvalidDataException("Werkzeugdatei zu groß");
        var liste = System.Text.Json.JsonSerializer.Deserialize<List<EigenesWerkzeug>>(File.ReadAllText(datei));
        // A null entry or a null field rejects the whole file instead of loading only part of it.
        if (liste is null || liste!.Count > Maximum
            || liste!.Any(w => w is null || w.Name is null || w.Path is null || w.System is null))
            throw new InvalidDataException("Werkzeugdatei unlesbar");
        return liste;
    }

    /// <summary>Schreibt die Liste nur, wenn die Datei noch dem gelesenen Stand entspricht; ersetzt wird über eine temporäre Datei.</summary>
    public static void Speichern(string datei, IReadOnlyList<EigenesWerkzeug> vorher,
        IReadOnlyList<EigenesWerkzeug> danach)
    {
        if (danach.Count > Maximum) throw new InvalidDataException("Zu viele Werkzeuge");
        // Records compare by value, so any change to the file since vorher was read aborts the
        // save. A missing file matches only an empty vorher, and an unreadable file throws from
        // Lesen.
        if (!Lesen(datei).SequenceEqual(vorher)) throw new IOException("Werkzeuge wurden geändert");
        // The temporary file sits next to the target, so the move stays within the same directory.
        var neu = datei + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(neu, System.Text.Json.JsonSerializer.Serialize(danach));
            // The target is replaced in a single move, and if writing or moving fails, the finally
            // block removes the leftover temporary file.
            File.Move(neu, datei, true);
        } finally
        {
            if (File.Exists(neu)) File.Delete(neu);
        }
    }
}
