using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>
/// Kontoausweis: die signierte Aussage des Vermittlungsdiensts, dass der angemeldete Helfer für
/// ein Konto gegenüber einem Rechner handelt. Der Betrachter holt ihn, der Rechner prüft ihn.
/// </summary>
public static class Kontoausweisdienst
{
    /// <summary>Anmeldung des Betrachters (Vermittlung, Token, Konto); ohne sie gibt es keinen Ausweis.</summary>
    public static Func<(string Vermittlung, string Token, string Konto)>? Anmeldequelle { get; set; }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };
    private static readonly Kontoausweisspeicher Speicher = new();

    /// <summary>Inhalt des Ausweistexts (Web-JSON).</summary>
    private sealed record Inhalt(string? Konto, string? Host, DateTime BisUtc);

    /// <summary>
    /// Der Ausweis für diesen Rechner (Kurzkennung), aus dem Speicher oder vom Vermittlungsdienst;
    /// null ohne Anmeldung oder Ausweis. Wirft nie, außer bei Abbruch über <paramref name="ct"/>.
    /// </summary>
    public static async Task<Kontoausweisspeicher.Eintrag?> HoleAsync(string hostKennung, CancellationToken ct)
    {
        if (Anmeldequelle is not { } quelle) return null;
        try
        {
            var (vermittlung, token, konto) = quelle();
            if (Speicher.Hole(vermittlung, konto, hostKennung) is { } gemerkt) return gemerkt;
            using var anfrage = new HttpRequestMessage(HttpMethod.Get,
                vermittlung.TrimEnd('/') + "/api/kontoausweis?host=" + Uri.EscapeDataString(hostKennung));
            if (!string.IsNullOrWhiteSpace(token)) anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var antwort = await Http.SendAsync(anfrage, ct);
            // 404 = kein Ausweis für diesen Rechner.
            if (!antwort.IsSuccessStatusCode) return null;
            var eintrag = await antwort.Content.ReadFromJsonAsync<Kontoausweisspeicher.Eintrag>(ct);
            if (eintrag?.Text is null || eintrag.Signatur is null) return null;
            // Gemerkt wird nur ein lesbarer Ausweis, bis kurz vor seinem Ablauf.
            if (JsonSerializer.Deserialize<Inhalt>(eintrag.Text, JsonSerializerOptions.Web) is { } inhalt)
                Speicher.Merke(vermittlung, konto, hostKennung, eintrag, inhalt.BisUtc.ToUniversalTime().AddMinutes(-1));
            return eintrag;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Prüft einen Ausweis mit dem öffentlichen Schlüssel des Vermittlungsdiensts (Base64
    /// SubjectPublicKeyInfo, ECDSA P-256/SHA-256, IEEE P1363). Ergebnis: das Konto, oder null bei
    /// falscher Signatur, anderem Rechner oder abgelaufenem Ausweis.
    /// </summary>
    public static string? Pruefe(string text, string signatur, string schluessel, string hostKennung, DateTime jetzt)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(schluessel), out _);
            if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signatur),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return null;
            var inhalt = JsonSerializer.Deserialize<Inhalt>(text, JsonSerializerOptions.Web);
            return inhalt is { Konto.Length: > 0 } && inhalt.Host == hostKennung
                && inhalt.BisUtc.ToUniversalTime() > jetzt.ToUniversalTime() ? inhalt.Konto : null;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException)
        {
            return null;
        }
    }
}

/// <summary>Speicher der geholten Kontoausweise je Vermittlung, Konto und Rechner, bis sie ablaufen.</summary>
public sealed class Kontoausweisspeicher
{
    /// <summary>Ausweistext und Signatur, wie sie im <c>access</c> mitgehen.</summary>
    public sealed record Eintrag(string? Text, string? Signatur);

    private readonly ConcurrentDictionary<(string, string, string), (Eintrag Eintrag, DateTime BisUtc)> _eintraege = new();

    internal Eintrag? Hole(string vermittlung, string konto, string host) =>
        _eintraege.TryGetValue((vermittlung, konto, host), out var e) && e.BisUtc > DateTime.UtcNow ? e.Eintrag : null;

    internal void Merke(string vermittlung, string konto, string host, Eintrag eintrag, DateTime bisUtc) =>
        _eintraege[(vermittlung, konto, host)] = (eintrag, bisUtc);
}
