/*
 * Uploads the host picture to a remote endpoint as Base64 JSON, letting only one run proceed at a
 * time and dropping overlapping calls instead of queuing them. The SHA-256 hex of the last
 * accepted picture is kept so that an unchanged picture is not sent again, and Mobilfunk lets
 * callers skip uploads on point-to-point or wireless-WAN links.
 */
using System.Net.NetworkInformation;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Lädt das Hostbild in die Geräteliste: nur ein Lauf zugleich, nur wenn
/// eingeschaltet, nicht über Mobilfunk und nur, wenn es sich geändert hat.
/// </summary>
internal sealed class DesktopGeraetebild
{
    internal const int Breite = 192;
    internal const int Qualitaet = 82;
    internal const int MaxBytes = 65_536;
    private readonly SemaphoreSlim _platz = new(1, 1);
    private string? _hochgeladen;
    /// <summary>
    /// Accepts an empty array, or one of at most MaxBytes that begins with one of two fixed byte
    /// signatures; null fails.
    /// </summary>
    internal static bool Gueltig(byte[]? bild) =>
        bild is not null && bild.Length <= MaxBytes &&
        (bild.Length == 0 ||
         (bild.Length > 3 && bild[0] == 0xff && bild[1] == 0xd8 && bild[2] == 0xff) ||
         (bild.Length > 8 && bild[0] == 0x89 && bild[1] == 0x50 && bild[2] == 0x4e && bild[3] == 0x47));

    internal async Task SendeAsync(HttpClient http, string vermittlung, string kennung, string secret,
        Func<(bool Ein, byte[]? Bild)> stand, bool mobilfunk, CancellationToken ct)
    {
        if (!await _platz.WaitAsync(0, ct).ConfigureAwait(false)) return;
        try
        {
            var (ein, bild) = stand();
            // Switching off forgets the last hash, so the same picture is uploaded again once it
            // is switched back on.
            if (!ein) { _hochgeladen = null; return; }
            if (mobilfunk || !Gueltig(bild) || string.IsNullOrEmpty(secret)) return;
            var inhalt = bild!;
            var hash = Convert.ToHexString(SHA256.HashData(inhalt));
            if (hash == _hochgeladen) return;
            using var frist = CancellationTokenSource.CreateLinkedTokenSource(ct);
            frist.CancelAfter(TimeSpan.FromSeconds(20));
            var ziel = vermittlung.TrimEnd('/') + "/api/geraetebild";
            using var antwort = await http.PostAsJsonAsync(ziel,
                new { kennung, secret, bild = Convert.ToBase64String(inhalt) }, frist.Token).ConfigureAwait(false);
            // The state is read again after the post; if it was switched off or the picture
            // vanished meanwhile, an empty picture is posted to clear it, within the same
            // 20-second limit.
            var nach = stand();
            if (!nach.Ein || nach.Bild is null)
            {
                _hochgeladen = null;
                using var _ = await http.PostAsJsonAsync(ziel,
                    new { kennung, secret, bild = "" }, frist.Token).ConfigureAwait(false);
                return;
            }
            if (antwort.IsSuccessStatusCode) _hochgeladen = hash;
        }
        finally { _platz.Release(); }
    }

    internal static bool Mobilfunk()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType is NetworkInterfaceType.Ppp or
                    NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2);
        }
        catch (NetworkInformationException)
        {
            // An unreadable interface list counts as mobile, so SendeAsync returns without
            // posting.
            return true;
        }
    }
}
