/*
 * Checks three host-side pieces through the host alias. DesktopRechte turns granted areas into
 * allowed message kinds and a text form. DesktopSchildlage.Begrenze fits a shield rectangle into a
 * work area with a margin. DesktopMenuezugang writes a 64-character secret file that only its
 * owner can read and checks presented secrets against it. Each test stands alone; the last one
 * owns a temporary folder and deletes it in finally.
 */
extern alias host;

using host::ElvaVik.Probe.MacHost;

namespace ElvaVik.Tests;

/// <summary>Die Aufgaben der ersten Hostdateien im Build: Rechte, Schildlage und Menüzugang.</summary>
public class HostStartTests
{
    /// <summary>
    /// Maps each area name passed to Schalte to the message kinds it must block. The kinds "chat",
    /// "sa-list" and "keyframe" appear in no list and must stay allowed whatever is switched.
    /// </summary>
    private static readonly Dictionary<string, string[]> ArtenJeRecht = new()
    {
        ["eingabe"] = ["move", "char", "button", "wheel", "key"],
        ["zwischenablage"] = ["clip-get", "clip-set"],
        ["system"] = ["sa-run", "qf-run", "aktion", "cad"],
        ["dateien"] = ["file-begin", "file-chunk", "file-fetch", "file-list"],
    };

    [Fact]
    public void Rechte_sperren_genau_die_Nachrichtenarten_ihrer_Flaeche()
    {
        // Default rights grant every area, so every listed kind is allowed before any switch.
        var alle = new DesktopRechte();
        var arten = ArtenJeRecht.Values.SelectMany(a => a).Concat(["chat", "sa-list", "keyframe"]).ToArray();
        Assert.All(arten, art => Assert.True(alle.Erlaubt(art), art));
        foreach (var (feld, gesperrt) in ArtenJeRecht)
        {
            // Schalte toggles one area. Applied once, it blocks exactly that area's kinds; applied
            // twice, it yields a value equal to the original.
            var rechte = alle.Schalte(feld);
            Assert.All(arten, art => Assert.Equal(!gesperrt.Contains(art), rechte.Erlaubt(art)));
            Assert.Equal(alle, rechte.Schalte(feld));
        }
        // "bild" has no entry in the table, and switching it leaves the rights unchanged.
        Assert.Equal(alle, alle.Schalte("bild"));
    }

    [Fact]
    public void Rechtetext_nennt_das_Bild_immer_und_die_erteilten_Flaechen()
    {
        // The text always starts with "bild", then lists the granted areas in a fixed order, with
        // "dateien" before "system".
        Assert.Equal("bild,eingabe,zwischenablage,dateien,system", new DesktopRechte().AlsText());
        // Four false positional arguments withdraw every optional area, leaving only "bild".
        Assert.Equal("bild", new DesktopRechte(false, false, false, false).AlsText());
        Assert.Equal("bild,dateien", new DesktopRechte(Eingabe: false, System: false, Zwischenablage: false).AlsText());
    }

    [Fact]
    public void Schild_wird_mit_Rand_in_die_Arbeitsflaeche_verschoben()
    {
        // A work area that starts at x=1920, so clamping must respect a non-zero origin.
        var flaeche = new Schildrechteck(1920, 0, 1920, 1080);
        // Both results imply a margin of 12. The right edge 1920+1920=3840 minus 12 minus width
        // 300 gives 3528, and 1080−12−200 gives 868. A shield at (100,−50) moves to 1920+12=1932
        // and 0+12=12.
        Assert.Equal(new Schildrechteck(3528, 868, 300, 200),
            DesktopSchildlage.Begrenze(new(3800, 1000, 300, 200), flaeche));
        Assert.Equal(new Schildrechteck(1932, 12, 300, 200),
            DesktopSchildlage.Begrenze(new(100, -50, 300, 200), flaeche));
    }

    /// <summary>
    /// On a 40×30 area the shield is shrunk to the area minus the margin on each side: 40−2·7.5=25
    /// and 30−2·7.5=15, placed at the margin.
    /// </summary>
    [Fact]
    public void Schild_groesser_als_kleine_Flaeche_wird_gestaucht_und_leere_Flaeche_abgelehnt()
    {
        // 40×30 ergibt einen Rand von 7,5.
        Assert.Equal(new Schildrechteck(7.5, 7.5, 25, 15),
            DesktopSchildlage.Begrenze(new(0, 0, 300, 200), new(0, 0, 40, 30)));
        // A zero-width or NaN area throws ArgumentException instead of producing a rectangle.
        Assert.Throws<ArgumentException>(() => DesktopSchildlage.Begrenze(new(0, 0, 10, 10), new(0, 0, 0, 30)));
        Assert.Throws<ArgumentException>(() => DesktopSchildlage.Begrenze(new(0, 0, 10, 10), new(0, 0, double.NaN, 30)));
    }

    [Fact]
    public void Menuezugang_legt_ein_Geheimnis_nur_fuer_den_Nutzer_ab_und_prueft_es()
    {
        // Own temporary folder, removed recursively in finally even if an assertion fails.
        var ordner = Directory.CreateTempSubdirectory("elvavik-").FullName;
        try
        {
            // The two subfolders do not exist yet; the file is readable after the first Pruefe, so
            // that call creates them.
            var ort = Path.Combine(ordner, "menue", "zugang");
            var aktiv = true;
            var besitzerGesetzt = true;
            // The first delegate supplies the file path, the number 1000 and whether access is
            // active. The second delegate reports whether setting the owner worked. Both lambdas
            // capture locals, so changing aktiv or besitzerGesetzt changes what the next Pruefe
            // sees.
            using var zugang = new DesktopMenuezugang(() => (ort, 1000, aktiv), (_, _) => besitzerGesetzt);

            // A null secret never matches, but the call still writes the secret file while access
            // is active.
            Assert.False(zugang.Pruefe(null));
            var geheimnis = File.ReadAllText(ort);
            Assert.Equal(64, geheimnis.Length);
            // Only the owner may read and write the file.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(ort));
            Assert.True(zugang.Pruefe(geheimnis));
            // Matching is case-sensitive and needs all 64 characters.
            Assert.False(zugang.Pruefe(geheimnis.ToLowerInvariant()));
            Assert.False(zugang.Pruefe(geheimnis[1..]));

            // Once the supplier reports inactive, Pruefe rejects even the correct secret and
            // deletes the file.
            aktiv = false;
            Assert.False(zugang.Pruefe(geheimnis));
            Assert.False(File.Exists(ort));

            // Lässt sich der Besitzer nicht setzen, bleibt keine Datei zurück.
            (aktiv, besitzerGesetzt) = (true, false);
            // When setting the owner fails, Pruefe returns false and leaves the folder empty.
            Assert.False(zugang.Pruefe(null));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(ort)!));

            // With owner setting working again, the next call writes a fresh secret that differs
            // from the first.
            besitzerGesetzt = true;
            Assert.False(zugang.Pruefe(null));
            var neues = File.ReadAllText(ort);
            Assert.NotEqual(geheimnis, neues);
            // After Dispose the last secret no longer matches and its file is gone.
            zugang.Dispose();
            Assert.False(zugang.Pruefe(neues));
            Assert.False(File.Exists(ort));
        }
        finally { Directory.Delete(ordner, true); }
    }
}
