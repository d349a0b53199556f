// Ersatz (Stand-in) für den Vermittlungsserver: gespeicherter Stand (Geräte, Kopplungen, Schutzengel,
// Alarme, Meldungen), Ausweisschlüssel und Postausgang (Mails als Dateien statt eines Mailservers).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Vermittlung;

/// <summary>Ein angemeldetes Gerät (Host) mit allem, was die Vermittlung zu ihm weiß.</summary>
public sealed class Geraet
{
    public string Geheimnis { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Zählt die Änderungen der Kopplungen ab 1; <see cref="Gemeldet"/> ist der zuletzt gemeldete Stand.</summary>
    public long Generation { get; set; }
    public List<string> Gemeldet { get; set; } = new();
    /// <summary>Kopplungen aus <c>POST /api/konto/koppeln</c> (Kontoschlüssel).</summary>
    public List<string> Kopplungen { get; set; } = new();
    public List<Schutzengel> Kontakte { get; set; } = new();
    /// <summary>Alarme nach Sitzungskennung.</summary>
    public Dictionary<string, Alarm> Alarme { get; set; } = new();
    /// <summary>Kennungen der Missbrauchsmeldungen.</summary>
    public List<string> Meldungen { get; set; } = new();
}

public sealed class Schutzengel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary><c>eingeladen</c>, <c>aktiv</c> oder <c>wird-entfernt</c>; <c>abgelaufen</c> ergibt sich aus <see cref="Seit"/>.</summary>
    public string Zustand { get; set; } = "";
    public DateTime Seit { get; set; }
    public string Einladung { get; set; } = "";
}

public sealed class Alarm
{
    public string AlarmId { get; set; } = "";
    public string[] Verbunden { get; set; } = [];
    public bool Beendet { get; set; }
    public string Mailstand { get; set; } = "fehler";
}

public sealed class Zustand
{
    private static readonly TimeSpan Einladungsfrist = TimeSpan.FromDays(7);
    private static readonly TimeSpan Entfernfrist = TimeSpan.FromDays(1);
    private const string Zeichen = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private readonly object _schloss = new();
    private readonly Einstellungen _e;
    private readonly string _datei;
    private readonly Dictionary<string, Geraet> _geraete;

    /// <summary>Schlüssel, mit dem die Vermittlung Kontoausweise unterschreibt; einmal erzeugt und behalten.</summary>
    public ECDsa Ausweisschluessel { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public Zustand(Einstellungen e)
    {
        _e = e;
        Directory.CreateDirectory(e.Daten);
        _datei = Path.Combine(e.Daten, "zustand.json");
        _geraete = File.Exists(_datei)
            ? JsonSerializer.Deserialize<Dictionary<string, Geraet>>(File.ReadAllText(_datei), Einstellungen.Format)!
            : new();
        var pem = Path.Combine(e.Daten, "ausweis-schluessel.pem");
        if (File.Exists(pem)) Ausweisschluessel.ImportFromPem(File.ReadAllText(pem));
        else File.WriteAllText(pem, Ausweisschluessel.ExportPkcs8PrivateKeyPem());
    }

    public Kontoeintrag? Konto(string? token) =>
        token is not null && _e.Konten.TryGetValue(token, out var k) ? k : null;

    /// <summary>Unbekannte Id oder passendes Geheimnis: die Verbindung darf (und meldet das Gerät an).</summary>
    public bool Zulaessig(string id, string geheimnis)
    {
        lock (_schloss) return !_geraete.TryGetValue(id, out var g) || Gleich(g.Geheimnis, geheimnis);
    }

    public void Registriere(string id, string geheimnis, string? name)
    {
        lock (_schloss)
        {
            if (!_geraete.TryGetValue(id, out var g)) _geraete[id] = g = new Geraet { Geheimnis = geheimnis };
            if (!string.IsNullOrWhiteSpace(name)) g.Name = name;
            Speichere();
        }
    }

    /// <summary>
    /// Führt <paramref name="arbeit"/> für ein Gerät mit passendem Geheimnis aus (sonst 401) und speichert danach.
    /// </summary>
    public IResult Geraetearbeit(string? id, string? geheimnis, Func<string, Geraet, IResult> arbeit)
    {
        lock (_schloss)
        {
            if (id is null || geheimnis is null || !_geraete.TryGetValue(id, out var g) || !Gleich(g.Geheimnis, geheimnis))
                return Results.Unauthorized();
            var ergebnis = arbeit(id, g);
            Speichere();
            return ergebnis;
        }
    }

    /// <summary>Die gekoppelten Konten eines Geräts: feste aus den Einstellungen und angefragte.</summary>
    public List<Kontoeintrag> Gekoppelt(string id, Geraet g)
    {
        var kurz = ShortId(id);
        var namen = _e.Kopplungen.Where(k => k.Geraet.Replace(" ", "") is var n && (n == kurz || n == id))
            .Select(k => k.Konto).Concat(g.Kopplungen).ToHashSet();
        return _e.Konten.Values.Where(k => namen.Contains(k.Konto)).DistinctBy(k => k.Konto).OrderBy(k => k.Id).ToList();
    }

    /// <summary>Nachricht <c>Kopplungsstand</c> an das Gerät; eine geänderte Liste zählt die Generation hoch.</summary>
    public string Kopplungsstand(string id)
    {
        lock (_schloss)
        {
            var g = _geraete[id];
            var konten = Gekoppelt(id, g);
            var namen = konten.Select(k => k.Konto).ToList();
            if (g.Generation == 0 || !namen.SequenceEqual(g.Gemeldet))
            {
                g.Generation++;
                g.Gemeldet = namen;
                Speichere();
            }
            return JsonSerializer.Serialize(new { g.Generation, Konten = konten.Select(k => new { k.Id, k.Konto }) });
        }
    }

    /// <summary>Koppelt das Konto mit dem Gerät, dessen Kennung und Kopplungscode der Link nennt; gibt dessen Id.</summary>
    public string? Koppele(string? link, Kontoeintrag konto)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != "elvavik" || uri.Host != "hinzufuegen")
            return null;
        var teile = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query);
        lock (_schloss)
        {
            foreach (var (id, g) in _geraete)
            {
                if (ShortId(id) != teile["kennung"] || Kopplungscode(g.Geheimnis) != teile["code"]) continue;
                if (!g.Kopplungen.Contains(konto.Konto)) g.Kopplungen.Add(konto.Konto);
                Speichere();
                return id;
            }
        }
        return null;
    }

    /// <summary>Ausweis: dieses Konto handelt gegenüber dem Host <paramref name="host"/> (Kennung), eine Stunde gültig.</summary>
    public object? Ausweis(Kontoeintrag konto, string? host)
    {
        lock (_schloss)
            if (host is null || !_geraete.Keys.Any(id => ShortId(id) == host)) return null;
        var text = JsonSerializer.Serialize(new { konto = konto.Konto, host, bisUtc = DateTime.UtcNow.AddHours(1) },
            JsonSerializerOptions.Web);
        var signatur = Ausweisschluessel.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256);
        return new { text, signatur = Convert.ToBase64String(signatur) };
    }

    /// <summary>Schutzengel mit abgelaufenen Einladungen; endgültig Entfernte fallen heraus.</summary>
    public static List<Schutzengel> Kontakte(Geraet g)
    {
        var jetzt = DateTime.UtcNow;
        g.Kontakte.RemoveAll(k => k.Zustand == "wird-entfernt" && jetzt - k.Seit > Entfernfrist);
        foreach (var k in g.Kontakte.Where(k => k.Zustand == "eingeladen" && jetzt - k.Seit > Einladungsfrist))
            k.Zustand = "abgelaufen";
        return g.Kontakte;
    }

    /// <summary>Einladungslink angenommen: der Schutzengel wird aktiv.</summary>
    public bool NimmAn(string einladung)
    {
        lock (_schloss)
        {
            var k = _geraete.Values.SelectMany(Kontakte).FirstOrDefault(k => k.Einladung == einladung && k.Zustand == "eingeladen");
            if (k is null) return false;
            k.Zustand = "aktiv";
            k.Seit = DateTime.UtcNow;
            Speichere();
            return true;
        }
    }

    /// <summary>Eine Mail an jeden aktiven Schutzengel: <c>gesendet</c>, <c>teilweise</c> oder <c>fehler</c>.</summary>
    public string Benachrichtige(Geraet g, string betreff, string text)
    {
        var an = Kontakte(g).Where(k => k.Zustand == "aktiv").ToList();
        var gesendet = an.Count(k => Mail(k.Email, betreff, text));
        return gesendet == 0 ? "fehler" : gesendet == an.Count ? "gesendet" : "teilweise";
    }

    /// <summary>Legt eine Mail als Datei in den Postausgang.</summary>
    public bool Mail(string an, string betreff, string text)
    {
        try
        {
            Directory.CreateDirectory(_e.Postausgang);
            var datei = Path.Combine(_e.Postausgang, $"{DateTime.UtcNow:yyyyMMddTHHmmssfff}-{Guid.NewGuid():N}.txt");
            File.WriteAllText(datei, $"To: {an}\nSubject: {betreff.ReplaceLineEndings(" ")}\n\n{text}\n");
            return true;
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>9 Ziffern aus SHA-256 der Geräte-Id (wie der Host sie zeigt).</summary>
    public static string ShortId(string id) =>
        (System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(Encoding.UTF8.GetBytes(id))) % 1_000_000_000)
            .ToString("D9");

    /// <summary>8 Zeichen aus HMAC-SHA256(Geheimnis, "kopplung") (wie der Host sie zeigt).</summary>
    public static string Kopplungscode(string geheimnis) =>
        new(HMACSHA256.HashData(Encoding.UTF8.GetBytes(geheimnis), "kopplung"u8).Take(8).Select(b => Zeichen[b % 32]).ToArray());

    private static bool Gleich(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private void Speichere()
    {
        var neu = _datei + ".neu";
        File.WriteAllText(neu, JsonSerializer.Serialize(_geraete, Einstellungen.Format));
        File.Move(neu, _datei, overwrite: true);
    }
}
