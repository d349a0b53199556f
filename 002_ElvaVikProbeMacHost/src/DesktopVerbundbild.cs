/*
 * Keeps one composite pixel buffer, sized from the plan's byte count, which producers fill part by
 * part and a reader copies out whole. Every call carries a generation. Calls older than the last
 * seen one are ignored, and a newer one clears the buffer first. All access goes through one lock.
 */
using System;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Hält das zusammengesetzte Fernbild, nicht nur die Geometrie. Bilder einer älteren Generation
/// werden verworfen; eine neue Generation leert das Bild, damit Koordinaten und Bild denselben
/// Stand sehen.
/// </summary>
internal sealed class DesktopVerbundbild
{
    private readonly DesktopVerbund _plan;
    private readonly byte[] _bild;
    private readonly object _schloss = new();
    /// <summary>
    /// Starting at -1 means the first call, even with generation 0, clears the buffer and marks it
    /// changed.
    /// </summary>
    private long _generation = -1;
    private bool _geaendert = true;

    internal DesktopVerbundbild(DesktopVerbund plan)
    {
        _plan = plan;
        _bild = new byte[plan.Bytes];
    }

    private bool Generation(long generation)
    {
        if (generation < _generation) return false;
        if (generation != _generation)
        {
            _generation = generation;
            _plan.Leere(_bild, _plan.Breite * 4);
            _geaendert = true;
        }
        return true;
    }

    internal void Aktualisiere(int teil, ReadOnlySpan<byte> quelle, int breite, int hoehe, int stride, long generation, int drehung = 0)
    {
        lock (_schloss)
        {
            // Odd generations still advance and clear the buffer, but copy no pixels; only even
            // generations write image data.
            if (!Generation(generation) || (generation & 1) != 0) return;
            _plan.Kopiere(teil, quelle, breite, hoehe, stride, _bild, _plan.Breite * 4, vierteldrehungen: drehung);
            _geaendert = true;
        }
    }

    internal void QuelleFehlt(int teil, long generation)
    {
        lock (_schloss)
        {
            if (!Generation(generation)) return;
            _plan.LeereTeil(teil, _bild, _plan.Breite * 4);
            _geaendert = true;
        }
    }

    internal bool KopiereNach(Span<byte> ziel, int stride, long generation, bool erzwingen)
    {
        lock (_schloss)
        {
            if (!Generation(generation) || (!_geaendert && !erzwingen)) return false;
            // The last row needs only Breite*4 bytes, not a full stride: Breite 100, Hoehe 50,
            // stride 400 needs 400*49+400 = 20000 bytes.
            if (stride < _plan.Breite * 4 || (long)stride * (_plan.Hoehe - 1) + _plan.Breite * 4L > ziel.Length)
                throw new ArgumentException("Zielpuffer zu klein.");
            for (var y = 0; y < _plan.Hoehe; y++)
                _bild.AsSpan(y * _plan.Breite * 4, _plan.Breite * 4)
                     .CopyTo(ziel.Slice(y * stride, _plan.Breite * 4));
            _geaendert = false;
            return true;
        }
    }
}
