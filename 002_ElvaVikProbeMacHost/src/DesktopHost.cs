namespace ElvaVik.Probe.MacHost;

using System.Text.Json;

/// <summary>Der von der Oberfläche gelesene Desktop-Stand — geliefert vom Kern.</summary>
internal sealed record DesktopUiStand(
    ElvaVik.Shell.Windows.Menuepunkt[] Menue,
    DesktopEinstellungsstand Einstellungen,
    DesktopPinAnzeige[] Pins,
    string Aktion,
    string Meldung,
    string Austauschordner);

/// <summary>Ein angebotener PIN im Stand.</summary>
/// <param name="Fremd">Ein Pin der mitlaufenden Version, der ungültig ist — Anzeige, kein Angebot.</param>
internal sealed record DesktopPinAnzeige(
    string Id,
    string Pin,
    string Name,
    string Rueckruf,
    bool ZwoelfStunden,
    DesktopRechte Rechte,
    bool Fremd = false);

/// <summary>Die Wahl für einen PIN: Stundenfrist, Rechte, zulassen oder abbrechen.</summary>
internal sealed record DesktopPinWahl(
    string Id,
    bool ZwoelfStunden,
    DesktopRechte Rechte,
    bool Abbrechen = false,
    bool Zulassen = false,
    bool MitPin = false);
