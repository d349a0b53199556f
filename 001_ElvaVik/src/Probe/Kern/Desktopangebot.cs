/*
 * Checks for and downloads a newer desktop package of the program from an update portal, without
 * installing it. HoleAsync asks a broker endpoint for a JSON description, compares its version
 * with the running one and builds an Angebot. PasstZu and IstGueltig then check that Angebot
 * against a fixed portal address, a file-name pattern, a 64-hex-digit hash and a size limit.
 * LadeAsync streams the named file into a temporary file, counting bytes and hashing as it goes,
 * and moves it to its final name only when both size and SHA-256 match. Network calls share one
 * static HttpClient unless a caller passes its own to LadeGeprueftAsync.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElvaVik.Probe.Kern;

/// <summary>
/// Selbstaktualisierung des Programms auf Desktop aus dem Portal
/// (Download + Prüfsumme).
/// </summary>
public static class Desktopangebot
{
    /// <summary>
    /// Groesse is the announced size in bytes, and the download must reach exactly this count.
    /// </summary>
    public sealed record Paket(string Datei, string Sha256, long Groesse);

    public sealed record Angebot(Version Fassung, string Portal, Paket Paket);

    /// <summary>Gesamtfrist für Abfrage und Download.</summary>
    private static readonly HttpClient Leitung = new()
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    /// <summary>
    /// Prüft Portal-Adresse, Dateimuster, Prüfsumme und Größe des Angebots.
    /// </summary>
    public static bool IstGueltig(Angebot angebot) =>
        angebot.Fassung.Major >= 0
        && angebot.Fassung.Build >= 0
        && Uri.TryCreate(angebot.Portal, UriKind.Absolute, out var portal)
        && portal.Scheme == "https"
        && portal.IsDefaultPort
        && portal.UserInfo.Length == 0
        && portal.Query.Length == 0
        && portal.Fragment.Length == 0
        && portal.Host.Equals("dl.update-portal.example", StringComparison.OrdinalIgnoreCase)
        && portal.AbsolutePath.TrimEnd('/') == "/update"
        && Regex.IsMatch(
            angebot.Paket.Datei ?? "",
            @"\Aelvavik-(host|support)-[0-9]+\.[0-9]+\.[0-9]+-(mac|linux)-(arm64|x64|amd64|x86_64|aarch64)\.(deb|rpm|dmg|tar\.gz)\z",
            RegexOptions.CultureInvariant)
        && Regex.IsMatch(angebot.Paket.Sha256 ?? "", @"\A[0-9a-fA-F]{64}\z",
            RegexOptions.CultureInvariant)
        && angebot.Paket.Groesse is > 0 and <= 2147483648L;

    /// <summary>Schlüssel art-system-arch-endung ergibt den erwarteten Dateinamen art-fassung-system-arch.endung.</summary>
    public static bool PasstZu(Angebot angebot, string schluessel)
    {
        // The key must have exactly four dash-separated parts. For example, with
        // "support-linux-x64-tgz" and fassung 1.2, the expected name is
        // "elvavik-support-1.2.0-linux-x64.tar.gz".
        var teile = schluessel.Split('-');
        // A key with any other number of parts, or an offer failing IstGueltig, is rejected before
        // a name is built.
        if (teile.Length != 4 || !IstGueltig(angebot))
        {
            return false;
        }
        var (art, schema, system, arch, endung) = (teile[0], Normal(angebot.Fassung), teile[1], teile[2], teile[3]);
        // Only "tgz" is mapped; other endings such as "deb" are used as they stand.
        var ext = endung == "tgz" ? "tar.gz" : endung;
        // The comparison is ordinal and case-sensitive, so the portal's file name must equal the
        // built name exactly.
        return angebot.Paket.Datei == $"elvavik-{art}-{schema}-{system}-{arch}.{ext}";
    }

    /// <summary>
    /// Fragt das Portal nach einer neueren Fassung und dem Paket zum Schlüssel; jeder Fehler ergibt null.
    /// </summary>
    public static async Task<Angebot?> HoleAsync(
        string vermittlung, string schluessel, Version eigene,
        CancellationToken abbruch = default, Action<string>? melde = null)
    {
        try
        {
            using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
            // The linked source keeps the caller's cancellation and adds a 20-second limit for
            // this query alone, well under the client's 10-minute timeout.
            frist.CancelAfter(TimeSpan.FromSeconds(20));
            // A trailing slash on the broker address is trimmed so the path segment is not
            // doubled.
            var antwort = await Leitung.GetStringAsync(
                vermittlung.TrimEnd('/') + "/api/update/desktop", frist.Token);
            using var json = JsonDocument.Parse(antwort);
            var wurzel = json.RootElement;

            // Versions are compared in normalised form: a server "2.1.0" against an own 2.1 gives
            // 2.1.0 <= 2.1.0, so nothing is offered. A two-part server version passes this test
            // but later fails IstGueltig, whose Build must not be negative.
            if (!Version.TryParse(wurzel.GetProperty("version").GetString(), out var fassung)
                || Normal(fassung) <= Normal(eigene))
            {
                melde?.Invoke($"Selbstaktualisierung: keine neuere Fassung (Programm {Normal(eigene)})");
                return null;
            }
            // The package is looked up under the same key that PasstZu later splits, such as
            // "host-linux-x64-deb".
            if (!wurzel.GetProperty("pakete").TryGetProperty(schluessel, out var eintrag))
            {
                melde?.Invoke($"Selbstaktualisierung: kein Paket für {schluessel}");
                return null;
            }
            // A missing portal value falls back to the built-in address, while a missing datei,
            // sha256 or groesse throws KeyNotFoundException and ends in the catch below. A null
            // file name or hash survives construction but fails the pattern checks in IstGueltig.
            var angebot = new Angebot(
                fassung,
                wurzel.GetProperty("portal").GetString() ?? "https://dl.update-portal.example/update",
                new Paket(
                    eintrag.GetProperty("datei").GetString()!,
                    eintrag.GetProperty("sha256").GetString()!,
                    eintrag.GetProperty("groesse").GetInt64()));
            if (!PasstZu(angebot, schluessel))
            {
                melde?.Invoke("Selbstaktualisierung: ungültiges Angebot verworfen");
                return null;
            }
            return angebot;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                       or KeyNotFoundException or OperationCanceledException
                                       or InvalidOperationException or FormatException or OverflowException)
        {
            // Only the listed exception types are caught, which covers timeouts, HTTP errors,
            // malformed JSON and wrong JSON value kinds; any other exception reaches the caller.
            melde?.Invoke($"Selbstaktualisierung: Abfrage fehlgeschlagen ({ex.GetType().Name})");
            return null;
        }
    }

    /// <summary>Dreistelliger Vergleich (major.minor.build).</summary>
    private static Version Normal(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    /// <summary>Lädt die Datei in den Zielordner und prüft Größe + SHA256 aus dem Angebot, ohne Installation.</summary>
    public static Task<string> LadeAsync(Angebot angebot, string zielordner,
        IProgress<double>? fortschritt = null, CancellationToken abbruch = default)
        => LadeGeprueftAsync(angebot, zielordner, Leitung, fortschritt, abbruch);

    /// <summary>Gleiche Prüfung wie <see cref="LadeAsync"/>, aber über die übergebene Leitung.</summary>
    internal static async Task<string> LadeGeprueftAsync(Angebot angebot, string zielordner,
        HttpClient leitung,
        IProgress<double>? fortschritt = null, CancellationToken abbruch = default)
    {
        // The offer is checked again because LadeAsync accepts any Angebot, not only those
        // returned by HoleAsync.
        if (!IstGueltig(angebot))
        {
            throw new InvalidOperationException("Ungültiges Aktualisierungsangebot.");
        }
        Directory.CreateDirectory(zielordner);
        // GetFileName keeps only the last path segment, so the final file stays inside zielordner.
        var datei = Path.Combine(zielordner, Path.GetFileName(angebot.Paket.Datei));
        // The download first goes to a uniquely named .teil file, and FileMode.CreateNew below
        // fails rather than reuse an existing file.
        var teil = Path.Combine(zielordner, Guid.NewGuid().ToString("N") + ".teil");

        using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        frist.CancelAfter(TimeSpan.FromMinutes(10));
        // Replacing abbruch means every await below observes both the caller's token and the
        // 10-minute limit.
        abbruch = frist.Token;
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // instead of being buffered. The file name is escaped as a single path segment.
            using var antwort = await leitung.GetAsync(
                angebot.Portal.TrimEnd('/') + "/" + Uri.EscapeDataString(angebot.Paket.Datei),
                HttpCompletionOption.ResponseHeadersRead, abbruch);
            // A non-success status throws HttpRequestException before any file is created.
            antwort.EnsureSuccessStatusCode();
            await using (var quelle = await antwort.Content.ReadAsStreamAsync(abbruch))
            await using (var ziel = new FileStream(teil, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 65536, useAsync: true))
            using (var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
                System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                var puffer = new byte[65536];
                long gelesen = 0;
                // The loop reads until the stream returns 0 bytes, and each chunk is size-checked,
                // written and hashed in that order.
                while (await quelle.ReadAsync(puffer, abbruch) is var n and > 0)
                {
                    // The loop stops as soon as the body would exceed the announced size, for
                    // example with Groesse 100000 when 65536 bytes are already read and another
                    // 65536 arrive.
                    if (gelesen + n > angebot.Paket.Groesse)
                    {
                        throw new InvalidOperationException("Download größer als angekündigt.");
                    }
                    await ziel.WriteAsync(puffer.AsMemory(0, n), abbruch);
                    hash.AppendData(puffer, 0, n);
                    gelesen += n;
                    // Progress is the fraction already read and is capped at 1, so 50000 of 200000
                    // bytes reports 0.25.
                    fortschritt?.Report(angebot.Paket.Groesse > 0
                        ? Math.Min(1d, (double)gelesen / angebot.Paket.Groesse) : 0);
                }
                // The hash is compared in lower case, so an uppercase Sha256 in the offer still
                // matches.
                var errechnet = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                // A body shorter than announced is caught here, because the loop only guards
                // against receiving too much data.
                if (gelesen != angebot.Paket.Groesse
                    || errechnet != angebot.Paket.Sha256.ToLowerInvariant())
                {
                    // The stream is closed first so that the file is no longer held open when it
                    // is deleted.
                    ziel.Close();
                    File.Delete(teil);
                    throw new InvalidOperationException("Prüfsumme stimmt nicht — Download verworfen.");
                }
            }
            // Only a fully verified file reaches the final name, and an existing file with that
            // name is replaced.
            File.Move(teil, datei, overwrite: true);
            return datei;
        }
        finally
        {
            // The partial file is removed after any failure or cancellation; after a successful
            // move it no longer exists.
            if (File.Exists(teil))
            {
                File.Delete(teil);
            }
        }
    }

    /// <summary>Art → lokaler Architekturname (amd64/arm64 | x86_64/aarch64 | x64/arm64).</summary>
    public static string Architektur(string art)
    {
        // The result depends on the OS architecture, and any value other than Arm64, including
        // 32-bit x86, maps to the x86-64 names.
        bool arm = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
                   == System.Runtime.InteropServices.Architecture.Arm64;
        // Each name follows the format's own convention and matches one of the arch choices in the
        // IstGueltig pattern; any art other than deb or rpm gets x64 or arm64.
        return art switch { "deb" => arm ? "arm64" : "amd64", "rpm" => arm ? "aarch64" : "x86_64",
                            _ => arm ? "arm64" : "x64" };
    }
}
