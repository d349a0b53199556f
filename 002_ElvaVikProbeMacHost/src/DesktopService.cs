namespace ElvaVik.Probe.MacHost;

using System.Text.Json;

/// <summary>Ein Kontakt auf dem Schild — Name, Rückruf.</summary>
public sealed record Schildkontakt(string Name, string Rueckruf);

/// <summary>
/// Der Schildstand: die Kennung, die Helfer, Neustart-Pflicht.
/// </summary>
public sealed record Schildstand(string Kennung, Schildkontakt[] Helfer, bool Neustart = false);
