using System.Globalization;
using System.Net;

namespace ElvaVik.Console.Wpf;

/// <summary>Sortiert Wegkandidaten des Rechners aus, die nie zu einem Netzweg führen können.</summary>
internal static class Netzwegfilter
{
    /// <summary>
    /// True für eine leere oder unlesbare Kandidatenzeile
    /// (<c>candidate:&lt;f&gt; &lt;k&gt; udp|tcp &lt;prio&gt; &lt;adresse&gt; &lt;port&gt; typ &lt;art&gt; …</c>),
    /// für verbindungslokale Adressen (169.254.0.0/16, fe80::/10) und für mDNS-Namen (<c>.local</c>).
    /// Die Schleife 127.0.0.1 gilt nicht als aussichtslos.
    /// </summary>
    public static bool IstAussichtslos(string? kandidat)
    {
        if (string.IsNullOrWhiteSpace(kandidat)) return true;
        var teile = kandidat.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (teile.Length < 8
            || !teile[0].StartsWith("candidate:", StringComparison.OrdinalIgnoreCase)
            || !(teile[2].Equals("udp", StringComparison.OrdinalIgnoreCase) || teile[2].Equals("tcp", StringComparison.OrdinalIgnoreCase))
            || !ulong.TryParse(teile[3], NumberStyles.None, CultureInfo.InvariantCulture, out _)
            || !ushort.TryParse(teile[5], NumberStyles.None, CultureInfo.InvariantCulture, out _)
            || teile[6] != "typ")
            return true;
        var adresse = teile[4];
        if (adresse.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return true;
        if (!IPAddress.TryParse(adresse, out var ip)) return false;
        if (ip.IsIPv6LinkLocal) return true;
        var b = ip.GetAddressBytes();
        return b.Length == 4 && b[0] == 169 && b[1] == 254;
    }
}
