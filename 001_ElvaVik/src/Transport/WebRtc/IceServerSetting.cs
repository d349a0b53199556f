namespace ElvaVik.Transport.WebRtc;

/// <summary>
/// Ein ICE-Server (STUN/TURN) aus der Liste des Vermittlungsdienstes, mit Zugangsdaten für TURN.
/// </summary>
public sealed record IceServerSetting(string[] Urls, string? Username = null, string? Credential = null)
{
    /// <summary>Rückfallform der ICE-Liste: reine Adressen ohne Zugangsdaten, je Adresse ein Eintrag.</summary>
    public static IReadOnlyList<IceServerSetting> FromUrls(string[]? urls) =>
        urls is null
            ? Array.Empty<IceServerSetting>()
            : urls.Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => new IceServerSetting(new[] { u })).ToArray();
}
