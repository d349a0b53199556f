/*
 * Reads what the kernel display driver is currently scanning out and turns it into BGRA-ordered
 * pixel buffers, using libdrm through P/Invoke. Ebenen lists each plane that has both a
 * framebuffer and a CRTC. Bildschirme and Hole group those planes by CRTC into screens, copy the
 * largest plane and blend small ARGB overlays such as the cursor over it. Ausgaenge and
 * KopiereVerbund do the same per connected output into one part of a composite, honouring the
 * source rectangle and rotation. Abbilde maps each framebuffer into process memory (dma-buf,
 * device mapping or GPU read-back) and caches it by framebuffer id until Gib or Dispose releases
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Bildquelle aus dem Kernel-Anzeigetreiber: liest die Ebenen, aus denen der
/// Bildschirm zusammengesetzt wird, direkt über libdrm.
/// </summary>
internal sealed unsafe partial class DrmQuelle : IDisposable
{
    /// <summary>
    /// Resolved at the first P/Invoke call, so a missing library shows up as DllNotFoundException,
    /// which Pruefe turns into a failure text.
    /// </summary>
    private const string Lib = "libdrm.so.2";

    /// <summary>
    /// Abbilde treats both of these as plain row-major memory that can be mapped directly; any
    /// other modifier goes through the GPU path.
    /// </summary>
    private const ulong ModifierLinear = 0, ModifierUngueltig = 0x00ffffff_fffffffful;
    /// <summary>
    /// Only these four pixel formats are accepted by Abbilde; only ARGB overlays are blended in by
    /// Hole and KopiereVerbund.
    /// </summary>
    private const uint FormatXrgb = 0x34325258;
    private const uint FormatArgb = 0x34325241;
    private const uint FormatXbgr = 0x34324258;
    private const uint FormatAbgr = 0x34324241;

    /// <summary>
    /// Device descriptor opened by Oeffne; every libdrm call uses it and only Dispose closes it.
    /// </summary>
    private readonly int _fd;
    /// <summary>
    /// Stays null until a non-linear framebuffer forces the GPU path; Gib and Abbilde dereference
    /// it only for images with a nonzero GpuBild.
    /// </summary>
    private EglBildleser? _gpu;
    /// <summary>
    /// Cache of mapped framebuffers keyed by framebuffer id; Abbilde evicts one entry before adding
    /// once it holds four.
    /// </summary>
    private readonly Dictionary<uint, Abbild> _abbilder = new();

    public string Geraet {get;}

    /// <summary>
    /// Only Oeffne creates instances, after it has opened the descriptor.
    /// </summary>
    private DrmQuelle(int fd, string geraet)
    {
        _fd = fd;
        Geraet = geraet;
        // Ohne diese Freigabe meldet der Treiber Haupt- und Zeigerebenen nicht.
        drmSetClientCap(_fd, 2 /*DRM_CLIENT_CAP_UNIVERSAL_PLANES*/, 1);
    }

    /// <summary>
    /// Returns the first card that opens and reports at least one screen; on success grund may
    /// still hold the failure text of an earlier card, so it only means something when null comes
    /// back.
    /// </summary>
    public static DrmQuelle? Oeffne(out string grund)
    {
        grund = "keine Grafikkarte unter /dev/dri";
        // Probes card0 through card7 in order, skipping nodes that do not exist.
        for (var n = 0; n < 8;n++)
        {
            var pfad = $"/dev/dri/card{n}";
            if ( ! File.Exists(pfad))
                continue;
            // A failed open does not end the search; the errno text is kept and the next card is
            // tried.
            var fd = Libc.open(pfad, 2 /*O_RDWR*/ | 0x80000 /*O_CLOEXEC*/);
            if (fd < 0)
            {
                grund = $"{pfad} nicht zu öffnen (errno {Marshal.GetLastPInvokeError()}) — läuft der Dienst als root?";
                continue;
            }
            var quelle = new DrmQuelle(fd, pfad);
            // A card with no usable plane is disposed here, which also closes its descriptor.
            if (quelle.Bildschirme().Length == 0)
            {
                grund = $"{pfad}: kein Bildschirm aktiv";
                quelle.Dispose();
                continue;
            }
            return quelle;
        }
        // grund keeps the message from the last card that failed, or the initial text when none of
        // the nodes exist.
        return null;
    }

    /// <summary>
    /// Does a real trial read of the first screen so configuration problems surface here rather
    /// than during capture.
    /// </summary>
    public bool Pruefe(out string befund)
    {
        var bildschirme = Bildschirme();
        if (bildschirme.Length == 0)
        {
            befund = "kein aktiver Bildschirm";
            return false;
        }
        // Width and height are rounded down to even, e.g. 1367×769 becomes 1366×768 and a
        // 1366*768*4-byte buffer.
        var ziel = new byte[(bildschirme[0].Width & ~1) * (bildschirme[0].Height & ~1) * 4];
        // Exceptions thrown while mapping the framebuffer (unsupported format, no handles, mapping
        // failure, missing library or entry point) become a false result with the message as the
        // finding.
        try
        {
            if (Hole(0, bildschirme[0].Width & ~1, bildschirme[0].Height & ~1, ziel))
            {
                befund = $"{Geraet}: {bildschirme.Length} Bildschirm(e), erster {bildschirme[0].Width}×{bildschirme[0].Height}";
                return true;
            }
            befund = "Bildspeicher nicht lesbar";
            return false;
        }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            befund = e.Message;
            return false;
        }
    }

    /// <summary>
    /// Die belegten Ebenen: solche mit Bildspeicher und zugeordnetem Anzeigeablauf.
    /// </summary>
    private IReadOnlyList<Ebene> Ebenen()
    {
        // An empty list comes back when the plane resources cannot be read, which makes
        // Bildschirme empty and Oeffne skip the card.
        var ergebnis = new List<Ebene>();
        var ebenen = drmModeGetPlaneResources(_fd);
        if (ebenen == null)
            return ergebnis;
        try
        {
            // Each plane, framebuffer and the resource list is freed in its own finally, so the
            // continue statements still release them.
            for (var n = 0; n < (long)ebenen->count_planes;n++)
            {
                var ebene = drmModeGetPlane(_fd, ebenen->planes[n]);
                if (ebene == null)
                    continue;
                try
                {
                    // Planes without a framebuffer or without a CRTC are not visible and are
                    // skipped.
                    if (ebene->fb_id == 0 || ebene->crtc_id == 0)
                        continue;
                    // The framebuffer is queried only for its size; the mapping itself happens
                    // later in Abbilde.
                    var fb = drmModeGetFB2(_fd, ebene->fb_id);
                    if (fb == null)
                        continue;
                    try
                    {
                        ergebnis.Add(new Ebene(ebene->plane_id, ebene->crtc_id, ebene->fb_id,
                            (int)ebene->crtc_x, (int)ebene->crtc_y, (int)fb->width, (int)fb->height));
                        SchliesseHandles(fb);
                    }
                    finally
                    {
                        drmModeFreeFB2(fb);
                    }
                }
                finally
                {
                    drmModeFreePlane(ebene);
                }
            }
        }
        finally
        {
            drmModeFreePlaneResources(ebenen);
        }
        return ergebnis;
    }

    private readonly record struct Ebene(
        uint PlaneId,
        uint CrtcId,
        uint FbId,
        int X,
        int Y,
        int Breite,
        int Hoehe);

    /// <summary>
    /// Screen i here corresponds to index i in Hole, because both group by CRTC, keep the largest
    /// plane, drop widths under 320 and sort by CRTC id.
    /// </summary>
    public Bildschirm[] Bildschirme()
    {
        var x = 0;
        // Per CRTC the plane with the largest area stands for the screen, so a cursor plane never
        // becomes a screen of its own.
        return (from e in Ebenen()
                group e by e.CrtcId into g
                select g.MaxBy(e => e.Breite * e.Hoehe)
                into ebene
                where ebene.Breite >= 320
                orderby ebene.CrtcId
                select ebene).Select((e, i) =>
                {
                    // Nebeneinander angeordnet, nicht deckungsgleich.
                    var neu = new Bildschirm(x, 0, e.Breite, e.Hoehe, i == 0);
                    // Screens are laid out left to right: with widths 1920 and 1280 the second
                    // starts at x = 1920, and only the first gets true as its last argument.
                    x += e.Breite;
                    return neu;
                }).ToArray();
    }

    /// <summary>
    /// Kopiert die Hauptebene des Bildschirms mit der angegebenen Nummer ins Bild
    /// und mischt kleine darüberliegende Ebenen, etwa den Mauspfeil, hinein.
    /// </summary>
    public bool Hole(int nummer, int breite, int hoehe, byte[] bild)
    {
        // Groups are kept whole so the overlay loop below can find the other planes of the chosen
        // CRTC.
        var gruppen = (from e in Ebenen()
                      group e by e.CrtcId into g
                      orderby g.Key
                      select g).ToList();
        var alle = (from g in gruppen
                    select g.MaxBy(e => e.Breite * e.Hoehe)
                    into e
                    where e.Breite >= 320
                    select e).ToList();
        // An index past the last screen yields false rather than an exception.
        if (nummer >= alle.Count)
            return false;
        var ebene = alle[nummer];
        // May throw for unsupported formats or unmappable memory; unlike Pruefe, this method does
        // not catch.
        var abbild = Abbilde(ebene.FbId);
        if (abbild == null)
            return false;
        fixed (byte* ziel = bild)
        {
            // Bytes per row copied: the narrower of target and framebuffer, e.g. 1920 pixels give
            // 7680 bytes.
            var zeile = Math.Min(breite, abbild.Breite) * 4;
            for (var y = 0; y < Math.Min(hoehe, abbild.Hoehe);y++)
            {
                // The source advances by the framebuffer pitch, the target by breite*4, so padding
                // at the end of source rows is dropped.
                Buffer.MemoryCopy(abbild.Daten + abbild.Versatz + (long)y * abbild.Pitch, ziel + (long)y * breite * 4, zeile, zeile);
            }
            // ABGR and XBGR framebuffers are converted in place so the result has the same byte
            // order as the other formats.
            if (abbild.Tauschen)
                TauscheRotBlau(ziel, breite * hoehe);
            // Ebenen, die auf demselben Bildschirm überlagert zu sehen sind, etwa der Mauspfeil.
            foreach (var ueber in gruppen.First(g => g.Key == ebene.CrtcId).Where(
                        e => e.PlaneId != ebene.PlaneId && e.Breite <= 512))
            {
                // Overlays are limited to planes at most 512 pixels wide on the same CRTC; only
                // ARGB ones are blended.
                var zweit = Abbilde(ueber.FbId);
                // The overlay position comes from the CRTC_X and CRTC_Y plane properties and
                // defaults to the top-left corner when they are absent.
                var lage = Eigenschaften(ueber.PlaneId);
                if (zweit != null && zweit.Format == FormatArgb)
                    Mische(zweit, (int)lage.GetValueOrDefault("CRTC_X", 0ul), (int)lage.GetValueOrDefault("CRTC_Y", 0ul), ziel, breite, hoehe);
            }
        }
        // Drops cached mappings whose framebuffer id is no longer on any plane.
        if (_abbilder.Count > 12)
            LeereZwischenspeicher(gruppen.SelectMany(g => g).Select(e => e.FbId).ToHashSet());
        return true;
    }

    /// <summary>
    /// Clips each cursor pixel against the target, skips fully transparent ones and blends the
    /// first three channels.
    /// </summary>
    private static void Mische(Abbild z, int x0, int y0, byte* ziel, int breite, int hoehe)
    {
        for (var y = 0;y < z.Hoehe;y++)
        {
            var zy = y0 + y;
            if (zy < 0 || zy >= hoehe)
                continue;
            var zeile = z.Daten + z.Versatz + (long)y * z.Pitch;
            for (var x = 0;x < z.Breite;x++)
            {
                var zx = x0 + x;
                if (zx < 0 || zx >= breite)
                    continue;
                var p = zeile + x * 4;
                // Byte 3 is used as the pixel's alpha.
                var a = p[3];
                if (a == 0)
                continue;
                // The target is addressed as a tightly packed buffer with breite pixels per row.
                var d = ziel + ((long)zy * breite + zx) * 4;
                // Computes source plus destination times (255 - alpha)/255, i.e. premultiplied
                // blending; with alpha 128, source 100 and destination 200 this gives 100 +
                // 25400/255 = 199, and Math.Min keeps sums above 255 in range.
                for (var n = 0;n < 3;n++)
                    d[n] = (byte)Math.Min(0xff, p[n] + d[n] * (0xff - a) / 0xff);
            }
        }
    }

    /// <summary>
    /// Returns the cached mapping for the framebuffer or creates one; throws when the framebuffer
    /// cannot be read at all, null only when libdrm no longer knows the id.
    /// </summary>
    private Abbild? Abbilde(uint fbId)
    {
        if (_abbilder.TryGetValue(fbId, out var bestand))
        {
            // GPU-read images are copied into their memory again on every hit so the caller sees
            // the current frame; directly mapped images are returned as they are.
            if (bestand.GpuBild != 0)
                _gpu!.Lies(bestand.GpuBild, bestand.Breite, bestand.Hoehe, bestand.Daten);
            return bestand;
        }
        // Evicts whichever entry the dictionary enumerates first before adding a new one, keeping
        // the cache at four entries.
        if (_abbilder.Count >= 4)
        {
            var ersterDurchlauf = _abbilder.First();
            Gib(ersterDurchlauf.Value);
            _abbilder.Remove(ersterDurchlauf.Key);
        }
        var fb = drmModeGetFB2(_fd, fbId);
        if (fb == null)
            return null;
        try
        {
            // A zero handle means the driver did not hand out a buffer handle, so nothing can be
            // mapped.
            if (fb->handles[0] == 0)
                throw new InvalidOperationException("Der Treiber gibt keine Puffer-Handles heraus (Dienst nicht als root?).");
            var format = fb->pixel_format;
            if (format is not (FormatArgb or FormatXrgb or FormatAbgr or FormatXbgr))
                throw new NotSupportedException($"Pixelformat 0x{format:x8} wird nicht unterstützt.");
            // Tiled or compressed layouts cannot be read row by row, so those go to AbbildeGpu and
            // are cached like mapped ones.
            if (fb->modifier != ModifierLinear && fb->modifier != ModifierUngueltig)
            {
                // Nicht linear abgelegter Speicher ist nur über die Grafikkarte lesbar.
                var gpueinblendung = AbbildeGpu(fb);
                _abbilder[fbId] = gpueinblendung;
                return gpueinblendung;
            }
            // Only plane 0 of the framebuffer (handle, pitch and offset at index 0) is used, which
            // suffices for these single-plane formats.
            var abbild = new Abbild
            {
                Pitch = (int)fb->pitches[0],
                Breite = (int)fb->width,
                Hoehe = (int)fb->height,
                Format = format,
                Tauschen = format == FormatAbgr || format == FormatXbgr,
                Versatz = (long)fb->offsets[0],
            };
            // Mapping length covers the start offset plus every row, e.g. offset 0, pitch 7680 and
            // height 1080 give 8,294,400 bytes.
            abbild.Laenge = abbild.Versatz + (long)abbild.Pitch * abbild.Hoehe;
            // First attempt: export the buffer as a dma-buf descriptor and map that from offset 0.
            if (drmPrimeHandleToFD(_fd, fb->handles[0], 0x80000, out var fd) == 0)
            {
                // The descriptor stays open with the mapping and is closed by Gib; if mapping
                // fails it is closed right away.
                var bild = Libc.mmap(nint.Zero, (nuint)abbild.Laenge, 0x1, 0x1, fd, 0);
                if (bild != Libc.MAP_FAILED)
                {
                    abbild.Daten = (byte*)bild;
                    abbild.PrimeFd = fd;
                }
                else
                    Libc.close(fd);
            }
            // Second attempt when the export or its mapping failed: the ioctl fills in an offset
            // that is then mapped on the device descriptor itself.
            if (abbild.Daten == null)
            {
                var abbildung = new MapDumb { handle = fb->handles[0] };
                if (Libc.ioctl(_fd, 0xc01064b3u, &abbildung) == 0)
                {
                    var bild = Libc.mmap(nint.Zero, (nuint)abbild.Laenge, 0x1, 0x1, _fd, (long)abbildung.offset);
                    if (bild != Libc.MAP_FAILED)
                    {
                        abbild.Daten = (byte*)bild;
                    }
                }
            }
            // The errno reported is that of the last failed native call.
            if (abbild.Daten == null)
                throw new InvalidOperationException($"Bildspeicher nicht einblendbar (errno {Marshal.GetLastPInvokeError()}).");
            _abbilder[fbId] = abbild;
            return abbild;
        }
        finally
        {
            // Runs on every path, including the exceptions above, so the handles and the libdrm
            // structure are always released.
            SchliesseHandles(fb);
            drmModeFreeFB2(fb);
        }
    }

    /// <summary>
    /// Releases every cached mapping whose framebuffer id is not in the given set.
    /// </summary>
    private void LeereZwischenspeicher(HashSet<uint> aktuell)
    {
        foreach (var fbId in _abbilder.Keys.Where(k => !aktuell.Contains(k)).ToList())
        {
            Gib(_abbilder[fbId]);
            _abbilder.Remove(fbId);
        }
    }

    /// <summary>
    /// Undoes whatever Abbilde set up: GPU images free their image and heap copy, mapped images are
    /// unmapped with the stored length, and an exported descriptor is closed.
    /// </summary>
    private void Gib(Abbild abbild)
    {
        if (abbild.GpuBild != 0)
        {
            _gpu!.Gib(abbild.GpuBild);
            NativeMemory.Free(abbild.Daten);
        }
        else if (abbild.Daten != null)
            Libc.munmap((nint)abbild.Daten, (nuint)abbild.Laenge);
        if (abbild.PrimeFd >= 0)
            Libc.close(abbild.PrimeFd);
    }

    /// <summary>
    /// Images are released before the GPU reader is disposed, because Gib still needs the reader
    /// for GPU images; the device descriptor is closed last.
    /// </summary>
    public void Dispose()
    {
        foreach (var abbild in _abbilder.Values)
            Gib(abbild);
        _abbilder.Clear();
        _gpu?.Dispose();
        _gpu = null;
        Libc.close(_fd);
    }

    /// <summary>
    /// Die angeschlossenen Ausgänge dieses Grafikgeräts, jeweils mit ihrem Anzeigeablauf.
    /// </summary>
    internal Ausgang[] Ausgaenge()
    {
        // Finds connectors through sysfs, where the device's entries are named after it, e.g.
        // "card1-DP-2" for card1.
        var ergebnis = new List<Ausgang>();
        // At most 64 sysfs entries are examined.
        foreach (var verzeichnis in Directory.EnumerateDirectories("/sys/class/drm", Path.GetFileName(Geraet) + "-*").Take(64))
        {
            var datei = Path.Combine(verzeichnis, "connector_id");
            // Entries without a readable numeric connector_id are skipped.
            if ( ! File.Exists(datei) || !uint.TryParse(File.ReadAllText(datei).Trim(), out var id))
                continue;
            var anschluss = drmModeGetConnector(_fd, id);
            if (anschluss == null)
                continue;
            try
            {
                // Connectors with no encoder or not in the connected state are skipped; the
                // finally still frees the connector.
                if (anschluss->encoder_id == 0 || anschluss->connection != 1)
                    continue; // nicht angeschlossen
                var kodierer = drmModeGetEncoder(_fd, anschluss->encoder_id);
                if (kodierer == null)
                    continue;
                try
                {
                    // The connector name is the sysfs entry with the device name and its dash cut
                    // off, so "card1-DP-2" becomes "DP-2".
                    if (kodierer->crtc_id != 0)
                        ergebnis.Add(new Ausgang(kodierer->crtc_id, Path.GetFileName(verzeichnis)[(Path.GetFileName(Geraet).Length + 1)..]));
                }
                finally
                {
                    drmModeFreeEncoder(kodierer);
                }
            }
            finally
            {
                drmModeFreeConnector(anschluss);
            }
        }
        return ergebnis.ToArray();
    }

    /// <summary>
    /// Pairs a CRTC id with the connector name it drives.
    /// </summary>
    internal sealed record Ausgang(uint Crtc, string Anschluss);

    /// <summary>
    /// Kopiert das Bild eines Anzeigeablaufs (Hauptebene und Mauspfeil) unter
    /// Beachtung von Ausschnitt und Drehung in einen Teil des Verbunds. Liefert
    /// false, wenn das nicht möglich ist.
    /// </summary>
    internal bool KopiereVerbund(uint crtc, DesktopVerbund plan, int teil, byte[] bild)
    {
        // No visible plane on this CRTC means there is nothing to copy.
        var ebenen = Ebenen().Where(e => e.CrtcId == crtc).ToArray();
        if (ebenen.Length == 0)
            return false;
        // Die Hauptebene: bevorzugt die als primär gemeldete, sonst die größte.
        var haupt = ebenen.MaxBy(e => (long)e.Breite * e.Hoehe);
        // Properties of each plane are read at most once in this selection loop; the first plane
        // with type 1 replaces the largest one.
        var eig = Eigenschaften(haupt.PlaneId);
        foreach (var ebene in ebenen)
        {
            var e = ebene.PlaneId == haupt.PlaneId ? eig : Eigenschaften(ebene.PlaneId);
            if (e.TryGetValue("type", out var typ) && typ == 1 /*PRIMARY*/)
            {
                haupt = ebene;
                eig = e;
                break;
            }
        }
        // Main planes larger than 6000×6000 pixels are refused.
        if ((long)haupt.Breite * haupt.Hoehe > 6000 * 6000)
            return false;
        var abbild = Abbilde(haupt.FbId);
        if (abbild == null)
            return false;
        // Welcher Ausschnitt gezeigt wird und mit welcher Drehung und Spiegelung.
        var crtcX = 0u;
        var crtcY = 0u;
        var crtcBreite = (uint)abbild.Breite;
        var crtcHoehe = (uint)abbild.Hoehe;
        // Without plane source properties the CRTC's own position and size define the shown area;
        // if the CRTC has no valid mode the whole framebuffer is used.
        var zustand = drmModeGetCrtc(_fd, crtc);
        if (zustand != null)
        {
            try
            {
                if (zustand->mode_valid != 0)
                {
                    crtcX = zustand->x;
                    crtcY = zustand->y;
                    crtcBreite = zustand->width;
                    crtcHoehe = zustand->height;
                }
            }
            finally
            {
                drmModeFreeCrtc(zustand);
            }
        }
        // SRC_* values are 16.16 fixed point, so the CRTC defaults are shifted left by 16; e.g. a
        // width of 1920 becomes 125829120.
        var x = eig.GetValueOrDefault("SRC_X", (ulong)crtcX << 16);
        var y = eig.GetValueOrDefault("SRC_Y", (ulong)crtcY << 16);
        var breiteRoh = eig.GetValueOrDefault("SRC_W", (ulong)crtcBreite << 16);
        var hoeheRoh = eig.GetValueOrDefault("SRC_H", (ulong)crtcHoehe << 16);
        // Any fractional part makes the plane unsupported, because the copy only works on whole
        // pixels.
        if (((x | y | breiteRoh | hoeheRoh) & 0xffff) != 0)
            return false;
        var x0 = checked((int)(x >> 16));
        var y0 = checked((int)(y >> 16));
        var breite = checked((int)(breiteRoh >> 16));
        var hoehe = checked((int)(hoeheRoh >> 16));
        // Bounds are compared in long so an offset plus size cannot overflow before the check.
        if (breite <= 0 || hoehe <= 0 || x0 < 0 || y0 < 0 || x0 + (long)breite > abbild.Breite
            || y0 + (long)hoehe > abbild.Hoehe)
            return false;
        // Without a rotation property the value 1 is assumed; values Drehung rejects end the copy
        // with false.
        var drehung = eig.GetValueOrDefault("rotation", 1ul);
        if (!DrmVerbundquelle.Drehung(drehung, out var transformation, out var senkrecht, out var waagerecht))
            return false;
        // Starts at row y0, column x0; the length is all full rows but the last plus one row of
        // breite pixels, e.g. pitch 7680, height 1080 and width 1920 give 7680*1079 + 7680 bytes.
        var quelle = new ReadOnlySpan<byte>(abbild.Daten + abbild.Versatz + (long)y0 * abbild.Pitch + x0 * 4L,
            checked(abbild.Pitch * (hoehe - 1) + breite * 4));
        // The target stride is the full composite width, so this part lands beside the others in
        // the same buffer.
        plan.Kopiere(teil, quelle, breite, hoehe, abbild.Pitch, bild, plan.Breite * 4,
            transformation, senkrecht, waagerecht, abbild.Tauschen);
        // Der Mauspfeil ist eine eigene Ebene und liegt nicht im Bild der
        // Hauptebene; er wird eigens hineingemischt.
        var drehungZeigerX = checked((int)eig.GetValueOrDefault("CRTC_W", (ulong)((transformation & 1) == 0 ? breite : hoehe)));
        var drehungZeigerY = checked((int)eig.GetValueOrDefault("CRTC_H", (ulong)((transformation & 1) == 0 ? hoehe : breite)));
        // Only small planes reporting type 2 and in ARGB format are blended as the pointer.
        foreach (var ebene in ebenen.Where(e => e.PlaneId != haupt.PlaneId && e.Breite <= 512 && e.Hoehe <= 512))
        {
            var zeiger = Eigenschaften(ebene.PlaneId);
            if ( ! zeiger.TryGetValue("type", out var typ) || typ != 2 /*CURSOR*/)
            continue;
            var zweit = Abbilde(ebene.FbId);
            if (zweit == null || zweit.Format != FormatArgb)
                continue;
            // The pointer position prefers the CRTC_X and CRTC_Y properties and falls back to the
            // plane's own crtc_x and crtc_y.
            var ausgeglichenX = (int)zeiger.GetValueOrDefault("CRTC_X", (ulong)ebene.X);
            var ausgeglichenY = (int)zeiger.GetValueOrDefault("CRTC_Y", (ulong)ebene.Y);
            DrmVerbundquelle.MischeZeiger(plan, teil, bild,
            new ReadOnlySpan<byte>(zweit.Daten + zweit.Versatz, checked(zweit.Pitch * zweit.Hoehe)),
            zweit.Breite, zweit.Hoehe, zweit.Pitch, ausgeglichenX, ausgeglichenY, drehungZeigerX, drehungZeigerY);
        }
        return true;
    }

    [DllImport(Lib)]
    private static extern int drmSetClientCap(int fd, ulong cap, ulong value);

    [DllImport(Lib)]
    private static extern unsafe PlaneRes* drmModeGetPlaneResources(int fd);

    [DllImport(Lib)]
    private static extern unsafe void drmModeFreePlaneResources(PlaneRes* r);

    [DllImport(Lib)]
    private static extern unsafe DrmPlane* drmModeGetPlane(int fd, uint id);

    [DllImport(Lib)]
    private static extern unsafe void drmModeFreePlane(DrmPlane* p);

    [DllImport(Lib)]
    private static extern unsafe DrmFb2* drmModeGetFB2(int fd, uint id);

    [DllImport(Lib)]
    private static extern unsafe void drmModeFreeFB2(DrmFb2* fb);

    /// <summary>
    /// SetLastError lets the errno of a failed export be read with Marshal.GetLastPInvokeError.
    /// </summary>
    [DllImport(Lib, SetLastError = true)]
    private static extern int drmPrimeHandleToFD(int fd, uint handle, int flags, out int primeFd);

    [DllImport(Lib)]
    private static extern unsafe Connector* drmModeGetConnector(int fd, uint id);

    [DllImport(Lib)]
    private static extern unsafe void drmModeFreeConnector(Connector* p);

    [DllImport(Lib)]
    private static extern unsafe Encoder* drmModeGetEncoder(int fd, uint id);

    [DllImport(Lib)]
    private static extern unsafe void drmModeFreeEncoder(Encoder* p);

    [DllImport(Lib)]
    private static extern unsafe Crtc* drmModeGetCrtc(int fd, uint id);

    [DllImport(Lib)]
    private static extern unsafe void drmModeFreeCrtc(Crtc* p);

    [DllImport(Lib)]
    private static extern unsafe ObjectProperties* drmModeObjectGetProperties(int fd, uint id, uint type);

    [DllImport(Lib)]
    private static extern unsafe void drmModeFreeObjectProperties(ObjectProperties* p);

    [DllImport(Lib)]
    private static extern unsafe Property* drmModeGetProperty(int fd, uint id);

    [DllImport(Lib)]
    private static extern unsafe void drmModeFreeProperty(Property* p);

    /// <summary>
    /// Cached view of one framebuffer; either mapped directly or, when GpuBild is nonzero, filled
    /// from the GPU into heap memory.
    /// </summary>
    private sealed class Abbild
    {
        /// <summary>
        /// Start of the mapping or allocation; the first pixel lies Versatz bytes further on.
        /// </summary>
        public byte* Daten;
        /// <summary>
        /// Length passed to munmap; it must equal the length used when mapping.
        /// </summary>
        public long Laenge;
        /// <summary>
        /// Byte offset of the first pixel taken from plane 0 of the framebuffer.
        /// </summary>
        public long Versatz;
        public int Pitch;
        public int Breite;
        public int Hoehe;
        public uint Format;
        /// <summary>
        /// Set for ABGR and XBGR, so red and blue have to be swapped to match the other formats.
        /// </summary>
        public bool Tauschen;
        public nint GpuBild;
        /// <summary>
        /// -1 means no exported descriptor belongs to this image.
        /// </summary>
        public int PrimeFd = -1;
    }

    /// <summary>
    /// Read only through pointers returned by libdrm, so the field order and sizes must match the
    /// native layout up to the last declared field.
    /// </summary>
    private struct Connector
    {
        public uint connector_id;
        public uint encoder_id;
        public uint connector_type;
        public uint connector_type_id;
        public int connection;
    }
    private struct Crtc
    {
        public uint crtc_id;
        public uint buffer_id;
        public uint x;
        public uint y;
        public uint width;
        public uint height;
        public int mode_valid;
    }
    /// <summary>
    /// Layout must match the native framebuffer structure exactly up to offsets, since handles,
    /// pitches and offsets are read by index.
    /// </summary>
    private struct DrmFb2
    {
        public uint fb_id;
        public uint width;
        public uint height;
        public uint pixel_format;
        public ulong modifier;
        public uint flags;
        public fixed uint handles[4];
        public fixed uint pitches[4];
        public fixed uint offsets[4];
    }
    /// <summary>
    /// Fields are read through the pointer from drmModeGetPlane; the formats pointer is kept only
    /// so the later fields land at the right offsets.
    /// </summary>
    private unsafe struct DrmPlane
    {
        public uint count_formats;
    public uint* formats;
    public uint plane_id;
    public uint crtc_id;
    public uint fb_id;
    public uint crtc_x;
    public uint crtc_y;
    public uint x;
    public uint y;
    public uint possible_crtcs;
    public uint gamma_size;
    }
    private struct Encoder
    {
        public uint encoder_id;
        public uint encoder_type;
        public uint crtc_id;
    }
    private struct GemClose
    {
        public uint handle;
    public uint pad;
    }
    /// <summary>
    /// Filled by the ioctl in Abbilde: handle goes in, offset comes back as the mapping offset on
    /// the device descriptor.
    /// </summary>
    private struct MapDumb
    {
        public uint handle;
    public uint pad;
    public ulong offset;
    }
    /// <summary>
    /// Parallel arrays of count_props property ids and values.
    /// </summary>
    private struct ObjectProperties
    {
        public uint count_props;
        public uint* props;
        public ulong* prop_values;
    }
    private struct PlaneRes
    {
        public uint count_planes;
    public uint* planes;
    }
    /// <summary>
    /// Name is a fixed 32-byte field of the native property structure.
    /// </summary>
    private struct Property
    {
        public uint prop_id;
        public uint flags;
        public fixed byte name[32];
    }
}
