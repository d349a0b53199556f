using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ElvaVik.Console.Wpf;

/// <summary>Dateien je Konto: jedes Konto hat seinen Ordner unter <c>ElvaVik/konten</c>.</summary>
public static class AccountScope
{
    /// <summary>
    /// Ein fester, als Ordnername taugender Schlüssel für (Vermittlungsdienst, Konto): die ersten
    /// 16 Hex-Ziffern von SHA-256 über beide, ohne Schrägstrich am Ende und klein geschrieben.
    /// </summary>
    public static string KeyFor(string server, string konto) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            server.TrimEnd('/').ToLowerInvariant() + "|" + konto.Trim().ToLowerInvariant())))[..16];

    /// <summary>Der volle Pfad einer Datei des Kontos; der Ordner wird angelegt.</summary>
    public static string FileFor(string accountKey, string fileName)
    {
        var ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ElvaVik", "konten", Regex.Replace(accountKey, "[^A-Za-z0-9._-]", "_"));
        Directory.CreateDirectory(ordner);
        return Path.Combine(ordner, fileName);
    }
}
