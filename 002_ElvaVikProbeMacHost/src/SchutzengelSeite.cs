/*
 * Builds a desktop window, or its content on its own, for listing, inviting, re-inviting and
 * removing contacts through the desktop client. Baue assembles the layout and wires local
 * functions around shared captured state: LadeAsync fetches the current status and rebuilds one
 * card per contact, Zeile creates those cards with their action buttons, and Melde shows the
 * single feedback line after each action. Every network call goes through Dienst, which turns
 * HTTP, cancellation and JSON failures into null, and the UI reads null as "host not reachable".
 * Zeige keeps at most one standalone window open, while Eingebettet lifts the built content out so
 * another view can host it.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Windows;

namespace ElvaVik.Probe.MacHost;

// Der Schutzengel am Desktop: ein Fenster zum Einladen, erneuten Einladen
// und Entfernen von Schutzengeln über den bestehenden REST-Weg.
internal static class SchutzengelSeite
{
    /// <summary>
    /// The standalone window currently shown, so Zeige can bring it forward instead of building a
    /// second one; embedded builds never set it.
    /// </summary>
    private static Window? _offen;

    /// <summary>
    /// Parses a hex colour string into a fully opaque brush; a malformed string would throw while
    /// the static fields below are being initialised.
    /// </summary>
    private static SolidColorBrush B(string farbe) => new(Color.Parse(farbe), 1d);

    /// <summary>
    /// Fixed palette shared by every control built here.
    /// </summary>
    private static readonly IBrush Papier = B("#F2F5F8");
    private static readonly IBrush Flaeche = B("#FBFDFF");
    private static readonly IBrush Kopf = B("#0B1220");
    private static readonly IBrush AufKopfLeise = B("#9DB0CA");
    private static readonly IBrush Tinte = B("#0B1736");      // Text.primary
    private static readonly IBrush Leise = B("#5D6880");      // Text.secondary
    private static readonly IBrush Rand = B("#D5E0EB");       // Border.default
    private static readonly IBrush Aktion = B("#077E78");     // Base.alralixTeal.600
    private static readonly IBrush Erfolg = B("#00765B");     // Functional.success
    private static readonly IBrush Warnung = B("#946000");    // Functional.warning
    private static readonly IBrush Gefahr = B("#B3384E");     // Functional.danger

    /// <summary>
    /// F and E only forward a key to the two lookup methods of DesktopSchutzengeltexte, which
    /// return the displayed strings.
    /// </summary>
    private static string F(string schluessel) => DesktopSchutzengeltexte.T(schluessel);
    private static string E(string schluessel) => DesktopSchutzengeltexte.E(schluessel);

    /// <summary>
    /// If a window is already open it is shown and activated again and the owner argument is
    /// ignored; otherwise a fresh window is built and shown.
    /// </summary>
    internal static void Zeige(Window? besitzer = null)
    {
        if (_offen is not null)
        {
            _offen.Show();
            _offen.Activate();
            return;
        }
        var seite = Baue(false, null);
        if (besitzer is not null) seite.Show(besitzer); else seite.Show();
        seite.Activate();
    }

    /// <summary>
    /// Builds a full window but never shows it, detaches its DockPanel and returns that panel for a
    /// host view; a non-null beispiel is shown instead of fetched data.
    /// </summary>
    internal static Control Eingebettet(DesktopSchutzengelstand? beispiel = null)
    {
        var seite = Baue(true, beispiel);
        var inhalt = (Control)seite.Content!;
        // The content must be cleared from the unused window before it can be added to another
        // parent.
        seite.Content = null;
        // The panel gets the page colour itself because the window's background no longer sits
        // behind it.
        if (inhalt is Panel p) p.Background = Papier;
        return inhalt;
    }

    /// <summary>
    /// SizeToContent on height lets the window grow with its content up to MaxHeight 800, after
    /// which the ScrollViewer around the main area takes over.
    /// </summary>
    internal static Window Baue(bool eingebettet = false, DesktopSchutzengelstand? beispiel = null)
    {
        var seite = new Window
        {
            Title = DesktopSchutzengeltexte.Eintrag,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 800,
            MinWidth = 400,
            MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = Papier,
        };
        // Familienhost-Kopf wie der Supporter-Kopf: dunkle Leiste
        // #0B1220/h64, Logo aus dem Bundle.
        var kopf = new Border { Background = Kopf, Padding = new Thickness(24, 14), Height = 64 };
        var kopfInhalt = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // A missing or unreadable logo asset is ignored, and the header then shows only the title
        // text.
        try
        {
            kopfInhalt.Children.Add(new Image
            {
                Source = new Avalonia.Media.Imaging.Bitmap(AssetLoader.Open(
                    new Uri("avares://elvavik-host/Assets/logo.png"))),
                Height = 30,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        catch (Exception) { }
        kopfInhalt.Children.Add(new TextBlock
        {
            Text = DesktopSchutzengeltexte.Knopf,
            FontSize = 19,
            FontWeight = FontWeight.Light,
            Foreground = AufKopfLeise,
            VerticalAlignment = VerticalAlignment.Center,
        });
        kopf.Child = kopfInhalt;

        var liste = new StackPanel { Spacing = 8 };
        // Status line reused by LadeAsync for loading, empty, error and unassigned messages.
        var stand = Text(E("Laden"), 13, Leise);
        var name = new TextBox
        {
            PlaceholderText = E("Name"),
            MaxLength = 80,
            MinHeight = 38,
        };
        var email = new TextBox
        {
            PlaceholderText = E("Email"),
            MaxLength = 254,
            MinHeight = 38,
        };
        var senden = new Button
        {
            Content = E("Senden"),
            Background = Aktion,
            Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(20, 9),
            CornerRadius = new CornerRadius(8),
            MinHeight = 42,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Bei jeder Aktion genau eine Rückmeldung.
        var rueckmeldung = Text("", 13, Tinte);
        rueckmeldung.IsVisible = false;

        var formular = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                Text(F("hinzufuegen"), 15, Tinte, FontWeight.SemiBold),
                name,
                email,
                senden,
                rueckmeldung,
            },
        };
        // The invite form sits in a card whose visibility LadeAsync switches off when the host is
        // unreachable or unassigned.
        var hinzufuegen = Karte(formular);

        var haupt = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(24, 18, 24, 10),
            Children =
            {
                Text(E("Erklaerung"), 13.5, Tinte),
                stand,
                liste,
                hinzufuegen,
                Text(F("info"), 12, Leise),
            },
        };

        var aktualisieren = new Button
        {
            Content = E("Aktualisieren"),
            Padding = new Thickness(16, 8),
            MinHeight = 40,
            Background = Flaeche,
            Foreground = Tinte,
            BorderBrush = Rand,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
        };
        var zu = new Button
        {
            Content = Hostsprache.Text("H.Kennung.Schliessen"),
            Padding = new Thickness(20, 8),
            MinHeight = 40,
            Background = Flaeche,
            Foreground = Tinte,
            BorderBrush = Rand,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(8, 0, 0, 0),
        };
        var fuss = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(24, 4, 24, 16),
            Children = { aktualisieren, zu },
        };

        // Children are added in this order on purpose: the DockPanel gives the last child, the
        // ScrollViewer, whatever space remains between header and footer.
        var inhalt = new DockPanel();
        DockPanel.SetDock(kopf, Dock.Top);
        DockPanel.SetDock(fuss, Dock.Bottom);
        inhalt.Children.Add(kopf);
        inhalt.Children.Add(fuss);
        inhalt.Children.Add(new ScrollViewer { Content = haupt });
        seite.Content = inhalt;

        // As with the logo, a failed icon load leaves the default window icon.
        try
        {
            seite.Icon = new WindowIcon(AssetLoader.Open(
                new Uri("avares://elvavik-host/Assets/symbol.png")));
        }
        catch (Exception) { }

        // Embedded builds are never registered as the open window, and they hide the header and
        // close button, keeping only the refresh button.
        if (!eingebettet) _offen = seite;
        kopf.IsVisible = !eingebettet;
        zu.IsVisible = !eingebettet;
        // The reference check stops a closing older window from clearing the slot that a newer
        // window holds.
        seite.Closed += (_, _) => { if (ReferenceEquals(_offen, seite)) _offen = null; };
        zu.Click += (_, _) => seite.Close();

        // Guard flag shared by every caller of LadeAsync; a call made while a load is running
        // returns at once and does not reload.
        var laedt = false;

        async Task LadeAsync()
        {
            // Checked and set before the first await, so two clicks in the same UI turn cannot
            // start two fetches.
            if (laedt) return;
            laedt = true;
            aktualisieren.IsEnabled = false;
            stand.Text = E("Laden");
            stand.Foreground = Leise;
            stand.IsVisible = true;
            DesktopSchutzengelstand? daten;
            // The finally clears the guard and re-enables refresh even if the fetch throws an
            // exception that Dienst does not catch.
            try { daten = beispiel ?? await Dienst.HoleAsync(); }
            finally { laedt = false; aktualisieren.IsEnabled = true; }

            // The list is cleared before the result is checked, so an error leaves no stale
            // contacts on screen.
            liste.Children.Clear();
            if (daten is null)
            {
                stand.Text = DesktopSchutzengeltexte.HostAus;
                stand.Foreground = Warnung;
                hinzufuegen.IsVisible = false;
                return;
            }
            if (!daten.Erreichbar)
            {
                stand.Text = DesktopSchutzengeltexte.Fehler(daten.Grund);
                stand.Foreground = Warnung;
                hinzufuegen.IsVisible = false;
                return;
            }
            // Example: assigned with zero contacts shows the form and the muted empty text, while
            // unassigned hides the form and shows the warning but still lists any contacts that
            // came back.
            hinzufuegen.IsVisible = daten.Zugeordnet;
            stand.IsVisible = !daten.Zugeordnet || daten.Kontakte.Length == 0;
            stand.Text = daten.Zugeordnet ? E("Leer") : DesktopSchutzengeltexte.Fehler("nicht-zugeordnet");
            stand.Foreground = daten.Zugeordnet ? Leise : Warnung;
            foreach (var k in daten.Kontakte) liste.Children.Add(Zeile(k));
        }

        // Builds one contact card, with text in a star column and buttons in an auto column, and
        // wires those buttons back to Dienst and LadeAsync.
        Control Zeile(FamilienHostkontakt k)
        {
            // Colour by state: "aktiv" is success, "eingeladen" and "wird-entfernt" are warnings,
            // and any other value, including "abgelaufen", uses the danger colour.
            var zustand = Text(
                DesktopSchutzengeltexte.Zustand(k.Zustand),
                12.5,
                k.Zustand == "aktiv" ? Erfolg
                    : k.Zustand is "eingeladen" or "wird-entfernt" ? Warnung : Gefahr,
                FontWeight.SemiBold);
            var text = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    Text(k.Name.Length > 0 ? k.Name : k.Email, 14.5, Tinte, FontWeight.SemiBold),
                },
            };
            if (k.Name.Length > 0) text.Children.Add(Text(k.Email, 12.5, Leise));
            text.Children.Add(zustand);

            var aktionen = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            var entfernen = new Button
            {
                Content = E("Entfernen"),
                Padding = new Thickness(12, 6),
                MinHeight = 34,
                Background = Flaeche,
                Foreground = Gefahr,
                BorderBrush = Rand,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            entfernen.Click += async (_, _) =>
            {
                // Once embedded, the content lives in another window, so the owner for the dialog
                // is looked up from the visual tree; the unshown build window is only the
                // fallback.
                var wurzel = TopLevel.GetTopLevel(inhalt) as Window ?? seite;
                if (!await FrageAsync(wurzel,
                        (k.Name.Length > 0 ? k.Name + " · " : "") + k.Email + "\n\n"
                        + E("EntfernenFrage")))
                {
                    return;
                }
                entfernen.IsEnabled = false;
                // Removal is requested by id alone, with email and name left null.
                var erg = await Dienst.AendereAsync(new(null, null, k.Id), true);
                // An active contact gets the "being removed" message and any other state gets
                // "removed", matching the delayed "wird-entfernt" state shown afterwards.
                Melde(erg, E(k.Zustand == "aktiv" ? "WirdEntfernt" : "Entfernt"));
                // The reload replaces this row, so the disabled button never needs to be
                // re-enabled.
                await LadeAsync();
            };

            // Only expired invitations get a re-invite button, which repeats the add request with
            // the stored email and name.
            if (k.Zustand == "abgelaufen")
            {
                var erneut = new Button
                {
                    Content = F("erneut"),
                    Padding = new Thickness(12, 6),
                    MinHeight = 34,
                    Background = Flaeche,
                    Foreground = Aktion,
                    BorderBrush = Rand,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                };
                erneut.Click += async (_, _) =>
                {
                    erneut.IsEnabled = false;
                    var erg = await Dienst.AendereAsync(new(k.Email, k.Name, null), false);
                    Melde(erg, E("Gesendet"));
                    await LadeAsync();
                };
                aktionen.Children.Add(erneut);
            }
            // Entfernen bei jedem Zustand außer bei dem, der schon endet.
            if (k.Zustand != "wird-entfernt") aktionen.Children.Add(entfernen);

            var zeile = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            zeile.Children.Add(text);
            Grid.SetColumn(aktionen, 1);
            aktionen.Margin = new Thickness(12, 0, 0, 0);
            zeile.Children.Add(aktionen);
            return Karte(zeile);
        }

        // Null means Dienst caught a transport or parse failure and shows the host-off text;
        // otherwise the Ok flag chooses between the success text and the reason from the result.
        void Melde(DesktopSchutzengelergebnis? ergebnis, string erfolg)
        {
            rueckmeldung.IsVisible = true;
            rueckmeldung.Text = ergebnis is null ? DesktopSchutzengeltexte.HostAus
                : ergebnis.Ok ? erfolg
                : DesktopSchutzengeltexte.Fehler(ergebnis.Grund);
            // Green only for a non-null result with Ok true; both failure paths are red.
            rueckmeldung.Foreground = ergebnis?.Ok == true ? Erfolg : Gefahr;
        }

        senden.Click += async (_, _) =>
        {
            // Invalid input never reaches the network: a local failure result with reason
            // "emailUngueltig" goes through the same Melde path, and focus returns to the email
            // box.
            if (!DesktopSchutzengeltexte.EmailGueltig(email.Text))
            {
                Melde(new DesktopSchutzengelergebnis(false, "emailUngueltig"), "");
                email.Focus();
                return;
            }
            senden.IsEnabled = false;
            try
            {
                // The email is trimmed here, while the name text is passed through
                // DesktopSchutzengeltexte.Name before sending.
                var erg = await Dienst.AendereAsync(
                    new(email.Text.Trim(), DesktopSchutzengeltexte.Name(name.Text), null), false);
                Melde(erg, E("Gesendet"));
                // Fields are cleared and the list reloaded only on success, so a failed attempt
                // keeps the input for a retry.
                if (erg?.Ok == true)
                {
                    name.Text = "";
                    email.Text = "";
                    await LadeAsync();
                }
            }
            finally { senden.IsEnabled = true; }
        };
        aktualisieren.Click += async (_, _) => await LadeAsync();
        // The first load starts when the content joins a visual tree, for both the window and the
        // embedded panel, and each later attach loads again.
        inhalt.AttachedToVisualTree += async (_, _) => await LadeAsync();
        return seite;
    }

    /// <summary>
    /// Shared card frame used for the invite form and for each contact row.
    /// </summary>
    private static Border Karte(Control inhalt) => new()
    {
        Padding = new Thickness(16, 12),
        CornerRadius = new CornerRadius(12),
        Background = Flaeche,
        BorderBrush = Rand,
        BorderThickness = new Thickness(1),
        Child = inhalt,
    };

    // Bestätigung in einem eigenen kleinen Dialogfenster.
    private static async Task<bool> FrageAsync(Window besitzer, string text)
    {
        // Modal confirmation centred on its owner; resizing is off and the height follows the
        // text.
        var frage = new Window
        {
            Title = DesktopSchutzengeltexte.Eintrag,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Papier,
        };
        var ja = new Button
        {
            Content = E("Entfernen"),
            MinHeight = 44,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Foreground = Brushes.White,
            Background = Gefahr,
        };
        var nein = new Button
        {
            Content = F("abbrechen"),
            MinHeight = 44,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        var haupt = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(24),
            Children =
            {
                Text(text, 14.5, Tinte),
                nein,
                ja,
            },
        };
        frage.Content = haupt;
        // Yes closes with true and No with false; closing the dialog any other way leaves
        // ShowDialog returning default(bool), which counts as No.
        ja.Click += (_, _) => frage.Close(true);
        nein.Click += (_, _) => frage.Close(false);
        return await frage.ShowDialog<bool>(besitzer);
    }

    /// <summary>
    /// All labels wrap, and a missing weight falls back to Normal.
    /// </summary>
    private static TextBlock Text(string text, double groesse, IBrush farbe, FontWeight? gewicht = null)
        => new()
        {
            Text = text,
            FontSize = groesse,
            Foreground = farbe,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = gewicht ?? FontWeight.Normal,
        };

    /// <summary>
    /// Thin wrapper over DesktopMenueclient; only HttpRequestException, TaskCanceledException and
    /// JsonException become null, and any other exception reaches the caller.
    /// </summary>
    private static class Dienst
    {
        internal static async Task<DesktopSchutzengelstand?> HoleAsync()
        {
            try
            {
                return await DesktopMenueclient.SchutzengelAsync();
            }
            catch (Exception ausnahme) when (
                ausnahme is HttpRequestException or TaskCanceledException or JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// A true entfernen flag turns the request into a removal; otherwise it is sent as an
        /// invitation.
        /// </summary>
        internal static async Task<DesktopSchutzengelergebnis?> AendereAsync(
            DesktopSchutzengelwunsch wunsch, bool entfernen)
        {
            try
            {
                return await DesktopMenueclient.SchutzengelAsync(wunsch, entfernen);
            }
            catch (Exception ausnahme) when (
                ausnahme is HttpRequestException or TaskCanceledException or JsonException)
            {
                return null;
            }
        }

    }
}
