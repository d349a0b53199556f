/*
 * Builds the host's ID window in Avalonia: a large grouped short ID, the pairing code, a QR
 * add-link, copy and mail buttons, a report-abuse button for a registered account, a service-state
 * line and a short explanation. Baue reads one snapshot from the supplied source, builds every
 * control from the current palette, and then refreshes the shown values from fresh snapshots every
 * half second until the window closes. WaehleSkin must run before any control is built, because
 * each control copies the brush fields when it is created. ZeigeQrGross and QrBild render the same
 * link as a small tile and as a borderless enlarged window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Windows;
using ElvaVik.Probe.MacHost;
using QRCoder;
using System.Diagnostics;
using System.IO;
using Avares = Avalonia.Platform;

namespace ElvaVik.Probe.MacHost;

/// <summary>Das Kennungsfenster des Pakets: in der Hostsprache, mit Logo,
/// geteilter Ausgabe und Schritt-für-Schritt-Erklärung.</summary>
internal static class KennungsFenster
{
    // Die Farben der Seite: hell, dunkel oder türkis; ohne Wahl passend zum Betriebssystem.
    private static IBrush Papier = B("#F2F5F8");
    private static IBrush Flaeche = B("#FBFDFF");
    private static IBrush Kopf = B("#0B1220");
    private static IBrush AufKopfLeise = B("#9DB0CA");
    private static IBrush Tinte = B("#0B1736");
    private static IBrush Leise = B("#5D6880");
    private static IBrush Rand = B("#D5E0EB");
    private static IBrush Aktion = B("#077E78");
    private static IBrush AufAktion = Brushes.White;
    private static IBrush Erfolg = B("#00765B");
    private static IBrush Warnung = B("#946000");
    /// <summary>
    /// Name of the active palette, "hell", "dunkel" or "tuerkis"; Baue reads it to pick the
    /// window's requested theme variant.
    /// </summary>
    internal static string Skin { get; private set; } = "hell";

    /// <summary>Wählt die Seite nach dem Thema oder dem Betriebssystem und setzt die Farben neu.</summary>
    internal static void WaehleSkin(string? thema)
    {
        // The theme is trimmed and lowercased before matching, so " Dark " maps to "dunkel"; null
        // or an unknown word falls through to the OS setting, and when no application or platform
        // settings exist the comparison is false and "hell" results.
        var farben = (thema?.Trim().ToLowerInvariant()) switch
        {
            "dunkel" or "dark" => "dunkel",
            "türkis" or "tuerkis" or "turquoise" => "tuerkis",
            "hell" or "light" => "hell",
            _ => Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant
                 == Avares.PlatformThemeVariant.Dark ? "dunkel" : "hell",
        };
        // Only the three canonical names reach the switch below, so its default branch is the
        // light palette.
        Skin = farben;
        switch (farben)
        {
            // Each branch reassigns every brush field, so no colour from an earlier call survives
            // a switch; controls that already exist keep the brushes they were built with.
            case "dunkel":
                Papier = B("#0B1220"); Flaeche = B("#141D2C"); Kopf = B("#060C18");
                AufKopfLeise = B("#9DB0CA"); Tinte = B("#F8FAFC"); Leise = B("#B8C5D6");
                Rand = B("#3D4D64"); Aktion = B("#22D3EE"); AufAktion = B("#08131F");
                Erfolg = B("#34D399"); Warnung = B("#FBBF24"); break;
            case "tuerkis":
                Papier = B("#EAF6F5"); Flaeche = B("#FBFEFE"); Kopf = B("#04353A");
                AufKopfLeise = B("#9DB0CA"); Tinte = B("#06282C"); Leise = B("#4B6B6E");
                Rand = B("#BEDFDD"); Aktion = B("#02736F"); AufAktion = Brushes.White;
                Erfolg = B("#18733F"); Warnung = B("#926000"); break;
            default:
                Papier = B("#F2F5F8"); Flaeche = B("#FBFDFF"); Kopf = B("#0B1220");
                AufKopfLeise = B("#9DB0CA"); Tinte = B("#0B1736"); Leise = B("#5D6880");
                Rand = B("#D5E0EB"); Aktion = B("#077E78"); AufAktion = Brushes.White;
                Erfolg = B("#00765B"); Warnung = B("#946000"); break;
        }
    }

    /// <summary>
    /// Color.Parse throws on a malformed string, so every palette entry must be a valid colour
    /// literal.
    /// </summary>
    private static SolidColorBrush B(string farbe) => new(Color.Parse(farbe));
    /// <summary>
    /// Looks up a localized text by key in the host language.
    /// </summary>
    private static string T(string schluessel) => Hostsprache.Text(schluessel);

    /// <returns>Das gebaute Fenster.</returns>
    public static Window Baue(Func<Kennungsquelle.Stand> quelle, Func<bool>? dienstLaeuft = null,
        Action? einstellungen = null, string? thema = null)
    {
        // The palette has to be set here, before any control below reads the brush fields.
        WaehleSkin(thema);
        // First snapshot from the source; Akt calls the same source again on every tick and
        // replaces identitaet and ordner with the newer values.
        var Stand = quelle();
        var identitaet = Stand.Identitaet;
        var ordner = Stand.Ordner;
        // Shared static state: the service handle stored here is the one the report request later
        // passes to Sitzungsschild.
        KennungsApp.Systemdienst = Stand.Systemdienst;
        var kennung = identitaet.ShortIdDisplay;

        // Scrolling middle section; its children are added in order, and the insert at index 4
        // further down depends on that order.
        var panel = new StackPanel { Margin = new Thickness(24, 16, 24, 8), Spacing = 0 };

        // Die Kennung: groß in Gruppen getrennt.
        panel.Children.Add(new TextBlock { Text = T("H.Kennung.KurzId"), FontSize = 13, Foreground = Leise, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 6) });
        var kacheln = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // Remembers the ID text the tiles show, so Akt can spot a change without rebuilding the
        // tiles on every tick.
        string gezeigteKennung = "";

        // Rebuilds the tiles from scratch: each space-separated group becomes one bordered tile,
        // so "AB12 CD34" yields two tiles; empty groups from repeated spaces are dropped, and an
        // empty text leaves no tiles.
        void AufzeigeKennung(string text)
        {
            gezeigteKennung = text;
            kacheln.Children.Clear();
            foreach (var gruppe in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                kacheln.Children.Add(new Border
                {
                    Background = Flaeche, BorderBrush = Rand, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 4), Margin = new Thickness(4, 0),
                    Child = new SelectableTextBlock
                    {
                        Text = gruppe, FontSize = 24, FontWeight = FontWeight.Bold,
                        Foreground = Aktion, FontFamily = new FontFamily("monospace"),
                    },
                });
            }
        }

        AufzeigeKennung(kennung);

        // Kopieren über einen eigenen Knopf.
        var kopieren = new Button { Content = "⧉", MinHeight = 38, Width = 44, Margin = new Thickness(8, 0, 0, 0), Background = Flaeche, Foreground = Aktion, BorderBrush = Rand, BorderThickness = new Thickness(1), FontSize = 20, CornerRadius = new CornerRadius(8) };
        ToolTip.SetTip(kopieren, T("H.Kennung.Kopieren"));
        Avalonia.Automation.AutomationProperties.SetName(kopieren, T("H.Kennung.Kopieren"));
        // Die Spalten: Kennung und Kopierknopf.
        var kopfSpalten = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        kopfSpalten.Children.Add(kacheln);
        Grid.SetColumn(kopieren, 1);
        kopfSpalten.Children.Add(kopieren);
        panel.Children.Add(kopfSpalten);

        // Thin divider whose gradient colours are fixed and do not follow the palette.
        panel.Children.Add(new Border { Height = 3, Width = 120, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, .5, RelativeUnit.Relative), EndPoint = new RelativePoint(1, .5, RelativeUnit.Relative), GradientStops = { new GradientStop(Color.Parse("#012E7A"), 0), new GradientStop(Color.Parse("#00CDC7"), 1) } } });

        // Kopplungscode groß mit Kopier-Knopf, davor die Beschriftung.
        var kopplung = new SelectableTextBlock { Text = identitaet.KopplungscodeAnzeige, FontSize = 24, FontWeight = FontWeight.Bold, Foreground = Tinte, FontFamily = new FontFamily("monospace"), VerticalAlignment = VerticalAlignment.Center };
        var kopplungsName = Text(T("H.Kennung.KurzCode"), 12, Leise);
        ToolTip.SetTip(kopplungsName, T("H.Kennung.Kopplung"));
        kopplungsName.VerticalAlignment = VerticalAlignment.Center;
        kopplungsName.Margin = new Thickness(0, 0, 12, 0);
        var kopieren2 = new Button { Content = "⧉", MinHeight = 38, Width = 44, Margin = new Thickness(8, 0, 0, 0), Background = Flaeche, Foreground = Aktion, BorderBrush = Rand, BorderThickness = new Thickness(1), FontSize = 20, CornerRadius = new CornerRadius(8) };
        ToolTip.SetTip(kopieren2, T("H.Kennung.CodeKopieren"));
        Avalonia.Automation.AutomationProperties.SetName(kopieren2, T("H.Kennung.CodeKopieren"));
        // Three columns: the label fills the free space, then the code and its copy button take
        // their natural width.
        var codeSpalten = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        codeSpalten.Children.Add(kopplungsName);
        Grid.SetColumn(kopplung, 1);
        codeSpalten.Children.Add(kopplung);
        Grid.SetColumn(kopieren2, 2);
        codeSpalten.Children.Add(kopieren2);
        panel.Children.Add(Karte(codeSpalten, new Thickness(0, 16, 0, 0)));

        // Das Hinzufügen-Feld: QR mit dem Hinzufügelink, ein Klick zeigt ihn groß.
        var aufgenommen = Text("", 12.5, Erfolg, FontWeight.SemiBold);
        aufgenommen.IsVisible = false;
        // The QR encodes the add-link built from the raw short ID and pairing code, not their
        // display forms, at a 104-unit edge.
        var qrRahmen = new Border { Background = Brushes.White, Padding = new Thickness(6), CornerRadius = new CornerRadius(8), VerticalAlignment = VerticalAlignment.Top, Child = QrBild(Hinzufuegelink.Baue(identitaet.ShortId, identitaet.Kopplungscode), 104d) };
        var qrSpalte = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Stretch };
        qrRahmen.HorizontalAlignment = HorizontalAlignment.Center;
        qrRahmen.Cursor = new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(qrRahmen, T("H.Kennung.QrGross"));
        Avalonia.Automation.AutomationProperties.SetName(qrRahmen, T("H.Kennung.QrTitel"));
        // Marking the event handled keeps the release from bubbling further; the enlarged view
        // opens over this window, or centred on screen when no window is found.
        qrRahmen.PointerReleased += (_, e) =>
        {
            e.Handled = true;
            // Reads identitaet at click time, and Akt reassigns that variable, so the enlarged QR
            // always uses the latest identity.
            ZeigeQrGross(TopLevel.GetTopLevel(qrRahmen) as Window, Hinzufuegelink.Baue(identitaet.ShortId, identitaet.Kopplungscode));
        };
        qrSpalte.Children.Add(qrRahmen);
        var qrText = Text(T("H.Kennung.QrKurz"), 12, Leise);
        qrText.TextAlignment = TextAlignment.Center;
        aufgenommen.TextAlignment = TextAlignment.Center;
        qrSpalte.Children.Add(qrText);
        qrSpalte.Children.Add(aufgenommen);
        panel.Children.Add(Karte(qrSpalte, new Thickness(0, 10, 0, 0)));

        // Kontomissbrauch melden – sichtbar erst, wenn ein Konto aufgenommen ist.
        var melden = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children = { new TextBlock { Text = "⚠", Foreground = B("#FFD447"), FontSize = 18 }, new TextBlock { Text = T("H.Missbrauch.melden"), MaxWidth = 310, TextWrapping = TextWrapping.Wrap, FontSize = 12.5 } }
            },
            MinHeight = 30, HorizontalAlignment = HorizontalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center, IsVisible = false, Margin = new Thickness(0, 4, 0, 0),
            Background = B("#B42334"), Foreground = Brushes.White, Padding = new Thickness(8, 6), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(6),
        };
        // Shared message line: copy failures, mail failures and report results all write here and
        // make it visible.
        var meldeinfo = Text("", 13, Tinte);
        meldeinfo.IsVisible = false;
        meldeinfo.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(melden);
        panel.Children.Add(meldeinfo);

        // Zustand des Dienstes.
        var zustandPunkt = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(4.5), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var zustandText = Text("", 12.5, Tinte);
        // Pins the dot to the first text line, so it stays level with the start of a wrapped
        // status text.
        zustandPunkt.Margin = new Thickness(0, 5, 8, 0);
        zustandPunkt.VerticalAlignment = VerticalAlignment.Top; // auf der ersten Zeile des Textes
        var zustandZeile = new DockPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(zustandPunkt, Dock.Left);
        zustandZeile.Children.Add(zustandPunkt);
        zustandZeile.Children.Add(zustandText);
        panel.Children.Add(zustandZeile);

        // Erklärung: zwei Punkte mit fettem Anfang.
        var erklaerung = new StackPanel { Spacing = 7 };
        erklaerung.Children.Add(Text(T("H.Kennung.SchutzTitel"), 14, Tinte, FontWeight.SemiBold));
        // Two bullet points: for each n, a bold lead from key "H.Kennung.Punkt{n}.Fett" is
        // followed by muted text from "H.Kennung.Punkt{n}".
        foreach (int n in new[] { 1, 2 })
        {
            var zeile = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Foreground = Tinte };
            zeile.Inlines!.Add(new Avalonia.Controls.Documents.Run(T($"H.Kennung.Punkt{n}.Fett")) { FontWeight = FontWeight.SemiBold });
            zeile.Inlines!.Add(new Avalonia.Controls.Documents.Run(T($"H.Kennung.Punkt{n}")) { Foreground = Leise });
            erklaerung.Children.Add(new DockPanel { Children = { new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = Aktion, Margin = new Thickness(0, 6, 10, 0), VerticalAlignment = VerticalAlignment.Top, [DockPanel.DockProperty] = Dock.Left }, zeile } });
        }
        panel.Children.Add(Karte(erklaerung, new Thickness(0, 12, 0, 0)));

        // Die Kopfleiste mit Logo und Schriftzug.
        var feinheit = new Border { Background = Kopf, Padding = new Thickness(24, 14), Height = 60 };
        var heft = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // If the logo asset cannot be opened or decoded, a plain-text wordmark replaces it, so a
        // missing asset never stops the window from being built.
        try
        {
            heft.Children.Add(new Image { Source = new Bitmap(Avares.AssetLoader.Open(new Uri("avares://elvavik-host/Assets/logo.png"))), Height = 30, VerticalAlignment = VerticalAlignment.Center });
        }
        catch (Exception)
        {
            heft.Children.Add(Text("elvavik", 22, Brushes.White, FontWeight.SemiBold));
        }
        heft.Children.Add(new TextBlock { Text = "Host", FontSize = 19, FontWeight = FontWeight.Light, Foreground = AufKopfLeise, VerticalAlignment = VerticalAlignment.Center });
        feinheit.Child = heft;

        // This label comes straight from DesktopSchutzengeltexte rather than from a host-language
        // key.
        var ots = Knopf(DesktopSchutzengeltexte.Knopf, false);
        var einst = Knopf(T("H.Einst.Kopf"), false);

        // Beide Kopiermuster in zwei nebeneinanderstehenden Tasten.
        var beides = Knopf(T("H.Kennung.BeidesKopieren"), false, klein: true);
        var perMail = Knopf(T("H.Kennung.PerMail"), false, klein: true);
        var zweiKopierknoepfe = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*"), Margin = new Thickness(0, 10, 0, 0) };
        zweiKopierknoepfe.Children.Add(beides);
        Grid.SetColumn(perMail, 2);
        zweiKopierknoepfe.Children.Add(perMail);
        // At this point the panel holds the label, the ID row, the divider, the code card and the
        // QR card, so index 4 places the two buttons between the code card and the QR card; adding
        // or removing an earlier child shifts this position.
        panel.Children.Insert(4, zweiKopierknoepfe); // nach dem Kopplungsblock

        // Footer grid with two equal columns and an 8-unit gap between them.
        var fuss = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*"), RowDefinitions = new RowDefinitions("Auto"), Margin = new Thickness(24, 6, 24, 16) };
        void Setze(Control c, int zeile, int spalte) { Grid.SetRow(c, zeile); Grid.SetColumn(c, spalte); fuss.Children.Add(c); }
        // Die Fußleiste: Schutzseite links, Einstellungen rechts.
        Setze(ots, 0, 0);
        Setze(einst, 0, 2);

        // Die Leisten fest oben und unten, der Mittelteil scrollt.
        var gerahmt = new DockPanel();
        DockPanel.SetDock(feinheit, Dock.Top);
        DockPanel.SetDock(fuss, Dock.Bottom);
        gerahmt.Children.Add(feinheit);
        gerahmt.Children.Add(fuss);
        gerahmt.Children.Add(new ScrollViewer { Content = panel });

        // Only the dark palette asks for the dark theme variant; the turquoise palette uses the
        // light variant like "hell".
        var fenster = new Window { Title = "elvavik", Width = 440, SizeToContent = SizeToContent.Height, CanResize = true, MinWidth = 400, MinHeight = 360, WindowStartupLocation = WindowStartupLocation.CenterScreen, Background = Papier, Content = gerahmt, RequestedThemeVariant = Skin == "dunkel" ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light };
        // Das Fenster-Symbol.
        try { fenster.Icon = new WindowIcon(Avares.AssetLoader.Open(new Uri("avares://elvavik-host/Assets/symbol.png"))); }
        catch (Exception) { /* ohne Icon offen wie zuvor */ }
        // Ist das Fenster höher als der Bildschirm, schrumpft es beim Öffnen auf die Arbeitsfläche.
        fenster.Opened += (_, _) =>
        {
            var schirm = fenster.Screens.ScreenFromWindow(fenster);
            if (schirm is not null && fenster.Bounds.Height > schirm.WorkingArea.Height / schirm.Scaling - 40)
            {
                // Das Scrollfeld trägt den Überschuss.
                fenster.SizeToContent = SizeToContent.Manual;
                fenster.Height = Math.Max(400, schirm.WorkingArea.Height / schirm.Scaling - 40);
            }
        };
        // Opens the protection page without an owner window.
        ots.Click += (_, _) => SchutzengelSeite.Zeige(null);
        einst.Click += (_, _) => einstellungen?.Invoke();
        // With no settings callback the button is hidden, so a click cannot be reached with a null
        // callback.
        einst.IsVisible = einstellungen is not null;

        // Copies text and shows feedback on the clicked button for 1.5 seconds, then restores it:
        // the ID button switches between glyphs, while the other buttons get a text label built
        // from key schluessel.
        async Task KopiereMitZeichen(Button knopf, string text, string schluessel)
        {
            try
            {
                // A missing clipboard is thrown as an error so it lands in the same failure
                // display as a failed write.
                if (fenster.Clipboard is not { } kap) throw new InvalidOperationException();
                await kap.SetTextAsync(text);
                knopf.Content = knopf == kopieren ? "✓" : Text(T("H.Kennung.Kopiert"), 13, Tinte);
            }
            catch (Exception) { knopf.Content = knopf == kopieren ? "!" : Text(T("H.Kennung.VonHand"), 13, Tinte); }
            await Task.Delay(1500);
            // Restoring from schluessel keeps the label matching the button it belongs to.
            knopf.Content = knopf == kopieren ? "⧉" : Text(T(schluessel), 13, Tinte);
        }

        // Hands a mail address built from the ID and the displayed code to xdg-open; a start
        // failure, a non-zero exit code, or the 10-second wait running out all end in the catch,
        // which shows the manual-copy hint in the message line.
        async Task MailMitZeichen()
        {
            try
            {
                var starter = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
                starter.ArgumentList.Add(DesktopKennungsanzeige.Mailadresse(kennung, kopplung.Text ?? ""));
                using var prozess = Process.Start(starter) ?? throw new InvalidOperationException();
                using var frist = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                // When the token fires, the wait throws and control goes to the catch; the started
                // process is not waited on further.
                await prozess.WaitForExitAsync(frist.Token);
                if (prozess.ExitCode != 0) throw new InvalidOperationException();
            }
            catch (Exception) { meldeinfo.Text = T("H.Kennung.VonHand"); meldeinfo.IsVisible = true; }
        }

        kopieren.Click += async (_, _) => await KopiereMitZeichen(kopieren, kennung, "H.Kennung.Kopieren");
        // Copies the displayed code without button feedback; without a clipboard nothing happens,
        // and only a thrown error shows the hint in the message line.
        kopieren2.Click += async (_, _) =>
        {
            try
            {
                if (fenster.Clipboard is { } kap) await kap.SetTextAsync(kopplung.Text ?? "");
            }
            catch (Exception) { meldeinfo.Text = T("H.Kennung.VonHand"); meldeinfo.IsVisible = true; }
        };
        // Copies one combined text, built by DesktopKennungsanzeige.Mailtext from the ID and the
        // displayed code.
        beides.Click += async (_, _) => await KopiereMitZeichen(beides, DesktopKennungsanzeige.Mailtext(kennung, kopplung.Text ?? ""), "H.Kennung.BeidesKopieren");
        perMail.Click += async (_, _) => await MailMitZeichen();

        // Das Melden fragt nach und schickt die Meldung mit einer je Konto festen Kennung.
        Kontozugang? konto = null;
        var meldet = false;
        string? meldeId = null;
        long meldeKonto = 0;
        // The account is copied into k at click time, so a later change by Akt cannot swap the
        // account mid-report.
        melden.Click += async (_, _) =>
        {
            if (meldet || konto is not { } k) return;
            // Confirmation dialog, centred over the main window; the yes button closes it with
            // true and the no button closes it with false.
            var frage = new Window { Title = "elvavik", Width = 420, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var ja = new Button { Content = T("H.Missbrauch.melden"), MinHeight = 52, HorizontalAlignment = HorizontalAlignment.Stretch };
            var nein = new Button { Content = T("H.Missbrauch.abbrechen"), MinHeight = 52, HorizontalAlignment = HorizontalAlignment.Stretch };
            frage.Content = new StackPanel
            {
                Margin = new Thickness(24), Spacing = 16,
                Children =
                {
                    Text($"{k.Konto}\n\n{T("H.Missbrauch.meldefrage")}", 15, Tinte),
                    nein, ja,
                },
            };
            ja.Click += (_, _) => frage.Close(true);
            nein.Click += (_, _) => frage.Close(false);
            // Only a true result goes on to send the report.
            if (!await frage.ShowDialog<bool>(fenster)) return;
            // Setting meldet before the request also stops Akt from changing konto or the button's
            // visibility while the report is in flight.
            meldet = true;
            melden.IsEnabled = false;
            // A fresh identifier is drawn only when the account differs from the last reported
            // one.
            if (meldeKonto != k.Id) { meldeKonto = k.Id; meldeId = Guid.NewGuid().ToString("N"); }
            try
            {
                using var frist = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
                // The request is cancelled after 30 seconds, and cancellation lands in the catch
                // as a report error.
                var antwort = await Sitzungsschild.MeldeAsync(KennungsApp.Systemdienst, k.Id, meldeId, frist.Token);
                meldeinfo.Text = $"{k.Konto}\n{Hostsprache.MissbrauchErgebnis(antwort)}";
            }
            catch (Exception) { meldeinfo.Text = T("H.Missbrauch.meldefehler"); }
            finally { meldet = false; meldeinfo.IsVisible = true; melden.IsEnabled = true; }
        };

        // Time the window was built; the account-file check in Akt compares against it.
        var start = DateTime.UtcNow;

        // Refresh step run once at build time and then on every tick: it pulls a new snapshot,
        // updates the ID, code and QR on change, the account line, the report button and the
        // service state, and falls back to the account file when no pairing state exists.
        void Akt()
        {
            var Stand = quelle();
            identitaet = Stand.Identitaet;
            ordner = Stand.Ordner;
            KennungsApp.Systemdienst = Stand.Systemdienst;
            var liste = identitaet.LiesKopplungsstand();
            // Kennung oder Code geändert: Kacheln, Code und QR neu setzen.
            if (gezeigteKennung != identitaet.ShortIdDisplay || kopplung.Text != identitaet.KopplungscodeAnzeige)
            {
                kennung = identitaet.ShortIdDisplay;
                AufzeigeKennung(kennung);
                kopplung.Text = identitaet.KopplungscodeAnzeige;
                // The int 104 converts to the same 104-unit edge used at build time.
                qrRahmen.Child = QrBild(Hinzufuegelink.Baue(identitaet.ShortId, identitaet.Kopplungscode), 104);
            }
            // Das aufgenommene Konto, solange keine Meldung läuft.
            if (!meldet)
            {
                // Only the first listed account is shown and can be reported.
                konto = liste?.Konten.FirstOrDefault();
                melden.IsVisible = konto is not null;
                // With a pairing state but no account the line is hidden; with no pairing state at
                // all, the current display is left as is for the file fallback below.
                if (konto is Kontozugang k)
                {
                    aufgenommen.Text = DesktopKennungsanzeige.Aufgenommen(k.Konto, ordner);
                    aufgenommen.IsVisible = true;
                }
                else if (liste is not null)
                {
                    aufgenommen.IsVisible = false;
                }
            }
            // An injected check takes precedence; without one, Programm.DienstLaeuft decides.
            var laeuft = dienstLaeuft?.Invoke() ?? Programm.DienstLaeuft();
            // The status row appears only while the service is stopped, so the running colour and
            // text are set but stay hidden.
            zustandZeile.IsVisible = !laeuft;
            zustandPunkt.Background = laeuft ? Erfolg : Warnung;
            // The stopped message is filled with the localized word for the stopped state.
            zustandText.Text = laeuft ? T("H.Kennung.DienstLaeuft") : Hostsprache.Text("H.Kennung.DienstSteht", T("H.Kennung.Zustand.Angehalten"));
            // The file fallback applies only when there is no pairing state and no report in
            // progress.
            if (meldet || liste is not null) return;
            // Noch ohne Kopplungsstand: die Kontozuordnung aus dem Ordner zeigen,
            // wenn sie höchstens zehn Minuten vor dem Öffnen geschrieben wurde.
            var stand = Path.Combine(ordner, "kontozuordnung.txt");
            try
            {
                if (File.Exists(stand) && File.GetLastWriteTimeUtc(stand) > start.AddMinutes(-10))
                {
                    aufgenommen.Text = DesktopKennungsanzeige.Aufgenommen(File.ReadAllText(stand).Trim(), ordner);
                    aufgenommen.IsVisible = true;
                }
            }
            catch (IOException) { }
        }

        // Runs once before the timer starts, so the window opens already filled in.
        Akt();

        // Die Anzeige prüft sich halbsekündlich neu.
        var takt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        takt.Tick += (_, _) => Akt();
        takt.Start();
        // Stopping on close ends the polling of the source once the window is gone.
        fenster.Closed += (_, _) => takt.Stop();
        return fenster;
    }

    /// <summary>
    /// Card frame; it reads the palette brushes at call time, so it follows the skin chosen before
    /// the call.
    /// </summary>
    private static Border Karte(Control inhalt, Thickness abstand) => new()
    {
        Margin = abstand, Padding = new Thickness(14, 10), CornerRadius = new CornerRadius(12),
        Background = Flaeche, BorderBrush = Rand, BorderThickness = new Thickness(1),
        Child = inhalt,
    };

    /// <summary>
    /// Wrapping text block with the given size, brush and weight, normal weight by default.
    /// </summary>
    private static TextBlock Text(string text, double groesse, IBrush farbe, FontWeight gewicht = FontWeight.Normal) =>
        new() { Text = text, FontSize = groesse, Foreground = farbe, TextWrapping = TextWrapping.Wrap, FontWeight = gewicht };

    /// <summary>
    /// Emphasised buttons use the action colours and semibold text; the small variant shrinks font,
    /// minimum height and padding for side-by-side use.
    /// </summary>
    internal static Button Knopf(string text, bool betont, bool klein = false) => new()
    {
        Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None, TextAlignment = TextAlignment.Center, FontSize = klein ? 12.5 : 14 },
        MinHeight = klein ? 34 : 38,
        Padding = klein ? new Thickness(6, 4) : new Thickness(12, 6),
        CornerRadius = new CornerRadius(8),
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
        Background = betont ? Aktion : Flaeche,
        Foreground = betont ? AufAktion : Tinte,
        BorderBrush = betont ? Aktion : Rand,
        BorderThickness = new Thickness(1),
        FontWeight = betont ? FontWeight.SemiBold : FontWeight.Normal,
    };

    // Die große QR-Ansicht: Klick, Esc oder Fokusverlust schließt.
    internal static Window ZeigeQrGross(Window? besitzer, string link, bool zeigen = true)
    {
        var gross = new Window
        {
            SizeToContent = SizeToContent.WidthAndHeight, CanResize = false,
            ShowInTaskbar = false, WindowDecorations = WindowDecorations.None, Background = Brushes.White,
            Topmost = besitzer?.Topmost ?? false,
            WindowStartupLocation = besitzer is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Title = T("H.Kennung.QrTitel"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new Border { Padding = new Thickness(20), Background = Brushes.White, Child = QrBild(link, 300d) },
        };
        // Only the first of click, Escape or focus loss calls Close, because closing can itself
        // deactivate the window and fire the handler again.
        var zu = false;
        gross.PointerReleased += (_, _) => { if (zu) return; zu = true; gross.Close(); };
        gross.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) { if (zu) return; zu = true; gross.Close(); } };
        gross.Deactivated += (_, _) => { if (zu) return; zu = true; gross.Close(); };
        // The window is owned only by an owner that is visible; otherwise it opens on its own,
        // centred on screen.
        if (zeigen) { if (besitzer is not null && besitzer.IsVisible) gross.Show(besitzer); else gross.Show(); }
        return gross;
    }

    /// <summary>
    /// Renders the text as a vector QR code at error-correction level M, scaled to a square of the
    /// given edge length.
    /// </summary>
    private static Control QrBild(string inhalt, double kante)
    {
        using var gen = new QRCoder.QRCodeGenerator();
        using var daten = gen.CreateQrCode(inhalt, QRCoder.QRCodeGenerator.ECCLevel.M);
        var qr = daten.ModuleMatrix;
        // The module matrix is square, so its row count is also the width in modules.
        var anzahl = qr.Count;
        // Jedes dunkle Modul ein Einheitsquadrat; die Viewbox skaliert auf die Kante.
        var geometrie = new StreamGeometry();
        using (var zeichner = geometrie.Open())
        {
            for (var zeile = 0; zeile < anzahl; zeile++)
            {
                for (var spalte = 0; spalte < anzahl; spalte++)
                {
                    // Light modules are skipped and the white background behind the code shows
                    // through.
                    if (!qr[zeile][spalte]) continue;
                    // Each dark module becomes a closed unit square at its column and row, so a
                    // 25-module code is a 25 by 25 unit drawing.
                    zeichner.BeginFigure(new Point(spalte, zeile), true);
                    zeichner.LineTo(new Point(spalte + 1, zeile));
                    zeichner.LineTo(new Point(spalte + 1, zeile + 1));
                    zeichner.LineTo(new Point(spalte, zeile + 1));
                    zeichner.EndFigure(true);
                }
            }
        }
        // The path is sized to the module count and the Viewbox scales it up: 25 modules at an
        // edge of 104 gives about 4.16 units per module; the fill is always black on white,
        // whatever the palette.
        return new Viewbox
        {
            Width = kante,
            Height = kante,
            Child = new Avalonia.Controls.Shapes.Path { Data = geometrie, Fill = Brushes.Black, Width = anzahl, Height = anzahl },
        };
    }
}
