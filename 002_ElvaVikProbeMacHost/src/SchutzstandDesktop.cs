/*
 * Exposes the shared Schutzpruefung check to the desktop host: it passes the lock callback and the
 * optional clock straight to the base and copies the base state into a desktop record.
 */
using ElvaVik.Codec.Abstractions;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Desktop-Abbild des Prüfstands der gemeinsamen Schutzprüfung.
/// </summary>
public sealed record DesktopSchutzstand(
    string Kennung,
    long Revision,
    bool Gesperrt,
    bool Bereit,
    bool EscBereit,
    Schutzmeldung? Meldung = null);

/// <summary>
/// Dünner Adapter zur plattformübergreifenden Kernlogik.
/// </summary>
public sealed class DesktopSchutzengel : Schutzpruefung
{
    public DesktopSchutzengel(
        Action<bool> setzeSperre,
        Func<long>? uhr = null)
        : base(setzeSperre, uhr) { }

    /// <summary>
    /// Because of new, only callers typed as DesktopSchutzengel see this property; each read builds
    /// a fresh record from one base.Stand read.
    /// </summary>
    public new DesktopSchutzstand Stand
    {
        get
        {
            var uebernommen = base.Stand;
            return new DesktopSchutzstand(
                uebernommen.Kennung,
                uebernommen.Revision,
                uebernommen.Gesperrt,
                uebernommen.Bereit,
                uebernommen.EscBereit,
                uebernommen.Meldung);
        }
    }
}
