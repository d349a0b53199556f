using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>Fragt beim Vermittlungsdienst, ob das angemeldete Konto eine geprüfte Telefonnummer hat.</summary>
public sealed class Telefonpruefung(string vermittlung, string token) : IDisposable
{
    private readonly HttpClient _http = new();

    /// <summary>Geprüft = das Konto hat eine bestätigte Nummer; NummerVoll ist sie in voller Länge.</summary>
    public sealed record Telefonstand(bool Geprueft, string? NummerVoll);

    /// <summary>
    /// <c>GET api/konto/telefon</c> mit dem Anmeldetoken. Fehler kommen nur als
    /// <see cref="HttpRequestException"/>, <see cref="OperationCanceledException"/> oder <see cref="JsonException"/>.
    /// </summary>
    public async Task<Telefonstand> HoleStandAsync(CancellationToken ct)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Get, vermittlung.TrimEnd('/') + "/api/konto/telefon");
        if (!string.IsNullOrWhiteSpace(token)) anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var antwort = await _http.SendAsync(anfrage, ct);
        antwort.EnsureSuccessStatusCode();
        return await antwort.Content.ReadFromJsonAsync<Telefonstand>(ct) ?? throw new JsonException("Leere Antwort der Telefonprüfung");
    }

    public void Dispose() => _http.Dispose();
}
