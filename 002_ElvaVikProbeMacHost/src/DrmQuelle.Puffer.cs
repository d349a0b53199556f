using System.Runtime.InteropServices;
using System.Text;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Pufferverwaltung der DRM-Quelle: Handles schließen, Ebeneneigenschaften lesen und
/// gekachelte Bildspeicher über die Grafikkarte lesen.
/// </summary>
internal sealed unsafe partial class DrmQuelle
{
    /// <summary>
    /// drmModeGetFB2 gibt (mit Root-Rechten) neue GEM-Handles heraus; jedes verschiedene wird
    /// wieder geschlossen. Eine schon bestehende Einblendung bleibt gültig.
    /// </summary>
    private void SchliesseHandles(DrmFb2* fb)
    {
        for (var i = 0; i < 4; i++)
        {
            var handle = fb->handles[i];
            var doppelt = false;
            for (var j = 0; j < i; j++) doppelt |= fb->handles[j] == handle;
            if (handle == 0 || doppelt) continue;
            var schliessen = new GemClose { handle = handle };
            Libc.ioctl(_fd, 0x40086409 /*DRM_IOCTL_GEM_CLOSE*/, &schliessen);
        }
    }

    /// <summary>Tauscht Byte 0 und 2 jedes Pixels (ABGR/XBGR → BGRA).</summary>
    private static void TauscheRotBlau(byte* bild, int pixel)
    {
        for (long i = 0; i < pixel; i++)
        {
            var p = bild + i * 4;
            (p[0], p[2]) = (p[2], p[0]);
        }
    }

    /// <summary>
    /// Die Eigenschaften einer Ebene nach Namen (type, SRC_*, CRTC_*, rotation). Ohne Antwort leer,
    /// die Aufrufer haben dann ihre Vorgaben.
    /// </summary>
    private Dictionary<string, ulong> Eigenschaften(uint planeId)
    {
        var ergebnis = new Dictionary<string, ulong>();
        var liste = drmModeObjectGetProperties(_fd, planeId, 0xeeeeeeee /*DRM_MODE_OBJECT_PLANE*/);
        if (liste == null)
            return ergebnis;
        try
        {
            for (var i = 0; i < liste->count_props; i++)
            {
                var eigenschaft = drmModeGetProperty(_fd, liste->props[i]);
                if (eigenschaft == null)
                    continue;
                try
                {
                    var name = new ReadOnlySpan<byte>(eigenschaft->name, 32);
                    var ende = name.IndexOf((byte)0);
                    ergebnis[Encoding.ASCII.GetString(ende < 0 ? name : name[..ende])] = liste->prop_values[i];
                }
                finally
                {
                    drmModeFreeProperty(eigenschaft);
                }
            }
        }
        finally
        {
            drmModeFreeObjectProperties(liste);
        }
        return ergebnis;
    }

    /// <summary>
    /// Gekachelter Bildspeicher: als dma-buf in EGL eingeführt und über die Grafikkarte linear nach
    /// BGRA gelesen. Das Ergebnis ist eine eigene Kopie, die bei jedem Treffer neu gelesen wird.
    /// </summary>
    private Abbild AbbildeGpu(DrmFb2* fb)
    {
        var ebenen = new List<int>();
        for (var i = 0; i < 4; i++)
            if (fb->handles[i] != 0) ebenen.Add(i);
        var fds = new int[ebenen.Count];
        Array.Fill(fds, -1);
        nint bild = 0;
        try
        {
            for (var n = 0; n < fds.Length; n++)
            {
                if (drmPrimeHandleToFD(_fd, fb->handles[ebenen[n]], 0x80000 /*O_CLOEXEC*/, out var fd) != 0)
                    throw new InvalidOperationException($"Bildspeicher nicht exportierbar (errno {Marshal.GetLastPInvokeError()}).");
                fds[n] = fd;
            }
            _gpu ??= new EglBildleser(_fd);
            bild = _gpu.Importiere((int)fb->width, (int)fb->height, fb->pixel_format, fb->modifier, fds,
                ebenen.Select(i => fb->offsets[i]).ToArray(), ebenen.Select(i => fb->pitches[i]).ToArray());
        }
        finally
        {
            // EGL hält eine eigene Referenz auf den Puffer.
            foreach (var fd in fds)
                if (fd >= 0) Libc.close(fd);
        }
        int breite = (int)fb->width, hoehe = (int)fb->height;
        var laenge = (long)breite * hoehe * 4;
        var daten = (byte*)NativeMemory.Alloc((nuint)laenge);
        try
        {
            _gpu.Lies(bild, breite, hoehe, daten);
        }
        catch
        {
            NativeMemory.Free(daten);
            _gpu.Gib(bild);
            throw;
        }
        return new Abbild
        {
            GpuBild = bild, Daten = daten, Pitch = breite * 4, Breite = breite, Hoehe = hoehe,
            Format = fb->pixel_format, Tauschen = false, Versatz = 0, Laenge = laenge, PrimeFd = -1,
        };
    }
}
