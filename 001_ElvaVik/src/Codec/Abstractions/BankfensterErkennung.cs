using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ElvaVik.Codec.Abstractions;

/// <summary>Regeln, woran ein Fenster als Online-Banking- oder Bezahlseite erkannt wird.</summary>
public static partial class BankfensterErkennung
{
    /// <summary>Ganze Wörter aus Fenstertiteln von Banken und Bezahldiensten, ohne Rücksicht auf Groß- und Kleinschreibung.</summary>
    [GeneratedRegex(@"(?<!\w)(online[- ]?banking|internet[- ]?banking|net[- ]?banking|banking|sparkasse|volksbank|raiffeisenbank|"
        + @"commerzbank|deutsche bank|postbank|hypovereinsbank|targobank|consorsbank|comdirect|ing-diba|dkb|n26|santander|"
        + @"paypal|klarna|sofortüberweisung|überweisung|ueberweisung|kontoauszug|girokonto|pushtan|chiptan|phototan|"
        + @"bank account|bank login)(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Banktitel();

    public static bool IstBanktitel(string titel) => Banktitel().IsMatch(titel);

    /// <summary>
    /// Stabile, kurze Fensterkennung aus Fensterkennung und Titel: gleich, solange Fenster und Titel
    /// bleiben. Lange oder nicht-ASCII-Kennungen werden durch ihren Hash ersetzt, damit der Befund klein bleibt.
    /// </summary>
    public static string Kennung(string kennung, string titel)
    {
        var teil = kennung.Length <= 64 && kennung.All(z => z is >= ' ' and <= '~') ? kennung : "h:" + Hash(kennung, 16);
        return $"{teil}#{Hash(titel, 8)}";

        static string Hash(string text, int stellen) =>
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..stellen];
    }
}
