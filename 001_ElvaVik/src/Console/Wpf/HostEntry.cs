using System.Text.Json.Serialization;

namespace ElvaVik.Console.Wpf;

/// <summary>Ein Gerät im <see cref="HostBook"/>: Adresse, Verzeichnisangaben und was der Nutzer daran ändert.</summary>
public sealed class HostEntry
{
    public string Url { get; set; } = string.Empty;
    /// <summary>Die Eintrag-ID im Verzeichnis; null bei mitgelieferten Einträgen.</summary>
    public string? DirectoryId { get; set; }
    /// <summary>Die Kurzkennung des Geräts.</summary>
    public string? ShortId { get; set; }
    public string DefaultName { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    /// <summary>Der eigene Name; null gilt der <see cref="DefaultName"/>.</summary>
    public string? CustomName { get; set; }
    public string? Gruppe { get; set; }
    public bool Favorit { get; set; }
    public int Order { get; set; }
    public bool IsManual { get; set; }

    /// <summary>Erreichbarkeit, nur zur Laufzeit; null = unbekannt.</summary>
    [JsonIgnore]
    public bool? Reachable { get; set; }

    [JsonIgnore]
    public string DisplayName => CustomName ?? DefaultName;

    /// <summary>Gruppennamen gelten ohne Rücksicht auf Groß- und Kleinschreibung als gleich.</summary>
    public static IEqualityComparer<string?> GruppenVergleich => StringComparer.OrdinalIgnoreCase;

    /// <summary>Eine Kopie mit allen Angaben, nur mit anderer Adresse.</summary>
    public HostEntry MitAdresse(string url)
    {
        var kopie = (HostEntry)MemberwiseClone();
        kopie.Url = url;
        return kopie;
    }

    /// <summary>Ein Gruppenname ohne Rand und mit einfachen Leerzeichen; leer wird null.</summary>
    public static string? NormalisiereGruppe(string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? null
            : string.Join(' ', name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
