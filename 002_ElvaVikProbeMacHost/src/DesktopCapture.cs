/*
 * Builds one BGRA canvas from up to four screen rectangles, scaled so it fits the video limits.
 * `DesktopBildbereich.Umfasse` finds the bounding box of the screens, and the `DesktopVerbund`
 * constructor derives an even output size from it. `Ziel` maps each screen into that canvas.
 * `Kopiere`, `Leere` and `LeereTeil` write into a caller-owned buffer, but only after
 * `PruefePuffer` has checked its size. `PruefeGeneration` blackens a finished frame when the
 * generation it started under is not the current even one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElvaVik.Probe.MacHost;

/// <summary>Eine achsenparallele Bildschirmfläche in Desktop-Koordinaten.</summary>
internal readonly record struct DesktopBildbereich(int X, int Y, int Breite, int Hoehe)
{
    internal long Rechts => (long)X + Breite;
    internal long Unten => (long)Y + Hoehe;
    internal bool Gueltig => Breite is > 0 and <= 32768
        && Hoehe is > 0 and <= 32768
        && X is >= -32768 and <= 32768
        && Y is >= -32768 and <= 32768;

    internal (double X, double Y) Maus(double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y)) throw new ArgumentOutOfRangeException(nameof(x));
        // Maps fractions to pixel positions: X=100, Breite=1920, x=0.5 gives 100+0.5*1919=1059.5;
        // values outside 0..1 are clamped to the edge pixels.
        return (X + Math.Clamp(x, 0, 1) * (Breite - 1), Y + Math.Clamp(y, 0, 1) * (Hoehe - 1));
    }

    internal static DesktopBildbereich Umfasse(IEnumerable<DesktopBildbereich> bereiche)
    {
        // Taking 33 is enough to detect more than 32 screens without enumerating an unbounded
        // sequence.
        var teile = bereiche.Take(33).ToArray();
        if (teile.Length is 0 or > 32 || teile.Any(b => !b.Gueltig))
            throw new ArgumentException("Ungültige Bildschirmbereiche.");
        var x = teile.Min(b => b.X);
        var y = teile.Min(b => b.Y);
        // Screens (0,0,1920,1080) and (1920,0,2560,1440) give (0,0,4480,1440); checked throws if
        // the span exceeds int.
        return new(x, y, checked((int)(teile.Max(b => b.Rechts) - x)), checked((int)(teile.Max(b => b.Unten) - y)));
    }
}

/// <summary>Die aus mehreren Bildschirmen zusammengesetzte BGRA-Gesamtbildfläche.</summary>
internal sealed class DesktopVerbund
{
    private readonly DesktopBildbereich[] _teile;
    internal IReadOnlyList<DesktopBildbereich> Teile => _teile;
    internal DesktopBildbereich Bereich { get; }
    internal int Breite { get; }
    internal int Hoehe { get; }
    internal int Bytes => checked(Breite * Hoehe * 4);
    internal const int HoechstensBildschirme = 4;
    internal const int Auswahl = 99;
    // Grenzen der Video-Strecke: 4K-Kantenlänge sowie 4K-Pixelzahl.
    internal const int HoechsteKante = 3840;
    internal const int HoechstePixelzahl = 3840 * 2160;

    internal DesktopVerbund(IEnumerable<DesktopBildbereich> bereiche)
    {
        // Screens beyond four are silently dropped before the bounding box is computed.
        _teile = bereiche.Take(HoechstensBildschirme).ToArray();
        Bereich = DesktopBildbereich.Umfasse(_teile);
        var skalierung = Math.Min(1.0, Math.Min((double)HoechsteKante / Bereich.Breite, (double)HoechsteKante / Bereich.Hoehe));
        // Example 7680x2160: the edge limit gives 0.5 and the pixel limit sqrt(0.5)≈0.707, so 0.5
        // wins and the canvas is 3840x1080.
        skalierung = Math.Min(skalierung, Math.Sqrt(HoechstePixelzahl / ((double)Bereich.Breite * Bereich.Hoehe)));
        // Clearing the low bit forces even dimensions, with 2 as the minimum.
        Breite = Math.Max(2, (int)(Bereich.Breite * skalierung) & ~1);
        Hoehe = Math.Max(2, (int)(Bereich.Hoehe * skalierung) & ~1);
    }

    internal static int PruefeAuswahl(int nummer, int anzahl)
    {
        // 99 ist die einzige Überblicksbedeutung auf dem öffentlichen Auswahlfeld.
        if (nummer == Auswahl && anzahl > 1) return Auswahl;
        // With one screen, 99 becomes 0; with three screens, 5 becomes 2 and -1 becomes 0.
        return Math.Clamp(nummer == Auswahl ? 0 : nummer, 0, Math.Max(0, anzahl - 1));
    }

    internal static long? PruefeGeneration(Span<byte> bild, long begonnen, long aktuell)
    {
        // Only an unchanged, even generation keeps the frame; otherwise the frame is blackened and
        // null is returned for an even current value, or the odd value itself.
        if (begonnen == aktuell && (aktuell & 1) == 0) return aktuell;
        // Ein abgebrochenes Teilbild darf auch bei bereits frischer Generation nicht sichtbar bleiben.
        DesktopBildschutz.SchwaerzeBgra(bild);
        return (aktuell & 1) == 0 ? null : aktuell;
    }

    internal DesktopBildbereich Ziel(int teil)
    {
        var b = _teile[teil];
        // Right and bottom use the same formula as left and top, so screens that touch in desktop
        // space also touch in the canvas without gaps; long arithmetic avoids overflow.
        var x = (int)((b.X - (long)Bereich.X) * Breite / Bereich.Breite);
        var y = (int)((b.Y - (long)Bereich.Y) * Hoehe / Bereich.Hoehe);
        var rechts = (int)((b.Rechts - Bereich.X) * Breite / Bereich.Breite);
        var unten = (int)((b.Unten - Bereich.Y) * Hoehe / Bereich.Hoehe);
        return new(x, y, rechts - x, unten - y);
    }

    internal void Leere(Span<byte> ziel, int stride)
    {
        PruefePuffer(ziel.Length, Breite, Hoehe, stride);
        for (var zeile = 0; zeile < Hoehe; zeile++)
            DesktopBildschutz.SchwaerzeBgra(ziel.Slice(zeile * stride, Breite * 4));
    }

    internal void LeereTeil(int teil, Span<byte> ziel, int stride)
    {
        PruefePuffer(ziel.Length, Breite, Hoehe, stride);
        var b = Ziel(teil);
        for (var zeile = 0; zeile < b.Hoehe; zeile++)
            DesktopBildschutz.SchwaerzeBgra(ziel.Slice((b.Y + zeile) * stride + b.X * 4, b.Breite * 4));
    }

    internal void Kopiere(int teil, ReadOnlySpan<byte> quelle, int qBreite, int qHoehe,
        int qStride, Span<byte> ziel, int zStride, int vierteldrehungen = 0, bool spiegelX = false,
        bool spiegelY = false, bool tauscheRotBlau = false)
    {
        PruefePuffer(quelle.Length, qBreite, qHoehe, qStride);
        PruefePuffer(ziel.Length, Breite, Hoehe, zStride);
        if (vierteldrehungen is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(vierteldrehungen));
        var b = Ziel(teil);
        for (var zeile = 0; zeile < b.Hoehe; zeile++)
        {
            var d = ziel.Slice((b.Y + zeile) * zStride + b.X * 4, b.Breite * 4);
            // Fast path: an untransformed source of exactly the slot size is copied row by row.
            if (vierteldrehungen == 0 && !spiegelX && !spiegelY && b.Breite == qBreite && b.Hoehe == qHoehe)
            {
                quelle.Slice(zeile * qStride, qBreite * 4).CopyTo(d);
            }
            else for (var spalte = 0; spalte < b.Breite; spalte++)
            {
                // Nearest-neighbour sampling: each destination pixel picks its source pixel, and
                // quarter turns swap which destination axis drives the source column and row.
                var (sx, sy) = vierteldrehungen switch
                {
                    1 => ((long)zeile * qBreite / b.Hoehe, qHoehe - 1 - (long)spalte * qHoehe / b.Breite),
                    2 => (qBreite - 1 - (long)spalte * qBreite / b.Breite, qHoehe - 1 - (long)zeile * qHoehe / b.Hoehe),
                    3 => (qBreite - 1 - (long)zeile * qBreite / b.Hoehe, (long)spalte * qHoehe / b.Breite),
                    _ => ((long)spalte * qBreite / b.Breite, (long)zeile * qHoehe / b.Hoehe),
                };
                if (spiegelX) sx = qBreite - 1 - sx;
                if (spiegelY) sy = qHoehe - 1 - sy;
                // The checked cast throws instead of wrapping when the source offset exceeds int.
                quelle.Slice(checked((int)(sy * qStride + sx * 4)), 4).CopyTo(d.Slice(spalte * 4, 4));
            }
            // Monitorpixel sind Nutzbild, kein Transportalpha.
            for (var i = 3; i < d.Length; i += 4) d[i] = 255;
            // Swaps bytes 0 and 2 of each pixel, after alpha has been set.
            if (tauscheRotBlau) for (var i = 0; i < d.Length; i += 4) (d[i], d[i + 2]) = (d[i + 2], d[i]);
        }
    }

    private static void PruefePuffer(int laenge, int breite, int hoehe, int stride)
    {
        // Only the last row may omit padding: width 2, height 3, stride 16 needs 16*2+8=40 bytes.
        if (breite is <= 0 or > 32768 || hoehe is <= 0 or > 32768 || stride < breite * 4L
            || (long)stride * (hoehe - 1) + breite * 4L > laenge)
            throw new ArgumentException("Bildpuffer und Abmessungen passen nicht zusammen.");
    }
}
