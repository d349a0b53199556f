using System;
using System.Linq;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Windows;

namespace ElvaVik.Probe.MacHost;

internal sealed record DesktopSchutzengelstand(
    bool Erreichbar,
    bool Zugeordnet,
    FamilienHostkontakt[] Kontakte,
    string? Grund = null);

internal sealed record DesktopSchutzengelwunsch(
    string? Email = null,
    string? Name = null,
    string? Id = null);

internal sealed record DesktopSchutzengelergebnis(bool Ok, string? Grund = null);

/// <summary>Sichtbare Texte des Schutzengels im nativen Mac- und Windows-Host.</summary>
internal static class DesktopSchutzengeltexte
{
    internal const string MenueId = "schutzengel";

    /// <summary>Aktuelle Host-Sprache.</summary>
    internal static string Sprache => Kuerzel(Hostsprache.Aktuell);

    /// <summary>Kurzform einer eingestellten Sprache für die Textwahl.</summary>
    internal static string Kuerzel(Hostsprachwahl wahl) => wahl switch
    {
        Hostsprachwahl.Deutsch => "de",
        Hostsprachwahl.Franzoesisch => "fr",
        Hostsprachwahl.Italienisch => "it",
        Hostsprachwahl.Spanisch => "es",
        Hostsprachwahl.Niederlaendisch => "nl",
        Hostsprachwahl.Polnisch => "pl",
        Hostsprachwahl.Schwedisch => "sv",
        Hostsprachwahl.Ukrainisch => "uk",
        _ => "en",
    };

    internal static string E(string schluessel) => Hostsprache.Text("H.Engel." + schluessel);
    internal static string T(string schluessel) => Familientexte.Text(Sprache, schluessel);
    internal static string Knopf => E("Titel");
    internal static string Eintrag => E("Fenstertitel");
    internal static string HostAus => Hostsprache.Text("H.Kennung.DienstSteht", Hostsprache.Text("H.Kennung.Zustand.Angehalten"));
    internal static string Zustand(string zustand) => Hostsprache.SchutzengelZustand(zustand);
    internal static string Fehler(string grund) => Hostsprache.SchutzengelGrund(grund);

    internal static bool EmailGueltig(string? email)
    {
        var teil = (email ?? "").Trim();
        var at = teil.IndexOf('@');
        return teil.Length is >= 5 and <= 254
            && at > 0
            && at == teil.LastIndexOf('@')
            && teil.IndexOf('.', at) > at + 1
            && !teil.EndsWith('.')
            && !teil.Any(char.IsWhiteSpace);
    }

    internal static string? Name(string? name)
    {
        var teil = (name ?? "").Trim();
        // Blank input yields null; longer names are cut to their first 80 characters.
        return teil.Length == 0 ? null : teil[..Math.Min(80, teil.Length)];
    }
}

/// <summary>
/// Entscheidet vor jeder Ausgabe des Video-Encoders, ob das fertige Bild veröffentlicht
/// werden darf, und versieht es mit der Generation, für die es erzeugt wurde.
/// </summary>
public sealed class DesktopBildschutz
{
    private Func<long> aktuelleGeneration;
    private long _ausgegeben = -1;

    public DesktopBildschutz(Func<long> generation)
    {
        aktuelleGeneration = generation;
    }

    /// <summary>Schreibt in-place ein vollständiges Schwarzbild über BGRA-Pixel.</summary>
    public static void SchwaerzeBgra(Span<byte> pixel)
    {
        // A length not divisible by 4 throws before any byte is written.
        if (pixel.Length % 4 != 0) throw new ArgumentException("BGRA-Puffer unvollständig", nameof(pixel));
        pixel.Clear();
        // Clear zeroes every channel; setting every fourth byte to 255 makes each pixel opaque
        // black.
        for (var i = 3; i < pixel.Length; i += 4) pixel[i] = 255;
    }

    /// <summary>
    /// Markiert ein fertiges Bild mit der Eingangsgeneration. Bilder einer veralteten
    /// Generation werden verworfen; innerhalb der aktuellen Generation beginnt die
    /// Ausgabe mit einem Keyframe, Delta-Frames folgen erst danach.
    /// </summary>
    public ElvaVik.Codec.Abstractions.EncodedFrame? Markiere(
        ElvaVik.Codec.Abstractions.EncodedFrame bild,
        long eingangsGeneration)
    {
        // Frames of a stale generation are always dropped. In a generation that has not yet output
        // anything, delta frames are dropped until a keyframe passes, since they would build on
        // images of an older generation.
        if (eingangsGeneration != aktuelleGeneration()
            || (_ausgegeben != eingangsGeneration && !bild.IsKeyframe)) return null;
        _ausgegeben = eingangsGeneration;
        return bild with { SchutzGeneration = eingangsGeneration };
    }
}
