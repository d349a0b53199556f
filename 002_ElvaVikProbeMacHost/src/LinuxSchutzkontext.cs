using System.Runtime.InteropServices;

namespace ElvaVik.Probe.MacHost;

internal sealed partial class LinuxSchutzkontext
{
    /// <summary>
    /// Fragt logind nach der aktiven Sitzung von seat0. Ein Benutzer gilt nur bei einer aktiven
    /// grafischen Benutzersitzung (Klasse <c>user</c>, Art <c>x11</c> oder <c>wayland</c>); ohne
    /// logind bleibt keiner.
    /// </summary>
    private void PruefeKern()
    {
        nint sitzung = 0, klasse = 0, art = 0;
        try
        {
            var uid = -1;
            var kontext = "";
            if (sd_seat_get_active("seat0", out sitzung, out var benutzer) >= 0)
            {
                var aktiv = sd_session_is_active(sitzung) > 0;
                var k = sd_session_get_class(sitzung, out klasse) >= 0 ? Marshal.PtrToStringUTF8(klasse) ?? "" : "";
                var t = sd_session_get_type(sitzung, out art) >= 0 ? Marshal.PtrToStringUTF8(art) ?? "" : "";
                if (aktiv && k == "user" && t is "x11" or "wayland") uid = (int)benutzer;
                kontext = t + "/" + k;
            }
            lock (_schloss)
            {
                Volatile.Write(ref _uid, uid);
                _kontext = kontext;
            }
        }
        finally
        {
            free(sitzung);
            free(klasse);
            free(art);
        }
    }
}
