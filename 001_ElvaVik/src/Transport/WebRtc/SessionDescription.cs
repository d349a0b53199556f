namespace ElvaVik.Transport.WebRtc;

/// <summary>Angebot oder Antwort einer Sitzung: Art ("offer"/"answer") und SDP-Text.</summary>
public sealed record SessionDescription(string Type, string Sdp);
