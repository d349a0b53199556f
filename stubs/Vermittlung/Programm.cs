// Ersatz (Stand-in) für den Vermittlungsserver (https://turn.vermittlung.example und
// https://dl.update-portal.example): kein Teil des Produkts. Start: dotnet run -- [einstellungen.json]
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Vermittlung;

public static class Programm
{
    public static async Task Main(string[] args)
    {
        var einstellungen = Einstellungen.Lade(args.Length > 0 ? args[0] : "einstellungen.json");
        await using var app = Baue(einstellungen, new IPEndPoint(IPAddress.Loopback, 443));
        await app.RunAsync();
    }

    /// <summary>Baut die Vermittlung auf <paramref name="adresse"/> (https mit dem Zertifikat der Einrichtung).</summary>
    public static WebApplication Baue(Einstellungen einstellungen, IPEndPoint adresse)
    {
        var zertifikat = X509Certificate2.CreateFromPemFile(einstellungen.Zertifikat, einstellungen.Schluessel);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(adresse, l => l.UseHttps(zertifikat)));
        var zustand = new Zustand(einstellungen);
        builder.Services.AddSingleton(zustand);
        builder.Services.AddSingleton<Verbindungen>();
        // steuerung kann lange Texte tragen (z. B. 16 000 Zeichen Werkzeugausgabe, Dateilisten).
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 1024 * 1024);
        var app = builder.Build();
        // Ein unbekanntes Token wird schon beim negotiate abgewiesen.
        app.Use(async (c, weiter) =>
        {
            if (c.Request.Path.StartsWithSegments("/hub/signaling") && Teilnehmer.Aus(c, zustand) is null)
                c.Response.StatusCode = StatusCodes.Status401Unauthorized;
            else
                await weiter(c);
        });
        app.MapHub<Signalisierung>("/hub/signaling");
        Endpunkte.Bilde(app, einstellungen, zustand);
        return app;
    }
}
