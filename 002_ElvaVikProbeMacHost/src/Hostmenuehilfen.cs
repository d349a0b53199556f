using System.Diagnostics;
using Avalonia;
using Avalonia.Media.Imaging;

namespace ElvaVik.Probe.MacHost;

/// <summary>Wo das Menügeheimnis liegt, das der Dienst schreibt und die Anzeige vorlegt.</summary>
internal static class HostmenueSicherheit
{
    /// <summary>Neben den Schilddateien des Benutzers, nach derselben Ordnerregel.</summary>
    internal static string Clientpfad => Sitzungsschild.Menueschluessel;
}

/// <summary>Das Hintergrundbild des Desktops als kleines Gerätebild (GNOME über gsettings).</summary>
internal static class Hosthintergrund
{
    /// <summary>
    /// Das Bild, 192 Pixel breit als JPEG, höchstens 64 KiB; null, wenn keines zu finden ist.
    /// Wirft nie: der Aufrufer fängt nur die Zeitüberschreitung.
    /// </summary>
    internal static async Task<byte[]?> LiesAsync()
    {
        try
        {
            var dunkel = (await GsettingsAsync("org.gnome.desktop.interface", "color-scheme"))?.Contains("dark") == true;
            var uri = await GsettingsAsync("org.gnome.desktop.background", dunkel ? "picture-uri-dark" : "picture-uri");
            if (uri is null || !Uri.TryCreate(uri.Trim().Trim('\''), UriKind.Absolute, out var ort) || !ort.IsFile
                || !File.Exists(ort.LocalPath)) return null;
            using var bild = new Bitmap(ort.LocalPath);
            var hoehe = Math.Max(1, (int)(bild.PixelSize.Height * (double)DesktopGeraetebild.Breite / bild.PixelSize.Width));
            using var klein = bild.CreateScaledBitmap(new PixelSize(DesktopGeraetebild.Breite, hoehe));
            // Zu groß: mit geringerer Qualität noch einmal.
            for (var qualitaet = DesktopGeraetebild.Qualitaet; qualitaet >= 20; qualitaet -= 15)
            {
                using var strom = new MemoryStream();
                klein.Save(strom, new JpegBitmapEncoderOptions { Quality = qualitaet });
                if (strom.Length <= DesktopGeraetebild.MaxBytes) return strom.ToArray();
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static async Task<string?> GsettingsAsync(string schema, string schluessel)
    {
        using var p = Process.Start(new ProcessStartInfo("gsettings")
        {
            ArgumentList = { "get", schema, schluessel },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        });
        if (p is null) return null;
        var text = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        return p.ExitCode == 0 ? text : null;
    }
}
