/*
 * Holds the host's German and English interface texts and one process-wide language selection that
 * every lookup reads. Bestimme maps a language code, or else the system UI language, to a
 * Hostsprachwahl and stores it in a volatile field, so a UI thread can switch languages while
 * background threads call Text without locking. Text turns a key into a template for that
 * selection. When arguments are given, it formats the template with the culture of the selected
 * code. The narrower helpers build keys from runtime values and fall back to a generic key when
 * the specific one is absent, so an unexpected state still shows a sentence. Familientexte keeps
 * its own table and takes the language code with each call instead of reading the shared
 * selection.
 */
using System.Globalization;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Host.Windows;

/// <summary>
/// Die sichtbaren Texte des Hosts auf Deutsch und Englisch. Die übrigen Sprachen der
/// <see cref="Hostsprachwahl"/> zeigen die englischen Texte; <see cref="Aktuell"/> meldet trotzdem
/// die gewählte Sprache.
/// </summary>
internal static class Hostsprache
{
    /// <summary>Kürzel in der Reihenfolge der Werte von <see cref="Hostsprachwahl"/>.</summary>
    private static readonly string[] Kuerzel = { "de", "en", "fr", "it", "es", "nl", "pl", "sv", "uk" };

    // Die Oberfläche setzt die Sprache alle 750 ms, Hintergrund-Threads lesen sie.
    private static volatile Hostsprachwahl _aktuell = Wahl(null);

    /// <summary>
    /// Reports the chosen language even when that language is shown in English, so callers can tell
    /// French apart from English although both display the same texts. Because the backing field is
    /// volatile, a read on any thread sees the latest value stored by Bestimme.
    /// </summary>
    internal static Hostsprachwahl Aktuell => _aktuell;

    /// <summary>
    /// Setzt die Sprache aus ihrem Kürzel. Ohne oder mit unbekanntem Kürzel gilt die Sprache des
    /// Systems, und kennt der Host auch die nicht, Englisch.
    /// </summary>
    internal static void Bestimme(string? code) => _aktuell = Wahl(code);

    /// <summary>
    /// Also computes the first value of _aktuell, with a null code, when the class is first used.
    /// Kuerzel is declared above _aktuell, so static initialization in textual order has already
    /// filled the array by then. The cast to Hostsprachwahl relies on Kuerzel listing the codes in
    /// the enum's value order.
    /// </summary>
    private static Hostsprachwahl Wahl(string? code)
    {
        // Trimming and lower-casing let " DE " or "De" match "de" at index 0. A null code stays
        // null through the ?. chain, and Array.IndexOf finds no null in Kuerzel, so the result is
        // -1 and the system language is tried next.
        var i = Array.IndexOf(Kuerzel, code?.Trim().ToLowerInvariant());
        // Falls back to the current UI culture's two-letter ISO code: "sv" gives index 7 and "uk"
        // gives index 8. A code outside the table, such as "ja", also gives -1 here.
        if (i < 0) i = Array.IndexOf(Kuerzel, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        // English applies only when both lookups fail. An unknown input such as "xx" on a system
        // with an Italian UI therefore selects index 3, not English.
        return i < 0 ? Hostsprachwahl.Englisch : (Hostsprachwahl)i;
    }

    /// <summary>
    /// Der Text zum Schlüssel: Deutsch nur bei deutscher Wahl, sonst und bei fehlendem deutschen
    /// Text Englisch, fehlt auch der, der Schlüssel selbst. Ohne Argumente kommt die Vorlage
    /// unformatiert zurück, weil manche Aufrufer selbst formatieren.
    /// </summary>
    internal static string Text(string key, params object?[] args)
    {
        // Reads the volatile field once, so the template choice and the formatting culture below
        // come from the same selection even if Bestimme runs on another thread in between. Reading
        // _aktuell twice could pair a German template with the culture of another code.
        var sprache = _aktuell;
        // Uses a three-step fallback. A key missing from Texte becomes its own template. With
        // Deutsch selected, a null De entry, used for texts that read the same in both languages,
        // falls back to En. Every other selection takes En. Example: "H.Menue.Fassung" under
        // Deutsch has a null De and resolves to "Version {0}".
        var vorlage = !Texte.TryGetValue(key, out var t) ? key
            : sprache == Hostsprachwahl.Deutsch ? t.De ?? t.En : t.En;
        // Without arguments the template comes back as is, braces included, so a caller that
        // formats it itself still finds its placeholders. With arguments, formatting uses the
        // culture of the selected code, not the language of the text. Under French, the English
        // template "Revoke access for {0} (until {1:t})" shows its time in the French short-time
        // pattern. In the running example, Text("H.Menue.Fassung", "1.2") gives "Version 1.2".
        return args.Length == 0 ? vorlage
            : string.Format(CultureInfo.GetCultureInfo(Kuerzel[(int)sprache]), vorlage, args);
    }

    /// <summary>Hinweise des Schutzschilds, etwa "neustart-hinweis".</summary>
    internal static string Schutztext(string key) => Text("H.Schutztext." + key);

    /// <summary>Zustand eines Schutzengels; ein unbekannter Zustand bekommt einen allgemeinen Text.</summary>
    internal static string SchutzengelZustand(string zustand)
        => Text(Texte.ContainsKey("H.Engel.Zustand." + zustand) ? "H.Engel.Zustand." + zustand : "H.Engel.Zustand.unbekannt");

    /// <summary>Grund einer gescheiterten Schutzengel-Anfrage; ohne oder mit unbekanntem Grund ein allgemeiner Text.</summary>
    internal static string SchutzengelGrund(string? grund)
        => Text(grund is not null && Texte.ContainsKey("H.Engel.Grund." + grund) ? "H.Engel.Grund." + grund : "H.Engel.Grund.allgemein");

    /// <summary>Die Antwort der Vermittlung auf eine Missbrauchsmeldung als eine Zeile.</summary>
    internal static string MissbrauchErgebnis(Missbrauchsantwort antwort)
    {
        // Only the two recognised Stand values map to their own keys, "H.Missbrauch.gemeldet" and
        // "H.Missbrauch.schon-gemeldet". Any other value reads as the generic rejection text, so
        // the line never shows a raw key built from an unexpected state.
        var text = Text(antwort.Stand is "gemeldet" or "schon-gemeldet" ? "H.Missbrauch." + antwort.Stand : "H.Missbrauch.fehler");
        // A block is reported as a second sentence on the same line, joined by one space. Under
        // Deutsch, a blocked new report reads "Gemeldet. Danke! Das Konto ist für dieses Gerät
        // gesperrt."
        return antwort.Gesperrt ? text + " " + Text("H.Missbrauch.gesperrt") : text;
    }

    /// <summary>Deutsch und Englisch je Schlüssel; gleichlautende Texte stehen nur englisch.</summary>
    private static readonly Dictionary<string, (string? De, string En)> Texte = new()
    {
        ["H.Aktion.Terminal"] = ("Terminal öffnen", "Open terminal"),
        ["H.Aktion.Einstellungen"] = ("Systemeinstellungen öffnen", "Open system settings"),
        ["H.Aktion.Dateimanager"] = ("Dateimanager öffnen", "Open file manager"),
        ["H.Aktion.Systemmonitor"] = ("Systemmonitor öffnen", "Open system monitor"),

        ["H.Ballon.TrennenFehler"] = ("Trennen von {0} ist fehlgeschlagen. Bitte erneut versuchen.", "Disconnecting {0} failed. Please try again."),

        ["H.Chat.Eingabe"] = ("Nachricht schreiben …", "Write a message …"),
        ["H.Chat.Fenstertitel"] = (null, "Chat"),
        ["H.Chat.Helfer"] = ("Helfer", "Helper"),
        ["H.Chat.Ich"] = ("Ich", "Me"),
        ["H.Chat.Sendefehler"] = ("Nachricht nicht gesendet.", "Message not sent."),
        ["H.Chat.Senden"] = ("Senden", "Send"),
        ["H.Chat.Wartet"] = ("Wird gesendet …", "Sending …"),

        ["H.Datei.Empfangen"] = ("{0} empfangen.", "{0} received."),

        ["H.Desktop.DiagnoseHinweis"] = ("Verbindungswerte helfen deinem Helfer bei Problemen. Bildschirminhalte sind nicht dabei.",
            "Connection figures help your helper with problems. No screen content is included."),
        ["H.Desktop.GeraetebildHinweis"] = ("Ein kleines Bild deines Hintergrunds erscheint in der Geräteliste deiner Helfer. Nicht über Mobilfunk.",
            "A small picture of your wallpaper appears in your helpers' device list. Not over mobile data."),
        ["H.Desktop.Netzmessung.Hinweis"] = ("Während einer Sitzung misst elvavik die Verbindung, um die Bildqualität anzupassen.",
            "During a session elvavik measures the connection to adjust the picture quality."),
        ["H.Desktop.Speicherfehler"] = ("Speichern fehlgeschlagen.", "Saving failed."),

        ["H.Einst.Kopf"] = ("Einstellungen", "Settings"),
        ["H.Einst.Reiter.Zugang"] = ("Zugang", "Access"),
        ["H.Einst.Reiter.Rechte"] = ("Rechte", "Permissions"),
        ["H.Einst.Reiter.Teilen"] = ("Teilen", "Sharing"),
        ["H.Einst.Reiter.Protokoll"] = ("Protokoll", "Log"),
        ["H.Einst.Reiter.Ueber"] = ("Über", "About"),
        ["H.Einst.Teilen"] = ("Was dieses Gerät teilt", "What this device shares"),
        ["H.Einst.TeilenGespeichert"] = ("Gespeichert.", "Saved."),

        ["H.Engel.Titel"] = ("Schutzengel", "Guardian angels"),
        ["H.Engel.Fenstertitel"] = ("elvavik – Schutzengel", "elvavik – Guardian angels"),
        ["H.Engel.Laden"] = ("Wird geladen …", "Loading …"),
        ["H.Engel.Name"] = ("Name (freiwillig)", "Name (optional)"),
        ["H.Engel.Email"] = ("E-Mail-Adresse", "Email address"),
        ["H.Engel.Senden"] = ("Einladen", "Invite"),
        ["H.Engel.Erklaerung"] = ("Ein Schutzengel bekommt eine Mail, wenn du während einer Sitzung um Hilfe bittest.",
            "A guardian angel gets an email when you ask for help during a session."),
        ["H.Engel.Aktualisieren"] = ("Aktualisieren", "Refresh"),
        ["H.Engel.Leer"] = ("Noch keine Schutzengel.", "No guardian angels yet."),
        ["H.Engel.Entfernen"] = ("Entfernen", "Remove"),
        ["H.Engel.EntfernenFrage"] = ("Diesen Schutzengel entfernen?", "Remove this guardian angel?"),
        ["H.Engel.WirdEntfernt"] = ("Wird entfernt.", "Being removed."),
        ["H.Engel.Entfernt"] = ("Entfernt.", "Removed."),
        ["H.Engel.Gesendet"] = ("Einladung gesendet.", "Invitation sent."),
        ["H.Engel.Zustand.aktiv"] = ("Aktiv", "Active"),
        ["H.Engel.Zustand.eingeladen"] = ("Eingeladen", "Invited"),
        ["H.Engel.Zustand.wird-entfernt"] = ("Wird entfernt", "Being removed"),
        ["H.Engel.Zustand.abgelaufen"] = ("Einladung abgelaufen", "Invitation expired"),
        ["H.Engel.Zustand.unbekannt"] = ("Unbekannter Zustand", "Unknown state"),
        ["H.Engel.Grund.nicht-erreichbar"] = ("Der Dienst ist nicht erreichbar. Bitte später erneut versuchen.",
            "The service cannot be reached. Please try again later."),
        ["H.Engel.Grund.nicht-erlaubt"] = ("Dieses Gerät darf das nicht.", "This device is not allowed to do that."),
        ["H.Engel.Grund.nicht-zugeordnet"] = ("Dieses Gerät ist noch keinem Konto zugeordnet.", "This device is not yet linked to an account."),
        ["H.Engel.Grund.emailUngueltig"] = ("Bitte eine gültige E-Mail-Adresse eingeben.", "Please enter a valid email address."),
        ["H.Engel.Grund.schon-vorhanden"] = ("Diese Adresse ist schon eingetragen.", "This address is already listed."),
        ["H.Engel.Grund.unbekannt"] = ("Diesen Schutzengel gibt es nicht mehr.", "This guardian angel no longer exists."),
        ["H.Engel.Grund.allgemein"] = ("Das hat nicht geklappt. Bitte erneut versuchen.", "That did not work. Please try again."),

        ["H.Gast.Einstellung"] = ("Anfragen von Unbekannten zulassen", "Allow requests from strangers"),
        ["H.Gast.Hinweis"] = ("Jemand ohne Kopplung möchte sich verbinden. Lass nur zu, wen du selbst angerufen hast.",
            "Someone without pairing wants to connect. Only allow people you called yourself."),
        ["H.Gast.Frist"] = ("Ohne Antwort verfällt die Anfrage bald.", "Without an answer the request expires soon."),
        ["H.Gast.Zulassen"] = ("Ohne PIN zulassen", "Allow without PIN"),
        ["H.Gast.MitPin"] = ("PIN verlangen", "Ask for a PIN"),

        ["H.Kennung.KurzId"] = ("Kennung dieses Geräts", "This device's ID"),
        ["H.Kennung.Kopieren"] = ("Kennung kopieren", "Copy ID"),
        ["H.Kennung.KurzCode"] = ("Kopplungscode", "Pairing code"),
        ["H.Kennung.Kopplung"] = ("Mit Kennung und Kopplungscode fügt dein Helfer dieses Gerät hinzu.",
            "With the ID and pairing code your helper adds this device."),
        ["H.Kennung.CodeKopieren"] = ("Code kopieren", "Copy code"),
        ["H.Kennung.QrGross"] = ("Zum Vergrößern klicken", "Click to enlarge"),
        ["H.Kennung.QrTitel"] = ("QR-Code zum Hinzufügen", "QR code for adding"),
        ["H.Kennung.QrKurz"] = ("Zum Hinzufügen scannen", "Scan to add this device"),
        ["H.Kennung.QrAufgenommen"] = ("Aufgenommen von {0}", "Added by {0}"),
        ["H.Kennung.QrAufgenommenAm"] = ("Am {1:g} aufgenommen von {0}", "Added by {0} on {1:g}"),
        ["H.Kennung.SchutzTitel"] = ("So bleibst du sicher", "How you stay safe"),
        ["H.Kennung.Punkt1.Fett"] = ("Nur an Bekannte. ", "Only to people you know. "),
        ["H.Kennung.Punkt1"] = ("Gib Kennung und Code nur weiter, wenn du selbst angerufen hast oder die Person kennst.",
            "Share the ID and code only if you made the call yourself or know the person."),
        ["H.Kennung.Punkt2.Fett"] = ("Du siehst alles. ", "You see everything. "),
        ["H.Kennung.Punkt2"] = ("Während einer Sitzung zeigt ein Schild, wer verbunden ist; „Sitzung beenden“ trennt sofort.",
            "During a session a panel shows who is connected; “End session” disconnects at once."),
        ["H.Kennung.Kopiert"] = ("Kopiert", "Copied"),
        ["H.Kennung.VonHand"] = ("Bitte von Hand abschreiben.", "Please copy it by hand."),
        ["H.Kennung.PerMail"] = ("Per Mail senden", "Send by email"),
        ["H.Kennung.BeidesKopieren"] = ("Beides kopieren", "Copy both"),
        ["H.Kennung.MailText"] = ("Meine elvavik-Kennung: {0}\nKopplungscode: {1}", "My elvavik ID: {0}\nPairing code: {1}"),
        ["H.Kennung.DienstLaeuft"] = ("Der Hostdienst läuft.", "The host service is running."),
        ["H.Kennung.DienstSteht"] = ("Der Hostdienst ist {0}.", "The host service is {0}."),
        ["H.Kennung.Zustand.Angehalten"] = ("angehalten", "stopped"),
        ["H.Kennung.Schliessen"] = ("Schließen", "Close"),

        ["H.Menue.Fassung"] = (null, "Version {0}"),
        ["H.Menue.Kennung"] = ("Kennung und Kopplungscode zeigen", "Show ID and pairing code"),
        ["H.Menue.Rechte"] = ("Rechte von {0}", "Permissions of {0}"),
        ["H.Menue.Trennen"] = ("{0} trennen", "Disconnect {0}"),
        ["H.Menue.Widerrufen"] = ("Freigabe für {0} widerrufen (bis {1:t})", "Revoke access for {0} (until {1:t})"),
        ["H.Menue.WiederZulassen"] = ("Wieder zulassen: {0}", "Allow again: {0}"),
        ["H.Menue.Austausch"] = ("Austauschordner öffnen", "Open exchange folder"),
        ["H.Menue.Aktualisieren"] = ("Jetzt aktualisieren", "Update now"),

        ["H.Missbrauch.melden"] = ("Missbrauch dieses Kontos melden", "Report misuse of this account"),
        ["H.Missbrauch.abbrechen"] = ("Abbrechen", "Cancel"),
        ["H.Missbrauch.meldefrage"] = ("Hat sich dieses Konto ohne dein Einverständnis verbunden? Dann melde es.",
            "Did this account connect without your consent? Then report it."),
        ["H.Missbrauch.meldefehler"] = ("Die Meldung konnte nicht gesendet werden.", "The report could not be sent."),
        ["H.Missbrauch.gemeldet"] = ("Gemeldet. Danke!", "Reported. Thank you!"),
        ["H.Missbrauch.schon-gemeldet"] = ("Schon gemeldet.", "Already reported."),
        ["H.Missbrauch.fehler"] = ("Die Meldung wurde nicht angenommen.", "The report was not accepted."),
        ["H.Missbrauch.gesperrt"] = ("Das Konto ist für dieses Gerät gesperrt.", "The account is blocked for this device."),

        ["H.Pin.Fenstertitel"] = ("elvavik – Verbindungsanfrage", "elvavik – Connection request"),
        ["H.Pin.Titel"] = ("Jemand möchte sich verbinden", "Someone wants to connect"),
        ["H.Pin.Warnung"] = ("Nenne die PIN nur, wenn du die Person kennst oder selbst angerufen hast.",
            "Only tell the PIN if you know the person or made the call yourself."),
        ["H.Pin.Durchsagen"] = ("Sag diese PIN deinem Helfer.", "Tell this PIN to your helper."),
        ["H.Pin.ZwoelfStunden"] = ("12 Stunden ohne neue PIN erlauben", "Allow for 12 hours without a new PIN"),
        ["H.Pin.OhneHaken"] = ("Ohne Haken gilt der Zugang nur für diese Sitzung.", "Unticked, access is for this session only."),
        ["H.Pin.Abbrechen"] = ("Abbrechen", "Cancel"),

        ["H.Protokoll.Titel"] = ("Protokoll", "Log"),
        ["H.Protokoll.Erklaerung"] = ("Was auf diesem Gerät zuletzt geschah.", "What happened on this device lately."),

        ["H.Recht.Eingabe"] = ("Maus und Tastatur steuern", "Control mouse and keyboard"),
        ["H.Recht.System"] = ("Systemaktionen", "System actions"),
        ["H.Recht.Zwischenablage"] = ("Zwischenablage", "Clipboard"),
        ["H.Recht.Dateien"] = ("Dateien übertragen", "Transfer files"),

        ["H.Rechte.Titel"] = ("Rechte der Helfer", "Helper permissions"),
        ["H.Rechte.Erklaerung"] = ("Wer verbunden ist und was er darf. Jeder Haken lässt sich sofort ändern.",
            "Who is connected and what they may do. Every tick can be changed at once."),
        ["H.Rechte.HostAus"] = ("Der elvavik-Dienst antwortet nicht.", "The elvavik service does not answer."),
        ["H.Rechte.Niemand"] = ("Gerade ist niemand verbunden.", "Nobody is connected right now."),

        ["H.Schild.Beenden"] = ("Sitzung beenden", "End session"),
        ["H.Schild.NurVorOrt"] = ("Verkleinern geht nur vor Ort, nicht während ein Helfer steuert.",
            "Minimising works only on site, not while a helper is in control."),
        ["H.Schild.OhneRueckruf"] = ("Keine Rückrufnummer", "No call-back number"),
        ["H.Schild.Sicher"] = ("elvavik – Sitzungsschild", "elvavik – Session panel"),
        ["H.Schild.Titel"] = ("Verbunden mit", "Connected to"),
        ["H.Schild.Verkleinern"] = ("Verkleinern", "Minimise"),
        ["H.Schild.Verschieben"] = ("Zum Verschieben ziehen", "Drag to move"),
        ["H.Schild.Warnung"] = ("Kennst du diese Person nicht? Dann beende die Sitzung.", "Don't know this person? Then end the session."),
        ["H.Schild.Zurueck"] = ("Wieder groß zeigen", "Show full size again"),

        ["H.Schutz.Frage"] = ("Darf {0} dieses Bankfenster sehen?", "May {0} see this banking window?"),
        ["H.Schutz.Info"] = ("Solange ein Bankfenster offen ist, bleibt das Bild gesperrt. Zum Freigeben „Ja“ drei Sekunden halten. Esc beendet die Sitzung.",
            "While a banking window is open, the picture stays locked. To share it, hold “Yes” for three seconds. Esc ends the session."),
        ["H.Schutz.ErkennungFehlt"] = ("Die Fenstererkennung arbeitet gerade nicht. Das Bild bleibt gesperrt.",
            "Window detection is not working right now. The picture stays locked."),
        ["H.Schutz.EscFehlt"] = ("Esc wirkt gerade nicht. Nutze „Sitzung beenden“.", "Esc does not work right now. Use “End session”."),
        ["H.Schutz.Ja"] = ("Ja, zeigen (gedrückt halten)", "Yes, show it (hold down)"),
        ["H.Schutz.Titel"] = ("elvavik – Bankfenster geschützt", "elvavik – Banking window protected"),
        ["H.Schutztext.neustart-hinweis"] = ("Der Computer wird gleich neu gestartet.", "This computer will restart shortly."),

        ["H.Sperre.OhneAngaben"] = ("Ohne Angaben", "Not stated"),

        ["H.Tray.Diagnose"] = ("Diagnosedaten teilen", "Share diagnostic data"),
        ["H.Tray.Geraetebild"] = ("Gerätebild teilen", "Share device picture"),
        ["H.Tray.Protokoll"] = ("Protokollordner öffnen", "Open log folder"),

        ["H.Ueber.Fassung"] = ("Über elvavik Host", "About elvavik Host"),
        ["H.Ueber.Verantwortlich"] = ("Verantwortlich", "Responsible"),
        ["H.Ueber.VerantwortlichText"] = ("Der Anbieter von elvavik. Fragen beantwortet der elvavik Support.",
            "The provider of elvavik. elvavik support answers questions."),
        ["H.Ueber.Lizenz"] = ("Lizenz", "Licence"),
        ["H.Ueber.LizenzText"] = ("Nutzung nach den Lizenzbedingungen von elvavik. Enthaltene Open-Source-Teile (Avalonia, OpenH264, QRCoder) stehen unter ihren eigenen Lizenzen.",
            "Use under the elvavik licence terms. Included open-source parts (Avalonia, OpenH264, QRCoder) keep their own licences."),
        ["H.Ueber.Sicherheit"] = ("Sicherheit", "Security"),
        ["H.Ueber.Sicherheit.Zustimmung"] = ("Ohne deine Zustimmung verbindet sich niemand.", "Nobody connects without your consent."),
        ["H.Ueber.Sicherheit.Sichtbar"] = ("Während einer Sitzung zeigt ein Schild, wer verbunden ist.", "During a session a panel shows who is connected."),
        ["H.Ueber.Sicherheit.Rechte"] = ("Du bestimmst, was ein Helfer darf, und kannst es jederzeit ändern.",
            "You decide what a helper may do and can change it at any time."),
        ["H.Ueber.Sicherheit.Verschluesselt"] = ("Die Verbindung ist verschlüsselt.", "The connection is encrypted."),
        ["H.Ueber.Sicherheit.KeineAufzeichnung"] = ("Sitzungen werden nicht aufgezeichnet.", "Sessions are not recorded."),
        ["H.Ueber.Sicherheit.Diagnose"] = ("Diagnosedaten gehen nur mit deiner Erlaubnis hinaus.", "Diagnostic data leaves only with your permission."),

        ["H.Werkzeug.IpIntern"] = ("Interne IP-Adresse", "Internal IP address"),
        ["H.Werkzeug.IpExtern"] = ("Externe IP-Adresse", "External IP address"),
        ["H.Werkzeug.NetzTest"] = ("Netzwerktest", "Network test"),
        ["H.Werkzeug.Dns"] = ("DNS-Server", "DNS servers"),
        ["H.Werkzeug.Wlan"] = ("WLAN-Status", "Wi-Fi status"),
        ["H.Werkzeug.Verbindungen"] = ("Offene Verbindungen", "Open connections"),
        ["H.Werkzeug.Systeminfo"] = ("Systeminformationen", "System information"),
        ["H.Werkzeug.Speicherplatz"] = ("Speicherplatz", "Disk space"),
        ["H.Werkzeug.Programme"] = ("Programme nach Last", "Programs by load"),
        ["H.Werkzeug.Drucker"] = ("Druckerwarteschlange", "Printer queue"),
        ["H.Werkzeug.Benutzer"] = ("Angemeldete Benutzer", "Signed-in users"),
        ["H.Werkzeug.Laufzeit"] = ("Laufzeit seit dem Start", "Uptime"),
        ["H.Werkzeug.PfadOeffnen"] = ("Pfad öffnen", "Open path"),
        ["H.Werkzeug.PfadListe"] = ("Ordnerinhalt anzeigen", "List folder contents"),
        ["H.Werkzeug.Zeitueberschreitung"] = ("Zeitüberschreitung: abgebrochen.", "Timed out: stopped."),
        ["H.Werkzeug.Leer"] = ("(keine Ausgabe)", "(no output)"),

        ["H.Zugang.Fenstertitel"] = ("elvavik Host – Einstellungen", "elvavik Host – Settings"),
        ["H.Zugang.Titel"] = ("Zugang", "Access"),
        ["H.Zugang.Frage"] = ("Wie verbinden sich gekoppelte Helfer?", "How do paired helpers connect?"),
        ["H.Zugang.MitPin"] = ("Mit PIN", "With PIN"),
        ["H.Zugang.OhnePin"] = ("Ohne PIN", "Without PIN"),
        ["H.Zugang.MitPin.Erklaerung"] = ("Jede Verbindung braucht eine PIN, die du dem Helfer nennst.",
            "Every connection needs a PIN that you tell the helper."),
        ["H.Zugang.OhnePin.Erklaerung"] = ("Gekoppelte Helfer verbinden sich ohne Nachfrage; das Schild zeigt es an.",
            "Paired helpers connect without asking; the panel shows it."),
        ["H.Zugang.Warnung"] = ("Wähle „Ohne PIN“ nur, wenn du allen gekoppelten Konten vertraust.",
            "Choose “Without PIN” only if you trust every paired account."),
        ["H.Zugang.GespeichertMitPin"] = ("Gespeichert: Verbindungen brauchen eine PIN.", "Saved: connections need a PIN."),
        ["H.Zugang.GespeichertOhnePin"] = ("Gespeichert: Verbindungen ohne PIN.", "Saved: connections without PIN."),
        ["H.Zugang.Schliessen"] = ("Schließen", "Close"),
    };
}

/// <summary>
/// Die Texte rund um den Familienalarm und die Schutzengel, gewählt nach dem Sprachkürzel:
/// Deutsch für "de", sonst Englisch; ein unbekannter Schlüssel kommt selbst zurück.
/// </summary>
internal static class Familientexte
{
    /// <summary>
    /// The comparison is exact and case-sensitive, unlike Hostsprache.Wahl: only "de" selects
    /// German, while "DE", " de" or null give English. The language comes in as an argument, so
    /// this lookup ignores the shared Hostsprache selection, and it never formats the text. An
    /// unknown key comes back unchanged.
    /// </summary>
    internal static string Text(string sprache, string key)
        => !Texte.TryGetValue(key, out var t) ? key : sprache == "de" ? t.De : t.En;

    /// <summary>
    /// Unlike the Hostsprache table, both columns are non-nullable, so every entry carries its own
    /// German text and there is no De-to-En fallback. A new key needs both strings.
    /// </summary>
    private static readonly Dictionary<string, (string De, string En)> Texte = new()
    {
        ["hinzufuegen"] = ("Schutzengel hinzufügen", "Add a guardian angel"),
        ["info"] = ("Schutzengel sehen und steuern nichts an diesem Gerät. Sie bekommen nur eine Mail.",
            "Guardian angels cannot see or control this device. They only get an email."),
        ["erneut"] = ("Erneut einladen", "Invite again"),
        ["abbrechen"] = ("Abbrechen", "Cancel"),
        ["erklaerung"] = ("Ein Schutzengel aus deiner Familie bekommt eine Mail, wenn du während einer Sitzung um Hilfe bittest.",
            "A guardian angel from your family gets an email when you ask for help during a session."),
        ["senden"] = ("Schutzengel alarmieren", "Alert guardian angels"),
        ["gesendet"] = ("Deine Schutzengel sind benachrichtigt.", "Your guardian angels have been notified."),
        ["teilweise"] = ("Nicht alle Schutzengel wurden erreicht.", "Not all guardian angels could be reached."),
        ["fehler"] = ("Der Alarm konnte nicht gesendet werden.", "The alert could not be sent."),
    };
}
