// Ersatz (Stand-in) für den Vermittlungsserver: SignalR-Hub /hub/signaling zwischen Betrachtern und Hosts.
// Er reicht jede Nachricht unverändert weiter und erzeugt oder ändert keinen Sitzungsinhalt.
using Microsoft.AspNetCore.SignalR;

namespace Vermittlung;

/// <summary>
/// Wer eine Verbindung aufbaut: ein Betrachter (Token aus den Einstellungen) oder ein Gerät
/// (<c>geraet:&lt;Id&gt;:&lt;Geheimnis&gt;</c> und <c>name</c> in der Adresse).
/// </summary>
public sealed record Teilnehmer(Kontoeintrag? Konto, string? Geraet, string? Geheimnis, string? Name)
{
    /// <summary>Token aus <c>access_token</c> oder <c>Authorization: Bearer</c>.</summary>
    public static string? Token(HttpContext c)
    {
        string? token = c.Request.Query["access_token"];
        var kopf = c.Request.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(token) && kopf.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = kopf[7..].Trim();
        return string.IsNullOrEmpty(token) ? null : token;
    }

    /// <summary>Null für ein unbekanntes Token oder ein bekanntes Gerät mit anderem Geheimnis.</summary>
    public static Teilnehmer? Aus(HttpContext? c, Zustand zustand)
    {
        if (c is null || Token(c) is not { } token) return null;
        if (!token.StartsWith("geraet:", StringComparison.Ordinal))
            return zustand.Konto(token) is { } konto ? new(konto, null, null, null) : null;
        var teile = token.Split(':', 3);
        return teile.Length == 3 && teile[1].Length > 0 && teile[2].Length > 0 && zustand.Zulaessig(teile[1], teile[2])
            ? new(null, teile[1], teile[2], c.Request.Query["name"]) : null;
    }
}

/// <summary>Welche Verbindung zu welchem Gerät gehört und welche Betrachter welche Geräte angeschrieben haben.</summary>
public sealed class Verbindungen
{
    private readonly object _schloss = new();
    private readonly Dictionary<string, string> _hosts = new();
    private readonly Dictionary<string, HashSet<string>> _betrachter = new();

    /// <summary>Die neueste Verbindung eines Geräts gewinnt.</summary>
    public void Host(string id, string verbindung) { lock (_schloss) _hosts[id] = verbindung; }

    public string? HostVerbindung(string id) { lock (_schloss) return _hosts.GetValueOrDefault(id); }

    public void HostWeg(string id, string verbindung)
    {
        lock (_schloss) if (_hosts.GetValueOrDefault(id) == verbindung) _hosts.Remove(id);
    }

    /// <summary>Merkt, dass der Betrachter das Gerät anschreibt; nach <c>bye</c> nicht mehr.</summary>
    public void Angeschrieben(string betrachter, string id, bool bye)
    {
        lock (_schloss)
        {
            if (!_betrachter.TryGetValue(betrachter, out var geraete)) _betrachter[betrachter] = geraete = new();
            if (bye) geraete.Remove(id); else geraete.Add(id);
        }
    }

    public bool HatAngeschrieben(string betrachter, string id)
    {
        lock (_schloss) return _betrachter.TryGetValue(betrachter, out var geraete) && geraete.Contains(id);
    }

    /// <summary>Der Betrachter ist weg: die Geräte, die noch kein <c>bye</c> von ihm bekamen.</summary>
    public string[] BetrachterWeg(string betrachter)
    {
        lock (_schloss) return _betrachter.Remove(betrachter, out var geraete) ? geraete.ToArray() : [];
    }
}

public sealed class Signalisierung(Zustand zustand, Verbindungen verbindungen) : Hub
{
    private Teilnehmer? Wer => Context.Items.TryGetValue("wer", out var w) ? w as Teilnehmer : null;

    public override async Task OnConnectedAsync()
    {
        var wer = Teilnehmer.Aus(Context.GetHttpContext(), zustand);
        if (wer is null) { Context.Abort(); return; }
        Context.Items["wer"] = wer;
        if (wer.Geraet is not { } id) return;
        // Die erste Verbindung einer unbekannten Id meldet das Gerät an.
        zustand.Registriere(id, wer.Geheimnis!, wer.Name);
        verbindungen.Host(id, Context.ConnectionId);
        await Clients.Caller.SendAsync("Kopplungsstand", zustand.Kopplungsstand(id));
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (Wer?.Geraet is { } id)
        {
            verbindungen.HostWeg(id, Context.ConnectionId);
            return;
        }
        // Ohne bye abgerissen: das Gerät erfährt es als Abriss.
        foreach (var geraet in verbindungen.BetrachterWeg(Context.ConnectionId))
            if (verbindungen.HostVerbindung(geraet) is { } ziel)
                await Clients.Client(ziel).SendAsync("SignalFromViewer", Context.ConnectionId, "bye", "\"abriss\"");
    }

    public bool IsHostReachable(string hostId) => verbindungen.HostVerbindung(hostId) is not null;

    public async Task<bool> SignalToHost(string hostId, string kind, string payload)
    {
        if (Wer?.Konto is null || verbindungen.HostVerbindung(hostId) is not { } ziel) return false;
        verbindungen.Angeschrieben(Context.ConnectionId, hostId, kind == "bye");
        await Clients.Client(ziel).SendAsync("SignalFromViewer", Context.ConnectionId, kind, payload);
        return true;
    }

    /// <summary>Nur an einen Betrachter, der dieses Gerät angeschrieben hat.</summary>
    public async Task<bool> SignalToViewer(string viewerId, string kind, string payload)
    {
        if (Wer?.Geraet is not { } id || !verbindungen.HatAngeschrieben(viewerId, id)) return false;
        await Clients.Client(viewerId).SendAsync("SignalFromHost", kind, payload);
        return true;
    }
}
