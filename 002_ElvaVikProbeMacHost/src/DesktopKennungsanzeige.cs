using System.IO;
using ElvaVik.Host.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Die Aufnahmezeit und der Mailtext zur Kennung — die einzige Stelle, die
/// den Text baut, damit er nicht aus zwei gleichlautenden Kopien driftet.
/// </summary>
internal static class DesktopKennungsanzeige
{
    internal static string Aufgenommen(string konto, string? ordner)
    {
        DateTime? wann = null;
        try
        {
            var datei = ordner is null ? null : Path.Combine(ordner, "kontozuordnung.txt");
            if (datei is not null && File.Exists(datei)
                && string.Equals(File.ReadAllText(datei).Trim(), konto, StringComparison.OrdinalIgnoreCase))
                wann = File.GetLastWriteTimeUtc(datei);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return wann is { } zeit
            ? Hostsprache.Text("H.Kennung.QrAufgenommenAm", konto, zeit.ToLocalTime())
            : Hostsprache.Text("H.Kennung.QrAufgenommen", konto);
    }

    internal static string Mailtext(string kennung, string code)
        => Hostsprache.Text("H.Kennung.MailText", kennung, code);

    internal static string Mailadresse(string kennung, string code)
        => "mailto:?subject=elvavik&body=" + Uri.EscapeDataString(Mailtext(kennung, code));
}
