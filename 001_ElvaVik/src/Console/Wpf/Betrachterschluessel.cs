using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElvaVik.Console.Wpf;

/// <summary>
/// Der Schluessel des Betrachters.
///
/// Ein ECDSA-Schluessel (P-256), der beim ersten Gebrauch erzeugt und als PKCS#8 unter
/// %AppData% abgelegt wird. Sein oeffentlicher Teil wird beim Host angemeldet. Mit dem privaten
/// Teil unterschreibt der Betrachter einen Nachweistext, der den Besitz des Schluessels belegt.
/// </summary>
public static class Betrachterschluessel
{
    /// <summary>Wieweit die Uhren von Host und diese Seite auseinandergehen duerfen.</summary>
    public static readonly System.TimeSpan Zeitfenster = System.TimeSpan.FromMinutes(2);

    private static readonly object Schloss = new();
    private static ECDsa? _schluessel;

    /// <summary>Wohin der Schluessel geschrieben wird.</summary>
    /// <remarks>Unbelegt gilt %AppData%.</remarks>
    public static string? Ordner { get; set; }

    private static string DateiPfad =>
        Path.Combine(Ordner ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "ElvaVik", "betrachter-schluessel.p8");

    /// <summary>Der oeffentliche Teil — DER-kodiert (SubjectPublicKeyInfo) als Base64.</summary>
    public static string OeffentlicherSchluessel
    {
        get
        {
            // The lock stops two threads from both finding no key and each creating and writing a
            // different one.
            lock (Schloss)
            {
                Lade();
                return System.Convert.ToBase64String(_schluessel!.ExportSubjectPublicKeyInfo());
            }
        }
    }

    /// <summary>Der Nachweistext fuer den Host, unterschrieben mit dem eigenen Schluessel (Base64).</summary>
    /// <remarks>Gelingt das Unterschreiben nicht, ist das Ergebnis <c>null</c>.</remarks>
    public static string? Signiere(string hostKennung, System.DateTime zeitpunktUtc)
    {
        try
        {
            lock (Schloss)
            {
                Lade();
                // The host must rebuild exactly this text. The "O" format writes fractional
                // seconds and the Kind marker, so the same instant with a different Kind gives a
                // different text and signature.
                var satz = Encoding.UTF8.GetBytes(Nachweistext(hostKennung, zeitpunktUtc));
                var signatur = _schluessel!.SignData(satz, HashAlgorithmName.SHA256);
                return System.Convert.ToBase64String(signatur);
            }
        }
        catch (System.Exception ex)
        {
            // Callers get null instead of an exception and must handle a missing signature.
            App.Diagnose("Betrachterschluessel: signieren nicht moeglich", ex);
            return null;
        }
    }

    /// <summary>Was unterschrieben wird.</summary>
    public static string Nachweistext(string hostKennung, System.DateTime zeitpunktUtc) =>
        $"elvavik-zugang|{hostKennung}|{zeitpunktUtc:O}";

    private static void Lade()
    {
        // Once a key is held it stays for the whole process, so changing Ordner afterwards has no
        // effect on the key in use.
        if (_schluessel is not null) return;

        var pfad = DateiPfad;
        try
        {
            if (File.Exists(pfad))
            {
                // No curve is passed here because the imported PKCS#8 data brings its own.
                var schluessel = ECDsa.Create();
                schluessel.ImportPkcs8PrivateKey(File.ReadAllBytes(pfad), out _);
                _schluessel = schluessel;
                return;
            }
        }
        catch (System.Exception ex)
        {
            // An unreadable file falls through to creating a new key, which overwrites that file,
            // so the host then sees a different public key.
            App.Diagnose("Betrachterschluessel unlesbar — es wird ein neuer erzeugt", ex);
        }

        var neu = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
            File.WriteAllBytes(pfad, neu.ExportPkcs8PrivateKey());
        }
        catch (System.Exception ex)
        {
            // Without a saved file, the next start creates yet another key, which must be
            // registered with the host again.
            App.Diagnose("Betrachterschluessel nicht speicherbar — gilt nur fuer diese Sitzung", ex);
        }
        _schluessel = neu;
    }
}
