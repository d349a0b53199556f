using System.Runtime.InteropServices;
using ElvaVik.Codec.Abstractions;

namespace ElvaVik.Codec.OpenH264;

/// <summary>
/// H.264-Kodierer über die C-Schnittstelle von libopenh264 (Fassung 2.3): BGRA wird zu I420
/// umgerechnet, die Ausgabe ist Annex-B mit Startcodes. Alle Aufrufe laufen synchron; die
/// Aufgaben sind bereits erledigt.
/// </summary>
public sealed unsafe class OpenH264VideoEncoder : IAsyncDisposable
{
    // Größen und Feldlagen der Strukturen aus den 2.3-Kopfdateien (x86-64). Die Puffer sind großzügig
    // bemessen, damit eine Bibliothek mit längeren Strukturen nicht über das Ende schreibt.
    const int ParameterGroesse = 1024, BildGroesse = 80, StromGroesse = 8192;
    // Plätze in der Funktionstabelle von ISVCEncoder.
    const int GetDefaultParams = 2, InitializeExt = 1, Uninitialize = 3, EncodeFrame = 4, ForceIntraFrame = 6, SetOption = 7;
    const int Ueberspringen = 4, Idr = 1;

    nint _bibliothek, _kodierer;
    byte* _y, _u, _v, _strom;
    int _breite, _hoehe;
    int _schluesselbild;

    public OpenH264VideoEncoder(string libraryPath) => _bibliothek = NativeLibrary.Load(libraryPath);

    /// <summary>Eintrag der Funktionstabelle: ISVCEncoder* zeigt auf einen Zeiger auf die Tabelle.</summary>
    nint Eintrag(int platz) => (*(nint**)_kodierer)[platz];

    static void Pruefe(int ergebnis, string schritt)
    {
        if (ergebnis != 0) throw new InvalidOperationException($"OpenH264 {schritt}: Fehler {ergebnis}.");
    }

    public Task InitializeAsync(VideoEncoderOptions o)
    {
        nint kodierer;
        Pruefe(((delegate* unmanaged[Cdecl]<nint*, int>)NativeLibrary.GetExport(_bibliothek, "WelsCreateSVCEncoder"))(&kodierer),
            "WelsCreateSVCEncoder");
        _kodierer = kodierer;
        var p = (byte*)NativeMemory.AllocZeroed(ParameterGroesse);
        try
        {
            Pruefe(((delegate* unmanaged[Cdecl]<nint, byte*, int>)Eintrag(GetDefaultParams))(_kodierer, p), "GetDefaultParams");
            // Bildschirminhalt in Echtzeit, Bitratenregelung, eine zeitliche und eine räumliche Schicht.
            *(int*)p = 1;
            *(int*)(p + 4) = o.Width;
            *(int*)(p + 8) = o.Height;
            *(int*)(p + 12) = o.TargetBitrateBps;
            *(int*)(p + 16) = 1;
            *(float*)(p + 20) = o.TargetFps;
            *(int*)(p + 24) = 1;
            *(int*)(p + 28) = 1;
            *(int*)(p + 32) = o.Width;
            *(int*)(p + 36) = o.Height;
            *(float*)(p + 40) = o.TargetFps;
            *(int*)(p + 44) = o.TargetBitrateBps;
            *(int*)(p + 48) = 0;
            *(uint*)(p + 836) = (uint)o.KeyframeIntervalFrames;
            // Hintergrunderkennung und adaptive Quantisierung gibt es für Bildschirminhalt nicht.
            p[909] = 0;
            p[910] = 0;
            // Nur Fehler protokollieren. Niedrige Latenz: das Baseline-Profil kennt keine B-Bilder.
            var spur = 1;
            ((delegate* unmanaged[Cdecl]<nint, int, void*, int>)Eintrag(SetOption))(_kodierer, 25, &spur);
            Pruefe(((delegate* unmanaged[Cdecl]<nint, byte*, int>)Eintrag(InitializeExt))(_kodierer, p), "InitializeExt");
        }
        finally { NativeMemory.Free(p); }
        _breite = o.Width;
        _hoehe = o.Height;
        _y = (byte*)NativeMemory.Alloc((nuint)(_breite * _hoehe));
        _u = (byte*)NativeMemory.Alloc((nuint)(_breite / 2 * (_hoehe / 2)));
        _v = (byte*)NativeMemory.Alloc((nuint)(_breite / 2 * (_hoehe / 2)));
        _strom = (byte*)NativeMemory.Alloc(StromGroesse);
        return Task.CompletedTask;
    }

    /// <summary>Das nächste kodierte Bild wird ein Schlüsselbild (IDR).</summary>
    public void RequestKeyframe() => Interlocked.Exchange(ref _schluesselbild, 1);

    /// <summary>Kodiert ein Bild; null, wenn der Kodierer es übersprungen hat.</summary>
    public Task<EncodedFrame?> EncodeAsync(EncoderInputFrame f)
    {
        // ForceIntraFrame(bIDR, iLayerId): -1 = alle Schichten.
        if (Interlocked.Exchange(ref _schluesselbild, 0) == 1)
            ((delegate* unmanaged[Cdecl]<nint, byte, int, int>)Eintrag(ForceIntraFrame))(_kodierer, 1, -1);
        fixed (byte* q = f.Bgra) NachI420(q, f.StrideBytes);
        var bild = stackalloc byte[BildGroesse];
        new Span<byte>(bild, BildGroesse).Clear();
        *(int*)bild = 23; // videoFormatI420
        *(int*)(bild + 4) = _breite;
        *(int*)(bild + 8) = _breite / 2;
        *(int*)(bild + 12) = _breite / 2;
        *(byte**)(bild + 24) = _y;
        *(byte**)(bild + 32) = _u;
        *(byte**)(bild + 40) = _v;
        *(int*)(bild + 56) = _breite;
        *(int*)(bild + 60) = _hoehe;
        *(long*)(bild + 64) = f.TimestampMicroseconds / 1000;
        NativeMemory.Clear(_strom, StromGroesse);
        Pruefe(((delegate* unmanaged[Cdecl]<nint, byte*, byte*, int>)Eintrag(EncodeFrame))(_kodierer, bild, _strom), "EncodeFrame");
        var typ = *(int*)(_strom + 5128);
        if (typ == Ueberspringen || *(int*)(_strom + 5132) == 0) return Task.FromResult<EncodedFrame?>(null);
        // Die NAL-Einheiten tragen schon Startcodes 00 00 00 01; die Schichten werden nur aneinandergehängt.
        var ausgabe = new MemoryStream();
        for (var schicht = 0; schicht < *(int*)_strom; schicht++)
        {
            var s = _strom + 8 + schicht * 40;
            var laengen = *(int**)(s + 24);
            var summe = 0;
            for (var n = 0; n < *(int*)(s + 16); n++) summe += laengen[n];
            ausgabe.Write(new ReadOnlySpan<byte>(*(byte**)(s + 32), summe));
        }
        return Task.FromResult<EncodedFrame?>(new EncodedFrame(ausgabe.ToArray(), typ == Idr));
    }

    /// <summary>
    /// BGRA (Bytes B, G, R, A) nach I420 nach BT.601 mit begrenztem Wertebereich: Y je Pixel,
    /// U und V aus dem Mittel jedes 2×2-Blocks.
    /// </summary>
    void NachI420(byte* q, int stride)
    {
        var halb = _breite / 2;
        for (var y = 0; y < _hoehe; y += 2)
        {
            var oben = q + (long)y * stride;
            var unten = oben + stride;
            var yOben = _y + (long)y * _breite;
            var yUnten = yOben + _breite;
            for (var x = 0; x < _breite; x += 2)
            {
                int r = 0, g = 0, b = 0;
                yOben[x] = Luma(oben + x * 4, ref r, ref g, ref b);
                yOben[x + 1] = Luma(oben + x * 4 + 4, ref r, ref g, ref b);
                yUnten[x] = Luma(unten + x * 4, ref r, ref g, ref b);
                yUnten[x + 1] = Luma(unten + x * 4 + 4, ref r, ref g, ref b);
                r = (r + 2) >> 2; g = (g + 2) >> 2; b = (b + 2) >> 2;
                var i = (long)(y / 2) * halb + x / 2;
                _u[i] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                _v[i] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
            }
        }
    }

    static byte Luma(byte* p, ref int r, ref int g, ref int b)
    {
        r += p[2]; g += p[1]; b += p[0];
        return (byte)(((66 * p[2] + 129 * p[1] + 25 * p[0] + 128) >> 8) + 16);
    }

    public ValueTask DisposeAsync()
    {
        if (_kodierer != 0)
        {
            ((delegate* unmanaged[Cdecl]<nint, int>)Eintrag(Uninitialize))(_kodierer);
            ((delegate* unmanaged[Cdecl]<nint, void>)NativeLibrary.GetExport(_bibliothek, "WelsDestroySVCEncoder"))(_kodierer);
            _kodierer = 0;
        }
        NativeMemory.Free(_y); NativeMemory.Free(_u); NativeMemory.Free(_v); NativeMemory.Free(_strom);
        _y = _u = _v = _strom = null;
        if (_bibliothek != 0) NativeLibrary.Free(_bibliothek);
        _bibliothek = 0;
        return ValueTask.CompletedTask;
    }
}
