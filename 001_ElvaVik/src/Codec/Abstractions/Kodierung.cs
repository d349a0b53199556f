namespace ElvaVik.Codec.Abstractions;

/// <summary>Einstellungen eines Videokodierers, unabhängig vom Kodierer selbst.</summary>
public sealed record VideoEncoderOptions
{
    public int Width { get; init; }
    public int Height { get; init; }
    public int TargetFps { get; init; }
    public int TargetBitrateBps { get; init; }
    public int KeyframeIntervalFrames { get; init; }
    public bool LowLatency { get; init; }
}

/// <summary>Ein Rohbild (BGRA im Arbeitsspeicher) als Eingabe des Kodierers. Der Puffer wird nicht kopiert.</summary>
public sealed class EncoderInputFrame
{
    public required byte[] Bgra { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int StrideBytes { get; init; }
    public long TimestampMicroseconds { get; init; }

    /// <summary>Umhüllt einen BGRA-Puffer; er darf erst nach dem Kodieren wieder beschrieben werden.</summary>
    public static EncoderInputFrame FromCpuBuffer(byte[] bgra, int width, int height, int strideBytes, long timestampMicroseconds) =>
        new() { Bgra = bgra, Width = width, Height = height, StrideBytes = strideBytes, TimestampMicroseconds = timestampMicroseconds };
}

/// <summary>Diagnosezeile der Bildstrecke für Protokolle.</summary>
public static class Bildstreckenwerte
{
    /// <summary>Beschreibung, Programmfassung ("?" ohne) und die Liste "schlüssel=wert; …" in einer Zeile.</summary>
    public static string Diagnose(string beschreibung, Version? fassung, string werte) =>
        $"{beschreibung} | Fassung {fassung?.ToString() ?? "?"} | {werte}";
}
