using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>
/// Die Identität dieses Rechners beim Vermittlungsdienst. Allein <c>geraete-id.txt</c> und
/// <c>geraete-geheimnis.txt</c> bestimmen sie; Kurzkennung und Kopplungscode werden daraus abgeleitet.
/// </summary>
public sealed class DeviceIdentity
{
    private const string IdDatei = "geraete-id.txt", GeheimnisDatei = "geraete-geheimnis.txt";
    /// <summary>Abgeleiteter Kopplungscode für Leser, die das Geheimnis nicht lesen dürfen (Benutzerseite des Systemdiensts).</summary>
    private const string CodeDatei = "kopplungscode.txt", KopplungDatei = "kopplung.json";
    private const string Zeichenvorrat = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const UnixFileMode Lesbar = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;

    private readonly string _ordner;

    private DeviceIdentity(string ordner, string id, string geheimnis, string kopplungscode)
    {
        _ordner = ordner;
        Id = id;
        Geheimnis = geheimnis;
        var zahl = BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(Encoding.UTF8.GetBytes(id))) % 1_000_000_000;
        ShortId = zahl.ToString("D9");
        ShortIdDisplay = $"{ShortId[..3]} {ShortId[3..6]} {ShortId[6..]}";
        Kopplungscode = kopplungscode;
        KopplungscodeAnzeige = kopplungscode.Length == 8 ? $"{kopplungscode[..4]}-{kopplungscode[4..]}" : kopplungscode;
    }

    /// <summary>Routing-Kennung beim Vermittlungsdienst (GUID "N").</summary>
    public string Id { get; }
    /// <summary>Gerätegeheimnis (Base64); leer, wenn dieser Prozess es nicht lesen darf.</summary>
    public string Geheimnis { get; }
    /// <summary>Neunstellige Kurzkennung aus SHA-256 der Id.</summary>
    public string ShortId { get; }
    /// <summary>Kurzkennung in Dreiergruppen, z. B. "123 456 789".</summary>
    public string ShortIdDisplay { get; }
    /// <summary>Acht Zeichen aus HMAC-SHA256(Geheimnis, "kopplung").</summary>
    public string Kopplungscode { get; }
    /// <summary>Kopplungscode in der Form "ABCD-EFGH".</summary>
    public string KopplungscodeAnzeige { get; }

    private static string Standardordner(string? ordner) =>
        ordner ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElvaVik");

    /// <summary>Liest die Identität im Ordner und legt fehlende Dateien neu an.</summary>
    public static DeviceIdentity LoadOrCreate(string? ordner = null)
    {
        ordner = Standardordner(ordner);
        Directory.CreateDirectory(ordner);
        Lege(Path.Combine(ordner, IdDatei), Guid.NewGuid().ToString("N"), Lesbar);
        Lege(Path.Combine(ordner, GeheimnisDatei), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            UnixFileMode.UserRead | UnixFileMode.UserWrite);
        var identitaet = LiesVorhandene(ordner) ?? throw new IOException("Geräteidentität nicht lesbar: " + ordner);
        var codePfad = Path.Combine(ordner, CodeDatei);
        if (identitaet.Geheimnis.Length > 0 && Lies(codePfad) != identitaet.Kopplungscode)
            SchreibeErsetzend(codePfad, identitaet.Kopplungscode);
        return identitaet;
    }

    /// <summary>Liest eine vorhandene Identität; null, wenn sie fehlt oder unlesbar ist. Legt nie etwas an.</summary>
    public static DeviceIdentity? LiesVorhandene(string? ordner = null)
    {
        ordner = Standardordner(ordner);
        if (Lies(Path.Combine(ordner, IdDatei)) is not { Length: > 0 } id) return null;
        var geheimnis = Lies(Path.Combine(ordner, GeheimnisDatei)) ?? "";
        var code = geheimnis.Length > 0 ? Code(geheimnis) : Lies(Path.Combine(ordner, CodeDatei));
        return code is null ? null : new DeviceIdentity(ordner, id, geheimnis, code);
    }

    /// <summary>Der zuletzt vom Vermittlungsdienst gemeldete Kopplungsstand; null, wenn keiner gespeichert ist.</summary>
    public Kopplungsstand? LiesKopplungsstand()
    {
        try
        {
            return Lies(Path.Combine(_ordner, KopplungDatei)) is { } text ? JsonSerializer.Deserialize<Kopplungsstand>(text) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Speichert den Kopplungsstand (erst Zwischendatei, dann ersetzen; 0644, damit die Benutzerseite ihn liest).</summary>
    public void SchreibeKopplungsstand(Kopplungsstand stand) =>
        SchreibeErsetzend(Path.Combine(_ordner, KopplungDatei), JsonSerializer.Serialize(stand));

    private static string Code(string geheimnis)
    {
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(geheimnis), "kopplung"u8);
        return string.Concat(mac.Take(8).Select(b => Zeichenvorrat[b % 32]));
    }

    private static string? Lies(string pfad)
    {
        try { return File.Exists(pfad) ? File.ReadAllText(pfad).Trim() : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Legt eine Datei nur an, wenn es sie noch nicht gibt; ein gleichzeitiger Anleger gewinnt.</summary>
    private static void Lege(string pfad, string inhalt, UnixFileMode modus)
    {
        if (File.Exists(pfad)) return;
        try
        {
            using var strom = new FileStream(pfad, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = modus });
            strom.Write(Encoding.UTF8.GetBytes(inhalt));
        }
        catch (IOException) when (File.Exists(pfad)) { }
    }

    private static void SchreibeErsetzend(string pfad, string inhalt)
    {
        var zwischen = pfad + ".neu";
        File.WriteAllText(zwischen, inhalt);
        File.SetUnixFileMode(zwischen, Lesbar);
        File.Move(zwischen, pfad, overwrite: true);
    }
}

/// <summary>Kopplungsstand des Geräts: Konten, denen es zugeordnet ist; Generation wächst mit jeder Änderung.</summary>
public sealed record Kopplungsstand(long Generation, IReadOnlyList<Kontozugang> Konten);

/// <summary>Ein zugeordnetes Konto: Nummer (für Missbrauchsmeldungen) und Name bzw. E-Mail.</summary>
public sealed record Kontozugang(long Id, string Konto);

/// <summary>Text des QR-Codes "Gerät hinzufügen". Enthält den Kopplungscode: nie protokollieren.</summary>
public static class Hinzufuegelink
{
    public static string Baue(string shortId, string kopplungscode) =>
        $"elvavik://hinzufuegen?kennung={Uri.EscapeDataString(shortId)}&code={Uri.EscapeDataString(kopplungscode)}";
}
