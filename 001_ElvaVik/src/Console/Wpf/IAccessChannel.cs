namespace ElvaVik.Console.Wpf;

/// <summary>Zugangsanfrage und PIN-Einlösung beim Rechner, während die Verbindung entsteht.</summary>
public interface IAccessChannel
{
    Task<AccessOutcome> RequestAsync(bool fullSupport, string? hostKennung = null, bool nurZusehen = false,
        CancellationToken cancellationToken = default, bool dazuschalten = false);

    Task<AccessOutcome> RedeemAsync(string requestId, string pin, CancellationToken cancellationToken = default);
}

/// <summary>
/// Antwort auf eine Zugangsanfrage oder PIN: erteilt mit <see cref="Token"/> für das Angebot, oder
/// abgelehnt mit der Meldung; mit <see cref="RequestId"/> ist eine PIN einlösbar.
/// <see cref="GegenprobeVorhanden"/> ist false, wenn der Rechner gar nicht geantwortet hat.
/// </summary>
public sealed record AccessOutcome(bool Granted, string? RequestId, string? Token, string Message,
    bool NurZusehen = false, bool GegenprobeVorhanden = true, string? RechteText = null,
    string? Grund = null, DateTime? GesperrtBisUtc = null, string? BelegtVon = null);
