namespace ElvaVik.DeviceDirectory.Client;

/// <summary>
/// Antwort des Vermittlungsdiensts auf eine Missbrauchsmeldung. <see cref="Stand"/> ist
/// <c>gemeldet</c>, <c>schon-gemeldet</c> oder <c>fehler</c>; <see cref="Gesperrt"/> bittet, das
/// Konto auf diesem Gerät zu sperren.
/// </summary>
public sealed record Missbrauchsantwort(bool Ok, string Stand, bool Gesperrt);

/// <summary>Meldung einer SOS-Sitzung an <c>api/familie/host/alarm</c> bzw. <c>/stand</c>; Secret = Gerätegeheimnis.</summary>
public sealed record FamilienHostwunsch(string Host, string Secret, string Kennung, bool Beendet, string[] Verbunden);

/// <summary>Antwort auf eine SOS-Meldung: AlarmId ungleich null = bestätigt; Mailstand "gesendet", "teilweise" oder Fehler.</summary>
public sealed record FamilienHostantwort(string? AlarmId, string? Mailstand);

/// <summary>Ein Schutzengel-Kontakt des Geräts. Name "" = ohne Namen; Zustand "aktiv", "eingeladen", "wird-entfernt" oder "abgelaufen".</summary>
public sealed record FamilienHostkontakt(string Id, string Name, string Email, string Zustand);
