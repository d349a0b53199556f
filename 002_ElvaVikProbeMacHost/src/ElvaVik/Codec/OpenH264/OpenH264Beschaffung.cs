using System.Runtime.InteropServices;

namespace ElvaVik.Codec.OpenH264;

/// <summary>
/// Findet die installierte OpenH264-Bibliothek (Debian: libopenh264-7). Es wird nichts
/// heruntergeladen; das Ergebnis gilt für die ganze Laufzeit.
/// </summary>
public static class OpenH264Beschaffung
{
    const string Name = "libopenh264.so.7";
    static readonly Lazy<Ergebnis> Befund = new(Suche);

    public sealed record Ergebnis(bool Erfolg, string? Pfad, string Meldung);

    public static Task<Ergebnis> StelleSicherAsync() => Task.FromResult(Befund.Value);

    /// <summary>
    /// Erst die Debian-Pfade, dann der Suchpfad des Laders. Gilt die erste Bibliothek, die sich laden
    /// lässt und einen Kodierer anbietet.
    /// </summary>
    static unsafe Ergebnis Suche()
    {
        foreach (var pfad in new[] { "/usr/lib/x86_64-linux-gnu/" + Name, "/usr/lib/aarch64-linux-gnu/" + Name, Name })
        {
            if (!NativeLibrary.TryLoad(pfad, out var bibliothek)) continue;
            try
            {
                if (!NativeLibrary.TryGetExport(bibliothek, "WelsCreateSVCEncoder", out _)) continue;
                var fassung = stackalloc uint[4];
                if (NativeLibrary.TryGetExport(bibliothek, "WelsGetCodecVersionEx", out var version))
                    ((delegate* unmanaged[Cdecl]<uint*, void>)version)(fassung);
                return new(true, pfad, $"{Name} {fassung[0]}.{fassung[1]}.{fassung[2]}");
            }
            finally { NativeLibrary.Free(bibliothek); }
        }
        return new(false, null, Name + " fehlt (Debian: apt install libopenh264-7)");
    }
}
