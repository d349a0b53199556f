/*
 * Tests Hostsprache, whose selected language is global. Bestimme picks a language from a code,
 * falling back to the current UI culture and then to English. Text, SchutzengelZustand,
 * SchutzengelGrund, MissbrauchErgebnis and Familientexte.Text look up strings with their own
 * fallbacks. Each test sets the language before asserting, and the first one restores both the UI
 * culture and German in finally.
 */
extern alias host;
using System.Globalization;
using ElvaVik.DeviceDirectory.Client;
using host::ElvaVik.Host.Windows;

namespace ElvaVik.Tests;

/// <summary>Die Hostsprache ist prozessweit: Tests, die sie setzen, laufen in dieser Sammlung nacheinander.</summary>
[Collection("Hostsprache")]
public sealed class HostspracheTests
{
    [Fact]
    public void Kuerzel_waehlt_Sprache_sonst_System_sonst_Englisch()
    {
        // Saved so the process culture can be restored afterwards.
        var vorher = CultureInfo.CurrentUICulture;
        try
        {
            // Codes are matched regardless of case, so "DE" selects German.
            Hostsprache.Bestimme("DE");
            Assert.Equal(Hostsprachwahl.Deutsch, Hostsprache.Aktuell);
            Hostsprache.Bestimme("uk");
            Assert.Equal(Hostsprachwahl.Ukrainisch, Hostsprache.Aktuell);
            // Ukrainisch zeigt die englischen Texte, meldet aber Ukrainisch.
            Assert.Equal("Send", Hostsprache.Text("H.Chat.Senden"));

            // The unknown code "xx" falls back to the UI culture, here Dutch.
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("nl-NL");
            Hostsprache.Bestimme("xx");
            Assert.Equal(Hostsprachwahl.Niederlaendisch, Hostsprache.Aktuell);
            // With the invariant culture and no code, neither source names a language, so English
            // is chosen.
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            Hostsprache.Bestimme(null);
            Assert.Equal(Hostsprachwahl.Englisch, Hostsprache.Aktuell);
        }
        finally { CultureInfo.CurrentUICulture = vorher; Hostsprache.Bestimme("de"); }
    }

    [Fact]
    public void Text_faellt_auf_Englisch_dann_Schluessel_und_formatiert_nur_mit_Argumenten()
    {
        // Set explicitly because another test in the collection may have left a different
        // language.
        Hostsprache.Bestimme("de");
        Assert.Equal("Senden", Hostsprache.Text("H.Chat.Senden"));
        Assert.Equal("Chat", Hostsprache.Text("H.Chat.Fenstertitel"));
        // A key with no text in any language comes back unchanged.
        Assert.Equal("H.Gibt.Es.Nicht", Hostsprache.Text("H.Gibt.Es.Nicht"));

        // Ohne Argumente bleibt {0} stehen, weil DateiEmpfang selbst formatiert.
        Assert.Contains("{0}", Hostsprache.Text("H.Datei.Empfangen"));
        // The name is the first argument and the time the second, yet the result shows the time
        // first as 12.11.2026 19:42, so the template orders its placeholders itself.
        var zeit = new DateTime(2026, 11, 12, 19, 42, 0);
        Assert.Equal("Am 12.11.2026 19:42 aufgenommen von Sam", Hostsprache.Text("H.Kennung.QrAufgenommenAm", "Sam", zeit));
    }

    [Fact]
    public void Schutzengel_Missbrauch_und_Familientexte_haben_Rueckfaelle()
    {
        Hostsprache.Bestimme("de");
        // A known state gets its own text; any other state gets one generic text.
        Assert.Equal("Aktiv", Hostsprache.SchutzengelZustand("aktiv"));
        Assert.Equal("Unbekannter Zustand", Hostsprache.SchutzengelZustand("verschollen"));
        Assert.Equal("Diese Adresse ist schon eingetragen.", Hostsprache.SchutzengelGrund("schon-vorhanden"));
        // A null reason and an unknown reason share one fallback, and that fallback must not be a
        // raw "H." key.
        var allgemein = Hostsprache.SchutzengelGrund(null);
        Assert.Equal(allgemein, Hostsprache.SchutzengelGrund("was-anderes"));
        Assert.DoesNotContain("H.", allgemein);

        // With the first flag true, a known code yields its own text. With the first flag false
        // and an unknown code, the not-accepted text is shown, and the third flag appends the
        // sentence about the blocked account.
        Assert.Equal("Schon gemeldet.", Hostsprache.MissbrauchErgebnis(new Missbrauchsantwort(true, "schon-gemeldet", false)));
        Assert.Equal("Die Meldung wurde nicht angenommen. Das Konto ist für dieses Gerät gesperrt.",
            Hostsprache.MissbrauchErgebnis(new Missbrauchsantwort(false, "???", true)));

        // Familientexte takes the language code as an argument instead of the global choice. "sv"
        // falls back to English, and an unknown key is returned unchanged.
        Assert.Equal("Erneut einladen", Familientexte.Text("de", "erneut"));
        Assert.Equal("Invite again", Familientexte.Text("sv", "erneut"));
        Assert.Equal("gibtsnicht", Familientexte.Text("de", "gibtsnicht"));
    }
}
