using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Wählt genau eine Geräteidentität für eine laufende HostApp-Sitzung.
/// Der Systemdienst besitzt unter Linux/systemd eine stabile System-Identität; Koordinator
/// und die manuell gestartete KDE-Verbindung teilen ebenda eine Benutzer-Identität.
/// </summary>
internal static class Kennungsquelle
{
    internal sealed record Stand(
        DeviceIdentity Identitaet,
        bool Systemdienst,
        string Ordner);

    /// <summary>
    /// unter Linux trägt ausschließlich der stabile Systemdienst; der manuell gestartete
    /// KDE-Nachweis läuft unter demselben Mitglied, muss aber die systemd-Kennung lesen dürfen.
    /// </summary>
    private static readonly string SystemIdOrdner = Path.Combine("/var/lib/elvavik", "ElvaVik");
    private static readonly string SystemDatenOrdner = Path.Combine("/var/lib/elvavik", "elvavik");

    private static DeviceIdentity? _system;
    private static DeviceIdentity? _benutzer;

    internal static Stand Aktuell(string benutzerOrdner)
    {
        var systemdienst = Systemdienst.Traegt ? SystemIdentitaet() : null;
        // Under the service this is the system identity; otherwise the user identity is cached and
        // created on first use if none exists.
        var benutzer = systemdienst ?? _benutzer ?? (_benutzer = DeviceIdentity.LoadOrCreate());

        // die jeweils andere Identität kann dieselbe Kennung mit einer neueren
        // Kopplungsgeneration tragen; dann gilt diese.
        var andere = systemdienst is not null
            ? _benutzer ?? (_benutzer = DeviceIdentity.LiesVorhandene())
            : SystemIdentitaet();
        // Only a strictly higher generation for the same Id replaces the chosen identity.
        // ReferenceEquals stops an identity competing with itself.
        var neuer = andere is not null && !ReferenceEquals(andere, benutzer)
            && andere.Id == benutzer.Id
            && Generation(andere) > Generation(benutzer)
            ? andere
            : null;
        var hostIdentitaet = neuer ?? benutzer;

        // The data folder depends only on whether the service is running, even when the user
        // identity wins.
        return new Stand(hostIdentitaet, systemdienst is not null, systemdienst is not null ? SystemDatenOrdner : benutzerOrdner);
    }

    private static DeviceIdentity SystemIdentitaet() =>
        _system ??= DeviceIdentity.LiesVorhandene(SystemIdOrdner);

    /// <summary>
    /// A missing pairing state counts as -1, so any stored generation beats it.
    /// </summary>
    private static long Generation(DeviceIdentity identitaet) =>
        identitaet.LiesKopplungsstand()?.Generation ?? -1;
}
