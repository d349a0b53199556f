namespace ElvaVik.Codec.Abstractions;

/// <summary>Ein kodiertes H.264-Bild (Annex B) mit Keyframe-Kennzeichen.</summary>
public sealed record EncodedFrame(ReadOnlyMemory<byte> Payload, bool IsKeyframe)
{
    /// <summary>Schutzgeneration, mit der das Bild aufgenommen wurde; ungerade = vom Schutz geschwärzt.</summary>
    public long SchutzGeneration { get; init; }
}
