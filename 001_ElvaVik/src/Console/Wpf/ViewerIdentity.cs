/*
 * Supplies the viewer's identity. The installation id is read once from betrachter-id.txt or
 * created as a new GUID. Label and Rueckruf read Helferangaben on every access and prefer the
 * trimmed value the helper chose over the default.
 */
namespace ElvaVik.Console.Wpf;

/// <summary>
/// Wer dieser Betrachter für den Rechner ist: eine feste Kennung je Installation, dazu Name und
/// Rückrufnummer des Helfers.
/// </summary>
public static class ViewerIdentity
{
    private static readonly Lazy<string> Kennung = new(LeseOderErzeuge);

    /// <summary>Beim ersten Gebrauch erzeugt und unter <c>ElvaVik/betrachter-id.txt</c> abgelegt.</summary>
    public static string Id => Kennung.Value;

    public static string? Label =>
        string.IsNullOrWhiteSpace(Helferangaben.Name) ? Helferangaben.Vorgabe : Helferangaben.Name.Trim();

    public static string? Rueckruf =>
        string.IsNullOrWhiteSpace(Helferangaben.Rueckruf) ? Helferangaben.VorgabeRueckruf : Helferangaben.Rueckruf.Trim();

    private static string LeseOderErzeuge()
    {
        var pfad = Path.Combine(
            Betrachterschluessel.Ordner ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ElvaVik", "betrachter-id.txt");
        try
        {
            // A file that holds only whitespace counts as absent, so a new id replaces it. A read
            // error is logged and also leads to a new id.
            if (File.Exists(pfad) && File.ReadAllText(pfad).Trim() is { Length: > 0 } gelesen) return gelesen;
        }
        catch (Exception ex) { App.Diagnose("Betrachterkennung unlesbar — es wird eine neue erzeugt", ex); }
        var neu = Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
            // If writing fails, the new id still holds for this process through the Lazy, but the
            // next start creates a different one.
            File.WriteAllText(pfad, neu);
        }
        catch (Exception ex) { App.Diagnose("Betrachterkennung nicht speicherbar — gilt nur fuer diese Sitzung", ex); }
        return neu;
    }
}
