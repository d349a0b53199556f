/*
 * Turns the live Linux monitor layout into up to four screen parts and fills each part of a shared
 * frame from the CRTC that scans it out. The constructor snapshots the layout, pairs each monitor
 * with exactly one DRM output by connector name, and keeps Bereiche and _crtcs as parallel arrays,
 * so index i is both the CRTC and the part number passed to the plan. Lies copies each part that
 * still matches the live layout and blanks the rest, holding the same lock on the DrmQuelle that
 * the constructor uses. Drehung and MischeZeiger are helpers for decoding rotation bits and
 * blending a cursor image into one part.
 */
namespace ElvaVik.Probe.MacHost;

using System.Runtime.InteropServices;
using System.Linq;

/// <summary>Reads the current DRM scanout of a Linux display group.</summary>
internal sealed class DrmVerbundquelle : ILinuxVerbundquelle, IDisposable
{
    private readonly DrmQuelle _drm;
    /// <summary>
    /// Layout snapshot taken at construction; GeometrieGueltig compares it with the live layout.
    /// </summary>
    private readonly LinuxAnordnung _lage;
    /// <summary>
    /// Parallel to Bereiche: _crtcs[i] feeds part i of the plan.
    /// </summary>
    private readonly uint[] _crtcs;
    public IReadOnlyList<DesktopBildbereich> Bereiche { get; }
    public DesktopBildbereich Desktopbereich { get; }
    internal DrmVerbundquelle(DrmQuelle drm)
    {
        _drm = drm;
        _lage = LinuxDesktoplage.Aktuell ?? throw new InvalidOperationException("Die echte Linux-Bildschirmanordnung ist noch nicht verfügbar.");
        // Output list is read under a lock on the DrmQuelle instance, the same object Lies locks.
        DrmQuelle.Ausgang[] aktuell; lock (drm) { aktuell = drm.Ausgaenge(); }
        var zuordnung = OrdneZu(_lage, aktuell);
        // Desktopbereich covers every monitor, including any that later drop out through
        // DistinctBy or Take.
        Desktopbereich = DesktopBildbereich.Umfasse(_lage.Monitore.Select(m => m.Bereich));
        // DistinctBy keeps the first pair for each area, so monitors sharing one area yield one
        // part; Take caps the parts at four.
        var paare = zuordnung.DistinctBy(z => z.Bereich).Take(4).ToArray();
        Bereiche = paare.Select(t => t.Bereich).ToArray();
        _crtcs = paare.Select(t => t.Crtc).ToArray();
    }

    /// <summary>
    /// Becomes false once the live layout differs from the snapshot, or is no longer available.
    /// </summary>
    public bool GeometrieGueltig => LinuxDesktoplage.GleicheAnordnung(_lage, LinuxDesktoplage.Aktuell);

    internal static (uint Crtc, DesktopBildbereich Bereich)[] OrdneZu(LinuxAnordnung lage, DrmQuelle.Ausgang[] ausgaenge)
    {
        var paare = new List<(uint Crtc, DesktopBildbereich Bereich)>();
        // Pairs are ordered left to right, then top to bottom, which sets the part numbering.
        foreach (var m in lage.Monitore.OrderBy(m => m.Bereich.X).ThenBy(m => m.Bereich.Y))
        {
            var treffer = ausgaenge.Where(a => Name(a.Anschluss) == Name(m.Anschluss)).ToArray();
            // Zero or several matching outputs for one monitor abort construction.
            if (treffer.Length != 1) throw new InvalidOperationException("Linux-Anschluss nicht eindeutig einer Aufnahmequelle zugeordnet.");
            paare.Add((treffer[0].Crtc, m.Bereich));
        }
        if (paare.Count == 0) throw new InvalidOperationException("Keine Verbundquelle.");
        return paare.ToArray();
    }
    /// <summary>
    /// Folds connector-name spellings, e.g. "HDMI-A-1" and "HDMI-1" both compare as "HDMI-1", and
    /// "DVI-D-2" as "DVI-2".
    /// </summary>
    private static string Name(string n) => n.Replace("HDMI-A-", "HDMI-", StringComparison.Ordinal).Replace("DVI-D-", "DVI-", StringComparison.Ordinal).Replace("DVI-I-", "DVI-", StringComparison.Ordinal);
    public int Lies(DesktopVerbund plan, byte[] bild)
    {
        // With no live layout nothing is read or blanked and 0 is returned.
        var aktuell = LinuxDesktoplage.Aktuell; if (aktuell is null) return 0;
        int gelesen = 0;
        lock (_drm)
        {
            for (var i = 0; i < _crtcs.Length; i++)
            {
                try
                {
                    // A part whose area is no longer in the live layout is skipped and keeps its
                    // previous pixels.
                    if (!aktuell.Monitore.Any(m => m.Bereich == Bereiche[i])) continue;
                    // Each failed or throwing copy blanks the part, using a row length of
                    // plan.Breite pixels at 4 bytes each.
                    if (_drm.KopiereVerbund(_crtcs[i], plan, i, bild)) gelesen++;
                    else plan.LeereTeil(i, bild, plan.Breite * 4);
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException or OverflowException or ArgumentException) { plan.LeereTeil(i, bild, plan.Breite * 4); }
            }
        }
        // Counts only the parts actually copied, not the blanked or skipped ones.
        return gelesen;
    }
    public void Dispose() { }

    internal static bool Drehung(ulong wert, out int viertel, out bool spiegelX, out bool spiegelY)
    {
        // Only a single set bit in the low nibble is accepted, e.g. 0x2 gives 3 quarters and 0x3
        // gives -1.
        viertel = (wert & 0xF) switch { 0x1 => 0, 0x2 => 3, 0x4 => 2, 0x8 => 1, _ => -1 };
        spiegelX = (wert & 0x10) != 0; spiegelY = (wert & 0x20) != 0;
        // Example: 0x12 gives viertel 3 and spiegelX, and returns true; 0x41 returns false because
        // a bit above 0x3F is set.
        return viertel >= 0 && (wert & ~0x3FUL) == 0;
    }
    internal static void MischeZeiger(DesktopVerbund plan, int teil, Span<byte> ziel, ReadOnlySpan<byte> q, int w, int h, int stride, int x, int y, int desktopW, int desktopH)
    {
        // Cursors larger than 512×512, empty sizes, a stride shorter than one row, or a source
        // buffer too short are ignored.
        if (w <= 0 || w > 512 || h <= 0 || h > 512 || desktopW <= 0 || desktopH <= 0 || stride < w * 4 || q.Length < (long)stride * h) return;
        var tb = plan.Ziel(teil);
        // Cursor edges are scaled from the desktopW/desktopH space into the part's target size and
        // clamped to it; e.g. desktopW 3840, target width 1920, x 100, w 64 gives columns 50 to
        // 82.
        var links = Math.Max(0, (int)Math.Floor(x * (double)tb.Breite / desktopW)); var oben = Math.Max(0, (int)Math.Floor(y * (double)tb.Hoehe / desktopH));
        var rechts = Math.Min(tb.Breite, (int)Math.Ceiling((x + (long)w) * tb.Breite / (double)desktopW)); var unten = Math.Min(tb.Hoehe, (int)Math.Ceiling((y + (long)h) * tb.Hoehe / (double)desktopH));
        for (var ty = oben; ty < unten; ty++) for (var tx = links; tx < rechts; tx++)
        {
            // Maps back to the source pixel, e.g. tx 50 gives 100·3840/1920−100 = 0; the unsigned
            // test below rejects negatives and values ≥ w or h.
            var cx = tx * (long)desktopW / tb.Breite - x; var cy = ty * (long)desktopH / tb.Hoehe - y;
            if ((uint)cx >= w || (uint)cy >= h) continue;
            var p = q.Slice((int)cy * stride + (int)cx * 4, 4);
            var ziele = ziel.Slice(((tb.Y + ty) * plan.Breite + tb.X + tx) * 4, 4);
            // Applies the over operator with the source colour taken as already multiplied by its
            // alpha; only the first three bytes change, so the destination alpha stays as it was.
            for (var i = 0; i < 3; i++) ziele[i] = (byte)Math.Min(255, p[i] + ziele[i] * (255 - p[3]) / 255);
        }
    }
}
