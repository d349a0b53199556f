using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Windows;
using ElvaVik.Shell.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>Die örtliche Menüschnittstelle für Anzeige und Schutzengel-Seite, nur auf 127.0.0.1.</summary>
internal sealed partial class Vermittlungsdienst
{
    private sealed record Kontaktliste(bool Zugeordnet, FamilienHostkontakt[]? Kontakte);

    private HttpListener? _hoerer;
    private string? _aktion;
    private byte[]? _bild;

    /// <summary>Nimmt Anfragen an; ist der Port noch belegt (Wechsel zwischen Benutzer-Host und Dienst), erneut versuchen.</summary>
    private async Task MenueLaufAsync()
    {
        while (!_ende.IsCancellationRequested)
        {
            var hoerer = new HttpListener();
            hoerer.Prefixes.Add($"http://127.0.0.1:{Menuevertrag.Port}/");
            try
            {
                hoerer.Start();
                _hoerer = hoerer;
                while (true) _ = BedieneAsync(await hoerer.GetContextAsync());
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                hoerer.Close();
                if (!_ende.IsCancellationRequested) await Task.Delay(2000);
            }
        }
    }

    private async Task BedieneAsync(HttpListenerContext k)
    {
        try
        {
            using var koerper = new MemoryStream();
            await k.Request.InputStream.CopyToAsync(koerper);
            var (status, inhalt) = await MenueAsync(k.Request.HttpMethod, k.Request.Url?.AbsolutePath ?? "",
                k.Request.Headers["X-Elvavik-Local"], koerper.ToArray());
            k.Response.StatusCode = status;
            if (inhalt is not null)
            {
                k.Response.ContentType = "application/json";
                await k.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(inhalt, Menuevertrag.Format));
            }
        }
        catch (Exception e) when (e is HttpListenerException or IOException or JsonException) { k.Response.StatusCode = 400; }
        finally { k.Response.Close(); }
    }

    /// <summary>Beantwortet eine Anfrage der Anzeige; ohne gültigen Kopf <c>X-Elvavik-Local</c> 403.</summary>
    internal async Task<(int Status, object? Inhalt)> MenueAsync(string methode, string pfad, string? kopf, byte[] koerper)
    {
        if (!_menuezugang.Pruefe(kopf)) return (403, null);
        T? Lies<T>() => JsonSerializer.Deserialize<T>(koerper, Menuevertrag.Format);
        switch (methode, pfad)
        {
            case ("GET", "/host-ui"): return (200, UiStand());
            case ("GET", "/host-protokoll"): return (200, Protokoll());
            case ("GET", "/host-schutzengel"): return (200, await SchutzengelAsync());
            case ("POST", "/host-schutzengel"): return (200, await SchutzengelAendernAsync(Lies<DesktopSchutzengelwunsch>(), false));
            case ("POST", "/host-schutzengel/entfernen"): return (200, await SchutzengelAendernAsync(Lies<DesktopSchutzengelwunsch>(), true));
            case ("POST", "/host-einstellungen"):
                if (Lies<DesktopEinstellungsstand>() is not { } stand) return (400, null);
                if (!Einstellungen.Speichere(stand)) return (500, null);
                Hostsprache.Bestimme(stand.Sprache);
                _ = SendeGeraetebildAsync();
                return (200, null);
            case ("POST", "/host-pin"):
                return (Lies<DesktopPinWahl>() is { } wahl ? PinWahl(wahl) : 400, null);
            case ("POST", "/host-bild"):
                _bild = koerper.Length == 0 ? null : koerper;
                _ = SendeGeraetebildAsync();
                return (200, null);
            case ("POST", _) when pfad.StartsWith(Menuevertrag.Pfad + "/", StringComparison.Ordinal):
                return (Klick(Uri.UnescapeDataString(pfad[(Menuevertrag.Pfad.Length + 1)..])), null);
            default:
                return (404, null);
        }
    }

    /// <summary>Wo das Menügeheimnis hin soll: im Systemdienst zum Nutzer der aktiven Sitzung.</summary>
    private (string? Ort, int? Besitzer, bool SitzungAktiv) Menueziel()
    {
        if (Identitaetsquelle is null) return (HostmenueSicherheit.Clientpfad, null, true);
        return Systemdienst.AktiveSitzung() is { } s ? ($"/run/user/{s.Uid}/elvavik/menue-schluessel", s.Uid, true) : (null, null, false);
    }

    private DesktopUiStand UiStand()
    {
        var zustand = new Menuezustand
        {
            Fassung = typeof(Vermittlungsdienst).Assembly.GetName().Version?.ToString(3) ?? "",
            AustauschordnerVorhanden = Directory.Exists(DateiEmpfang.Ordner),
            AktualisierungMoeglich = Aktualisierungslauf.Moeglich,
            Sitzungen = Live().Select(s => new Sitzungseintrag(s.Betrachter!, s.Zugang!.Kontakt.Name, s.Zugang.Kontakt.Rueckruf ?? "",
                s.Rechte.Eingabe, s.Rechte.System, s.Rechte.Zwischenablage, s.Rechte.Dateien)).ToArray(),
            Freigaben = Freigaben.Liste().Select(f => new Freigabeeintrag(f.Betrachter, f.Name, f.Bis)).ToArray(),
            Getrennte = Sitzungen.Getrennte(),
        };
        var pins = Pin.Offen().Select(a => new DesktopPinAnzeige(a.Id, a.Pin, a.Name ?? Hostsprache.Text("H.Sperre.OhneAngaben"),
            a.Rueckruf, a.ZwoelfStunden, a.Rechte ?? new DesktopRechte()));
        lock (_schloss)
            pins = pins.Concat(_gaeste.Values.Select(g => new DesktopPinAnzeige(g.Id, "", g.Name, g.Rueckruf, false, new DesktopRechte(), Fremd: true))).ToArray();
        // Eine Aktion gilt einmal: die Anzeige handelt bei jeder Abfrage, die sie trägt. Eine Meldung hat der Dienst nicht.
        return new DesktopUiStand(Hostmenue.Baue(zustand, Hostsprache.Aktuell), Einstellungen.Stand, pins.ToArray(),
            Interlocked.Exchange(ref _aktion, null)!, null!, DateiEmpfang.Ordner);
    }

    /// <summary>Die letzten 64 KiB des Protokolls.</summary>
    private string Protokoll()
    {
        try
        {
            using var datei = new FileStream(Path.Combine(_ordner, "host.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            datei.Seek(Math.Max(0, datei.Length - 65_536), SeekOrigin.Begin);
            using var leser = new StreamReader(datei, Encoding.UTF8);
            return leser.ReadToEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>Wahl im PIN-Fenster; ein Gast bekommt die Entscheidung, eine PIN die Rechte und Frist.</summary>
    private int PinWahl(DesktopPinWahl wahl)
    {
        Gastanfrage? gast;
        lock (_schloss)
        {
            if (_gaeste.TryGetValue(wahl.Id, out gast) && (wahl.Abbrechen || wahl.Zulassen)) _gaeste.Remove(wahl.Id);
        }
        if (gast is not null)
        {
            if (wahl.Abbrechen || wahl.Zulassen) gast.Wahl.TrySetResult(wahl);
            return 200;
        }
        var rechte = wahl.Rechte ?? new DesktopRechte();
        if (wahl.Abbrechen)
        {
            Pin.Aendere(wahl.Id, wahl.ZwoelfStunden, rechte, true);
            return 200;
        }
        return Pin.Aendere(wahl.Id, wahl.ZwoelfStunden, rechte, false) ? 200 : 404;
    }

    /// <summary>Ein Klick im Menü.</summary>
    private int Klick(string id)
    {
        switch (id)
        {
            case "fassung": return 200;
            case "kennung" or "einstellungen" or "schutzengel" or "austausch":
                _aktion = id;
                return 200;
            case "wiederzulassen":
                Sitzungen.WiederZulassen();
                return 200;
            case "aktualisieren":
                Aktualisierungslauf.Starte(_melde);
                return 200;
            case not null when id.StartsWith("trennen.", StringComparison.Ordinal):
                _ = TrenneAlleAsync(id["trennen.".Length..], true, false);
                return 200;
            case not null when id.StartsWith("rechte.", StringComparison.Ordinal) && id.LastIndexOf('.') is var punkt and > 7:
                var betrachter = id[7..punkt];
                var s = Live().FirstOrDefault(x => x.Betrachter == betrachter);
                if (s is null) return 404;
                s.Rechte = s.Rechte.Schalte(id[(punkt + 1)..]);
                return 200;
            default:
                return 404;
        }
    }

    private async Task<DesktopSchutzengelstand> SchutzengelAsync()
    {
        try
        {
            using var antwort = await _http.PostAsJsonAsync(_vermittlung + "/api/familie/host/kontakte",
                new { host = Identitaet.Id, secret = Identitaet.Geheimnis }, _ende.Token);
            if (antwort.StatusCode == HttpStatusCode.Unauthorized) return new DesktopSchutzengelstand(true, false, [], "nicht-erlaubt");
            antwort.EnsureSuccessStatusCode();
            var liste = await antwort.Content.ReadFromJsonAsync<Kontaktliste>(_ende.Token);
            return new DesktopSchutzengelstand(true, liste?.Zugeordnet == true, liste?.Kontakte ?? []);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException)
        {
            return new DesktopSchutzengelstand(false, false, [], "nicht-erreichbar");
        }
    }

    private async Task<DesktopSchutzengelergebnis> SchutzengelAendernAsync(DesktopSchutzengelwunsch? wunsch, bool entfernen)
    {
        object anfrage = entfernen
            ? new { host = Identitaet.Id, secret = Identitaet.Geheimnis, id = wunsch?.Id }
            : new { host = Identitaet.Id, secret = Identitaet.Geheimnis, email = wunsch?.Email, name = wunsch?.Name };
        try
        {
            using var antwort = await _http.PostAsJsonAsync(
                _vermittlung + (entfernen ? "/api/familie/host/entfernen" : "/api/familie/host/einladen"), anfrage, _ende.Token);
            if (antwort.StatusCode == HttpStatusCode.Unauthorized) return new DesktopSchutzengelergebnis(false, "nicht-erlaubt");
            if ((int)antwort.StatusCode >= 500) return new DesktopSchutzengelergebnis(false, "nicht-erreichbar");
            return await antwort.Content.ReadFromJsonAsync<DesktopSchutzengelergebnis>(_ende.Token)
                ?? new DesktopSchutzengelergebnis(false, "nicht-erreichbar");
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException)
        {
            return new DesktopSchutzengelergebnis(false, "nicht-erreichbar");
        }
    }

    /// <summary>Lädt das Gerätebild hoch, wenn es eingeschaltet ist und sich geändert hat.</summary>
    private async Task SendeGeraetebildAsync()
    {
        try
        {
            await _geraetebild.SendeAsync(_http, _vermittlung, Identitaet.Id, Identitaet.Geheimnis,
                () => (Einstellungen.Stand.Geraetebild, _bild), DesktopGeraetebild.Mobilfunk(), _ende.Token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { }
    }
}
