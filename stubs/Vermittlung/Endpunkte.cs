// Ersatz (Stand-in) für den Vermittlungsserver: die HTTP-Aufrufe von Betrachter und Host.
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR;

namespace Vermittlung;

/// <summary>Rumpf der Geräteaufrufe (Web-JSON); jeder Aufruf nutzt nur seine Felder.</summary>
public sealed record Anfrage(string? Host, string? Kennung, string? Secret, string? Bild, string? Email,
    string? Name, string? Id, long Konto, bool Beendet, string[]? Verbunden, string? Link);

public static class Endpunkte
{
    private const string Portal = "https://dl.update-portal.example/update";

    /// <summary>Dateimuster der Pakete (wie die Selbstaktualisierung es prüft).</summary>
    private static readonly Regex Paketmuster = new(
        @"\Aelvavik-(host|support)-([0-9]+\.[0-9]+\.[0-9]+)-(mac|linux)-(arm64|x64|amd64|x86_64|aarch64)\.(deb|rpm|dmg|tar\.gz)\z",
        RegexOptions.CultureInvariant);

    public static void Bilde(WebApplication app, Einstellungen e, Zustand z)
    {
        // Betrachter: Anmeldung mit dem Token; ein unbekanntes Token bekommt 401.
        IResult Betrachter(HttpContext c, Func<Kontoeintrag, IResult> arbeit) =>
            z.Konto(Teilnehmer.Token(c)) is { } konto ? arbeit(konto) : Results.Unauthorized();

        app.MapGet("/api/ice", (HttpContext c) => Betrachter(c, _ => Results.Ok(e.Ice)));
        app.MapGet("/api/konto/telefon", (HttpContext c) => Betrachter(c, k =>
            Results.Ok(new { geprueft = k.Telefon is not null, nummerVoll = k.Telefon })));
        app.MapGet("/api/kontoausweis", (HttpContext c, string? host) => Betrachter(c, k =>
            z.Ausweis(k, host) is { } ausweis ? Results.Ok(ausweis) : Results.NotFound()));
        app.MapGet("/api/kontoausweis/schluessel", () =>
            Results.Ok(new { schluessel = Convert.ToBase64String(z.Ausweisschluessel.ExportSubjectPublicKeyInfo()) }));
        app.MapPost("/api/konto/koppeln", (HttpContext c, Anfrage a, IHubContext<Signalisierung> hub,
            Verbindungen verbindungen) => Betrachter(c, k =>
        {
            if (z.Koppele(a.Link, k) is not { } id) return Results.Ok(new { ok = false, grund = "unbekannt" });
            if (verbindungen.HostVerbindung(id) is { } ziel)
                _ = hub.Clients.Client(ziel).SendAsync("Kopplungsstand", z.Kopplungsstand(id));
            return Results.Ok(new { ok = true, grund = (string?)null });
        }));

        app.MapGet("/api/update/desktop", () => Angebot(e.Aktualisierungen));
        app.MapGet("/update/{datei}", (string datei) =>
            Paketmuster.IsMatch(datei) && File.Exists(Path.Combine(e.Aktualisierungen, datei))
                ? Results.File(Path.Combine(e.Aktualisierungen, datei), "application/octet-stream")
                : Results.NotFound())
            .RequireHost("dl.update-portal.example");

        app.MapPost("/api/geraetebild", (Anfrage a) => z.Geraetearbeit(a.Kennung, a.Secret, (id, _) =>
        {
            var ordner = Path.Combine(e.Daten, "bilder");
            Directory.CreateDirectory(ordner);
            byte[] bild;
            try { bild = Convert.FromBase64String(a.Bild ?? ""); }
            catch (FormatException) { return Results.BadRequest(); }
            var endung = bild switch
            {
                [0xff, 0xd8, 0xff, ..] => ".jpg",
                [0x89, 0x50, 0x4e, 0x47, ..] => ".png",
                _ => null,
            };
            if (bild.Length > 65_536 || (bild.Length > 0 && endung is null)) return Results.BadRequest();
            foreach (var alt in Directory.GetFiles(ordner, id + ".*")) File.Delete(alt);
            if (endung is not null) File.WriteAllBytes(Path.Combine(ordner, id + endung), bild);
            return Results.NoContent();
        }));

        app.MapPost("/api/familie/host/alarm", (Anfrage a) => Alarmiere(z, a, neu: true));
        app.MapPost("/api/familie/host/stand", (Anfrage a) => Alarmiere(z, a, neu: false));

        app.MapPost("/api/familie/host/kontakte", (Anfrage a) => z.Geraetearbeit(a.Host, a.Secret, (id, g) =>
            Results.Ok(new
            {
                zugeordnet = z.Gekoppelt(id, g).Count > 0,
                kontakte = Zustand.Kontakte(g).Select(k => new { k.Id, k.Name, k.Email, k.Zustand }),
            })));
        app.MapPost("/api/familie/host/einladen", (Anfrage a) => z.Geraetearbeit(a.Host, a.Secret, (id, g) =>
        {
            var email = a.Email?.Trim() ?? "";
            if (z.Gekoppelt(id, g).Count == 0) return Antwort("nicht-zugeordnet");
            if (!MailAddress.TryCreate(email, out var adresse) || adresse.Address != email || !adresse.Host.Contains('.'))
                return Antwort("emailUngueltig");
            var k = Zustand.Kontakte(g).FirstOrDefault(k => k.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
            if (k is not null && k.Zustand != "abgelaufen") return Antwort("schon-vorhanden");
            if (k is null) g.Kontakte.Add(k = new Schutzengel { Id = Guid.NewGuid().ToString("N"), Email = email });
            // Eine abgelaufene Einladung beginnt von vorn.
            (k.Name, k.Zustand, k.Seit) = (a.Name?.Trim() ?? "", "eingeladen", DateTime.UtcNow);
            k.Einladung = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            z.Mail(email, "ElvaVik: Einladung als Schutzengel",
                $"Hallo {k.Name},\n\ndas Gerät „{g.Name}“ (Kennung {Zustand.ShortId(id)}) möchte Sie als Schutzengel eintragen.\n" +
                "Im Notfall während einer Fernwartung bekommen Sie dann eine Nachricht.\n\n" +
                $"Annehmen: https://turn.vermittlung.example/familie/annehmen/{k.Einladung}\n");
            return Antwort(null);
        }));
        app.MapPost("/api/familie/host/entfernen", (Anfrage a) => z.Geraetearbeit(a.Host, a.Secret, (_, g) =>
        {
            var k = Zustand.Kontakte(g).FirstOrDefault(k => k.Id == a.Id);
            if (k is null) return Antwort("unbekannt");
            if (k.Zustand != "aktiv") g.Kontakte.Remove(k);
            else
            {
                (k.Zustand, k.Seit) = ("wird-entfernt", DateTime.UtcNow);
                z.Mail(k.Email, "ElvaVik: Sie sind kein Schutzengel mehr",
                    $"Hallo {k.Name},\n\ndas Gerät „{g.Name}“ hat Sie als Schutzengel entfernt.\n");
            }
            return Antwort(null);
        }));
        app.MapGet("/familie/annehmen/{einladung}", (string einladung) => z.NimmAn(einladung)
            ? Results.Text("Einladung angenommen: Sie sind jetzt Schutzengel.\n")
            : Results.NotFound());

        app.MapPost("/api/missbrauch", (Anfrage a) => z.Geraetearbeit(a.Host, a.Secret, (id, g) =>
        {
            var konto = z.Gekoppelt(id, g).FirstOrDefault(k => k.Id == a.Konto);
            if (konto is null || string.IsNullOrEmpty(a.Id)) return Missbrauch(false, "fehler");
            if (g.Meldungen.Contains(a.Id)) return Missbrauch(true, "schon-gemeldet");
            g.Meldungen.Add(a.Id);
            z.Mail(e.Betreiber, "ElvaVik: Missbrauchsmeldung " + a.Id,
                $"Gerät: {g.Name} (Kennung {Zustand.ShortId(id)}, Id {id})\nGemeldetes Konto: {konto.Konto} " +
                $"({konto.Name}, Nr. {konto.Id})\nZeitpunkt (UTC): {DateTime.UtcNow:O}\n");
            return Missbrauch(true, "gemeldet");
        }));
    }

    private static IResult Antwort(string? grund) => Results.Ok(new { ok = grund is null, grund });

    private static IResult Missbrauch(bool ok, string stand) => Results.Ok(new { ok, stand, gesperrt = false });

    /// <summary>
    /// Familienalarm: ein neuer Alarm schreibt jedem aktiven Schutzengel, das erste Ende ebenso; <c>alarm</c>
    /// mit bekannter Kennung und <c>stand</c> aktualisieren nur.
    /// </summary>
    private static IResult Alarmiere(Zustand z, Anfrage a, bool neu) => z.Geraetearbeit(a.Host, a.Secret, (id, g) =>
    {
        if (string.IsNullOrEmpty(a.Kennung)) return Results.BadRequest();
        var erster = !g.Alarme.TryGetValue(a.Kennung, out var alarm);
        if (erster && !neu) return Results.NotFound();
        if (erster) g.Alarme[a.Kennung] = alarm = new Alarm { AlarmId = Guid.NewGuid().ToString("N") };
        alarm!.Verbunden = a.Verbunden ?? [];
        var wer = alarm.Verbunden.Length > 0 ? string.Join(", ", alarm.Verbunden) : "(kein Konto gemeldet)";
        if (erster && !a.Beendet)
            alarm.Mailstand = z.Benachrichtige(g, $"ElvaVik: Notruf von „{g.Name}“",
                $"Auf dem Gerät „{g.Name}“ (Kennung {Zustand.ShortId(id)}) wurde während einer Fernwartung der Notruf ausgelöst.\n" +
                $"Verbunden: {wer}\nSitzung: {a.Kennung}\n");
        if (a.Beendet && !alarm.Beendet)
            alarm.Mailstand = z.Benachrichtige(g, $"ElvaVik: Fernwartung auf „{g.Name}“ beendet",
                $"Die Fernwartung mit Notruf auf dem Gerät „{g.Name}“ (Kennung {Zustand.ShortId(id)}) ist beendet.\nSitzung: {a.Kennung}\n");
        alarm.Beendet |= a.Beendet;
        return Results.Ok(new { alarm.AlarmId, alarm.Mailstand });
    });

    /// <summary>Angebot aus dem Aktualisierungsordner: höchste Fassung, je Paket Name, SHA-256 und Größe der Datei.</summary>
    private static IResult Angebot(string ordner)
    {
        var pakete = (Directory.Exists(ordner) ? Directory.GetFiles(ordner) : [])
            .Select(pfad => (Pfad: pfad, T: Paketmuster.Match(Path.GetFileName(pfad))))
            .Select(p => (p.Pfad, p.T, Fassung: p.T.Success && Version.TryParse(p.T.Groups[2].Value, out var v) ? v : null))
            .Where(p => p.Fassung is not null)
            .ToList();
        if (pakete.Count == 0) return Results.Ok(new { version = "0.0.0", portal = (string?)null, pakete = new { } });
        var hoechste = pakete.Max(p => p.Fassung)!;
        return Results.Ok(new
        {
            version = hoechste.ToString(),
            portal = Portal,
            pakete = pakete.Where(p => p.Fassung == hoechste).ToDictionary(
                p => string.Join('-', p.T.Groups[1].Value, p.T.Groups[3].Value, p.T.Groups[4].Value,
                    p.T.Groups[5].Value == "tar.gz" ? "tgz" : p.T.Groups[5].Value),
                p =>
                {
                    using var datei = File.OpenRead(p.Pfad);
                    return new { datei = Path.GetFileName(p.Pfad), sha256 = Convert.ToHexString(SHA256.HashData(datei)).ToLowerInvariant(), groesse = datei.Length };
                }),
        });
    }
}
