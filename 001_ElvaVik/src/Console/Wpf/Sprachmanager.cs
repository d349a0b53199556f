using System.Globalization;
using System.Xml.Linq;

namespace ElvaVik.Console.Wpf;

/// <summary>
/// Meldungshalter: liefert Texte zu Schluesseln aus eingebetteten Sprachdateien
/// (<c>*.Texte.&lt;sprache&gt;.xaml</c>).
///
/// Gleicher Schluessel in der gewaehlten Sprache gewinnt vor der deutschen Grundfassung.
/// </summary>
public static class Sprachmanager
{
    private static readonly object Schloss = new();
    private static readonly Dictionary<string, Dictionary<string, string>> Vorrat =
        new(StringComparer.Ordinal);

    /// <summary>Sprachkuerzel, solange keine <see cref="Sprachwahl"/> belegt ist;
    /// vorbelegt mit der Oberflaechensprache.</summary>
    public static string Kuerzel { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    /// <summary>Liefert die zu verwendende Sprache; hat, wenn belegt, Vorrang vor
    /// <see cref="Kuerzel"/>.</summary>
    public static System.Func<string>? Sprachwahl { get; set; }

    /// <summary>Text zum Schluessel; trifft der Schluessel in keiner Sprachtafel zu, ist
    /// das Ergebnis der Schluessel in spitzen Klammern.</summary>
    public static string Text(string schluessel) =>
        Texte.TryGetValue(schluessel, out var t) ? t : "<" + schluessel + ">";

    /// <summary>Text mit <c>{0}</c>, <c>{1}</c>, …; fehlt der Schluessel, der Schluessel
    /// gemeinsam mit den Werten.</summary>
    public static string Text(string schluessel, params object[] werte) =>
        Texte.TryGetValue(schluessel, out var t)
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, t, werte)
            : "<" + schluessel + "> " + string.Join(" · ", werte);

    /// <summary>Fuer die Pruefung: Anzahl der Texte und die vorhandenen Ressourcen.</summary>
    public static string Stand => $"{Texte.Count} Texte, Ressourcen: " +
        string.Join(", ", typeof(Sprachmanager).Assembly.GetManifestResourceNames());

    /// <summary>Die Texte der gewaehlten Sprache ueber der deutschen Grundfassung; eine
    /// nicht unterstuetzte Sprache faellt auf <c>en</c> zurueck. Jede Sprache wird einmal
    /// geladen und vorgehalten.</summary>
    private static Dictionary<string, string> Texte
    {
        get
        {
            // Only the part before the first '-' or '_' counts, so "de-AT" becomes "de".
            // Sprachwahl is read on every lookup, so a new choice applies to the next Text call.
            var kuerzel = (Sprachwahl?.Invoke() ?? Kuerzel).Split('-', '_')[0].ToLowerInvariant();
            // Every other code, including an empty one, is served as "en".
            kuerzel = kuerzel is "de" or "en" or "fr" or "es" or "it" or "nl" or "pl" or "sv" or "uk" or "wien"
                ? kuerzel : "en";
            lock (Schloss)
            {
                // A language is loaded once per process. A missing or unreadable file is cached as
                // well and never retried.
                if (!Vorrat.TryGetValue(kuerzel, out var t)) Vorrat[kuerzel] = t = Lade(kuerzel);
                return t;
            }
        }
    }

    private static Dictionary<string, string> Lade(string kuerzel)
    {
        var t = new Dictionary<string, string>(StringComparer.Ordinal);
        var ablage = typeof(Sprachmanager).Assembly;
        var namen = ablage.GetManifestResourceNames();
        // German goes in first so the chosen language overwrites equal keys. Distinct keeps "de"
        // from loading twice.
        foreach (var sprache in new[] { "de", kuerzel }.Distinct())
        {
            // The first matching resource name wins if several end the same way.
            var name = namen.FirstOrDefault(n =>
                n.EndsWith($".Texte.{sprache}.xaml", StringComparison.OrdinalIgnoreCase));
            using var datei = name is null ? null : ablage.GetManifestResourceStream(name);
            if (datei is null) continue;
            try
            {
                XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
                foreach (var eintrag in XDocument.Load(datei).Root!.Elements())
                {
                    var schluessel = eintrag.Attribute(x + "Key")?.Value;
                    // Elements without x:Key are skipped. A repeated key keeps its last value, and
                    // Value joins the text of all nested elements.
                    if (schluessel is not null) t[schluessel] = eintrag.Value;
                }
            }
            catch (System.Exception ex)
            {
                // After a failure the table keeps only what loaded before, usually the German
                // texts.
                App.Diagnose($"Sprachdatei {name} nicht lesbar", ex);
            }
        }
        return t;
    }
}
