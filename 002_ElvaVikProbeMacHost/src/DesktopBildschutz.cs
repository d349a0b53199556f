using System;

namespace ElvaVik.Probe.MacHost;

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
