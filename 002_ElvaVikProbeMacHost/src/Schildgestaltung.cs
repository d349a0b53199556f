/*
 * Holds fixed layout sizes, path data for a shield and a check mark, and two colour palettes that
 * are chosen by a dark-mode flag.
 */
namespace ElvaVik.Probe.MacHost;

internal static class Schildgestaltung
{
    internal const double Breite = 288d;
    internal const double Innenbreite = 260d;
    internal const double Schildgroesse = 40d;
    internal const string Schildpfad = "M12,1.6 L21,4.8 L21,11 C21,16.4 17.2,20.7 12,22.4 C6.8,20.7 3,16.4 3,11 L3,4.8 Z";
    internal const string Hakenpfad = "M7.6,11.9 L10.7,15 L16.5,9.2";

    /// <summary>
    /// True selects the dark palette, and the hex colours map in order to Flaeche, Kopf, Schrift,
    /// Akzent, Gruen and Gefahr.
    /// </summary>
    internal static Palette Farben(bool dunkel)
        => dunkel
            ? new Palette("#141D2C", "#060C18", "#F8FAFC", "#22D3EE", "#34D399", "#FB7185")
            : new Palette("#FBFDFF", "#0B1220", "#0B1736", "#077E78", "#009B78", "#C64B5D");

    internal sealed record Palette(
        string Flaeche,
        string Kopf,
        string Schrift,
        string Akzent,
        string Gruen,
        string Gefahr);
}
