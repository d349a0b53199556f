namespace ElvaVik.Transport.WebRtc;

/// <summary>Ein ICE-Kandidat, wie er über die Signalisierung geht ("candidate:…"-Zeile).</summary>
public sealed record IceCandidate(string Candidate, string? SdpMid = null, int? SdpMLineIndex = null);
