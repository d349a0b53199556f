/*
 * Checks Android packages with SHA-256. GleicherHerausgeber requires the exact expected package
 * name and equal, non-empty sets of certificate fingerprints for the installed and downloaded
 * copies, so order and duplicates do not matter. PruefsummeStimmtAsync compares a stream's hash
 * with an expected hex string.
 */
using System.Security.Cryptography;

namespace ElvaVik.Probe.Kern
{
    public static class AndroidPaketpruefung
    {
        public static bool GleicherHerausgeber(string erwartet, string paket, IEnumerable<byte[]> installiert, IEnumerable<byte[]> heruntergeladen)
        {
            if (paket != erwartet)
            {
                return false;
            }

            HashSet<string>? vorhanden = Fingerabdruecke(installiert);
            HashSet<string>? neu = Fingerabdruecke(heruntergeladen);
            return vorhanden != null && vorhanden.Count > 0 && neu != null && neu.Count > 0 && vorhanden.SetEquals(neu);
        }

        private static HashSet<string>? Fingerabdruecke(IEnumerable<byte[]> zertifikate)
        {
            HashSet<string> abdruecke = new(StringComparer.Ordinal);
            foreach (byte[] zertifikat in zertifikate)
            {
                // One empty certificate makes the whole set unusable, so GleicherHerausgeber
                // returns false.
                if (zertifikat.Length == 0)
                {
                    return null;
                }

                abdruecke.Add(Convert.ToHexString(SHA256.HashData(zertifikat)));
            }

            return abdruecke;
        }

        public static async Task<bool> PruefsummeStimmtAsync(Stream quelle, string erwartet)
        {
            // The expected value must be exactly 64 hex digits. The hash covers the stream from
            // its current position, and the case of the hex digits is ignored.
            if (erwartet.Length != 64 || !erwartet.All(Uri.IsHexDigit))
            {
                return false;
            }

            byte[] summe = await SHA256.HashDataAsync(quelle);
            return Convert.ToHexString(summe).Equals(erwartet, StringComparison.OrdinalIgnoreCase);
        }
    }
}
