/*
 * Runs the Linux tray host menu on Avalonia: a tray icon whose native menu, PIN windows, message
 * windows and settings window are all built from a snapshot that a 750 ms dispatcher timer pulls
 * through DesktopMenueclient. Each poll stores the snapshot in _stand, rebuilds the menu only when
 * its JSON form changed, carries out the action the snapshot names, shows its message and keeps
 * exactly one PIN window per pending pin id in _pins. Menu clicks, rights checkboxes and PIN
 * choices go back through DesktopMenueclient, and settings saves replace _stand only on success,
 * so the controls snap back to the values in force. The _laeuft flag stops overlapping polls. The
 * constructor that takes a ready snapshot registers no tray icon, starts no timer and sets
 * _selbstbild, which makes the Schutzengel and log pages show fixed sample content instead of live
 * data.
 */
using System.Text.Json;

using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Windows;
using ElvaVik.Shell.Windows;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

namespace ElvaVik.Probe.MacHost;

/// <summary>Das Hostmenue unter Linux: Trayicon, Menue, Einstellungen und die
/// PIN-Fenster. Gleicher Vertrag wie Windows: dieselben Menuepunkte, dieselben Aktionen.</summary>
internal sealed class HostmenueLinux
{
    /// <summary>
    /// Created by both constructors, but only the parameterless one gives it an icon and registers
    /// it with the application.
    /// </summary>
    private readonly TrayIcon _tray;
    /// <summary>
    /// Latest snapshot: null until the first successful poll, then replaced by each poll, or by a
    /// successful save that swaps in only the new Einstellungen.
    /// </summary>
    private DesktopUiStand? _stand;
    /// <summary>
    /// Open settings window, or null; reset by its Closed handler so the next call builds a fresh
    /// window.
    /// </summary>
    private Window? _einstellungen;
    private Window? _kennung;
    /// <summary>
    /// Panel of the rights tab, non-null only while that tab is showing; ZeichneRechte does nothing
    /// while it is null.
    /// </summary>
    private StackPanel? _rechteliste;
    /// <summary>
    /// Set while a poll runs, so timer ticks that arrive during a slow request return at once.
    /// </summary>
    private bool _laeuft;
    private bool _selbstbild;
    private ListBox? _reiterauswahl;
    /// <summary>
    /// PIN windows keyed by pin id with ordinal comparison; a poll opens a window only for ids that
    /// are not in here yet.
    /// </summary>
    private readonly Dictionary<string, Window> _pins = new(StringComparer.Ordinal);
    /// <summary>
    /// JSON of the last menu that was drawn; setting it to the empty string forces a rebuild on the
    /// next poll.
    /// </summary>
    private string _menueJson = "";

    internal HostmenueLinux(DesktopUiStand stand)
    {
        _stand = stand;
        _selbstbild = true;
        _tray = new TrayIcon();
    }

    /// <summary>
    /// Opens or reuses the settings window and selects a tab: 0 access, 1 rights, 2 Schutzengel, 3
    /// sharing, 4 log, 5 about. It needs a snapshot, because without one Einstellungen only shows a
    /// message and builds no window; the snapshot-taking constructor supplies one.
    /// </summary>
    internal Window Bildfenster(int reiter)
    {
        Einstellungen();
        _reiterauswahl!.SelectedIndex = reiter;
        return _einstellungen!;
    }

    private static string T(string key) => Hostsprache.Text(key);

    internal HostmenueLinux()
    {
        using var bild = Avalonia.Platform.AssetLoader.Open(new Uri("avares://elvavik-host/Assets/tray.png"));
        _tray = new TrayIcon
        {
            Icon = new WindowIcon(bild),
            ToolTipText = "elvavik Host",
            IsVisible = true,
        };
        // A left click on the tray icon opens the identity window; the menu is opened separately
        // through the icon's Menu.
        _tray.Clicked += (_, _) => Kennung();
        var anwendung = Avalonia.Application.Current!;
        var symbole = new TrayIcons();
        symbole.Add(_tray);
        // The icon only appears once it is registered with the running application through
        // TrayIcon.SetIcons.
        TrayIcon.SetIcons(anwendung, symbole);
        var takt = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(750),
        };
        // A tick can fire while the previous request is still waiting; AktualisiereAsync drops it
        // through _laeuft.
        takt.Tick += async (_, _) => await AktualisiereAsync();
        takt.Start();
        // der erste Stand soll nicht auf den ersten Takt warten
        _ = AktualisiereAsync();
    }

    private async Task AktualisiereAsync()
    {
        if (_laeuft)
        {
            return;
        }
        _laeuft = true;
        try
        {
            // A null snapshot returns early, which leaves the menu, the windows and the tooltip as
            // they were; finally still clears _laeuft.
            _stand = await DesktopMenueclient.HoleAsync();
            if (_stand is null)
            {
                return;
            }
            // Resets the tooltip after an earlier network failure had replaced it with the
            // host-off text.
            _tray.ToolTipText = "elvavik Host";
            // The language is set before any window or message below is built from Hostsprache
            // texts.
            Hostsprache.Bestimme(_stand.Einstellungen.Sprache);
            // Neu gezeichnet wird nur, wenn sich das Menue geaendert hat: sonst
            // fliegt das offene Menue bei jedem Takt zu.
            var menueJson = JsonSerializer.Serialize(_stand.Menue, Menuevertrag.Format);
            if (menueJson != _menueJson)
            {
                _menueJson = menueJson;
                _tray.Menu = BaueMenue(_stand.Menue);
                // Redraws the rights tab too, since it is built from the same menu items; this
                // does nothing when the tab is not showing.
                ZeichneRechte();
            }
            // The action is carried out on every poll whose snapshot names it; a null or unknown
            // value does nothing.
            switch (_stand.Aktion)
            {
                case "kennung":
                    Kennung();
                    break;
                case "einstellungen":
                    Einstellungen();
                    break;
                case "schutzengel":
                    SchutzengelSeite.Zeige(null);
                    break;
                case "austausch":
                    // der Ordner wird vor dem Oeffnen angelegt
                    Directory.CreateDirectory(_stand.Austauschordner);
                    Plattform.OeffneOrdner(_stand.Austauschordner);
                    break;
            }
            // Each poll that carries a message opens a new message window, because Hinweis does
            // not track open windows.
            if (_stand.Meldung is { } meldung)
            {
                Hinweis(meldung);
            }
            // ToArray copies the keys because the loop removes entries. Example: windows for a and
            // b are open and the snapshot lists b and c, so a is closed here and c is opened
            // below.
            foreach (var zuviel in _pins.Keys.Except(_stand.Pins.Select(p => p.Id)).ToArray())
            {
                _pins[zuviel].Close();
                _pins.Remove(zuviel);
            }
            foreach (var pin in _stand.Pins)
            {
                if (!_pins.ContainsKey(pin.Id))
                {
                    ZeigePin(pin);
                }
            }
            // The device-image setting is passed on with every poll, not only when it changes.
            await DesktopMenueclient.TeileHintergrundAsync(_stand.Einstellungen.Geraetebild);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or
            JsonException or IOException)
        {
            // Only network, timeout, JSON and IO failures become the host-off tooltip; any other
            // exception is not caught here.
            _tray.ToolTipText = Hostsprache.Text("H.Rechte.HostAus");
        }
        finally
        {
            _laeuft = false;
        }
    }

    /// <summary>
    /// Builds the native menu recursively. An entry with a submenu or an information line gets no
    /// click handler; information lines are also always disabled. Separators carry no label.
    /// </summary>
    private NativeMenu BaueMenue(IEnumerable<Menuepunkt> punkte)
    {
        var menue = new NativeMenu();
        foreach (var punkt in punkte)
        {
            if (punkt.Trenner)
            {
                menue.Items.Add(new NativeMenuItemSeparator());
                continue;
            }
            var eintrag = new NativeMenuItem(punkt.Beschriftung)
            {
                IsEnabled = punkt.Aktiviert && !punkt.Infozeile,
                ToggleType = punkt.Ankreuzbar ? MenuItemToggleType.CheckBox : MenuItemToggleType.None,
                IsChecked = punkt.Angehakt,
            };
            if (punkt.Untermenue.Length > 0)
            {
                eintrag.Menu = BaueMenue(punkt.Untermenue);
            }
            else if (!punkt.Infozeile)
            {
                // The foreach variable is fresh for each pass, so every handler sends the id of
                // its own entry.
                eintrag.Click += async (_, _) => await KlickeAsync(punkt.Id);
            }
            menue.Items.Add(eintrag);
        }
        return menue;
    }

    /// <summary>
    /// Sends a menu click to the host; a false reply and a network or timeout failure both show the
    /// same host-off message.
    /// </summary>
    private async Task KlickeAsync(string id)
    {
        try
        {
            if (!await DesktopMenueclient.KlickeAsync(id))
            {
                Hinweis(Hostsprache.Text("H.Rechte.HostAus"));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Hinweis(Hostsprache.Text("H.Rechte.HostAus"));
        }
    }

    /// <summary>
    /// Reuses an open identity window; otherwise it builds one that reads its data from the elvavik
    /// folder under local application data and can open the settings window through the passed
    /// callback.
    /// </summary>
    private void Kennung()
    {
        if (_kennung is not null)
        {
            _kennung.Show();
            _kennung.Activate();
            return;
        }
        var ordner = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elvavik");
        _kennung = KennungsFenster.Baue(() => Kennungsquelle.Aktuell(ordner),
            null, Einstellungen, _stand?.Einstellungen.Thema);
        // Clearing the field on close lets the next call build a fresh window.
        _kennung.Closed += (_, _) => _kennung = null;
        _kennung.Show();
        _kennung.Activate();
    }

    internal void Einstellungen()
    {
        if (_einstellungen is not null)
        {
            _einstellungen.Show();
            _einstellungen.Activate();
            return;
        }
        // Without a snapshot the pages have nothing to show, so only a message appears.
        if (_stand is null)
        {
            Hinweis(Hostsprache.Text("H.Rechte.HostAus"));
            return;
        }
        var fenster = Fenster(Hostsprache.Text("H.Zugang.Fenstertitel"), 880, 620);
        _einstellungen = fenster;
        fenster.Closed += (_, _) =>
        {
            _einstellungen = null;
            _rechteliste = null;
        };
        // DockPanel fills its last child, so the order of the steps below matters: header on top,
        // close button at the bottom, tab list on the left, and the ScrollViewer takes the rest.
        var oberflaeche = new DockPanel { Margin = new Thickness(22) };
        var kopf = Text(Hostsprache.Text("H.Einst.Kopf"), 20);
        kopf.Foreground = Brush("#F8FAFC");
        kopf.FontWeight = Avalonia.Media.FontWeight.SemiBold;
        var kopfzeile = new Border
        {
            Background = Brush("#0B1220"),
            Padding = new Thickness(24, 16),
            Margin = new Thickness(-22, -22, -22, 22),
            Child = kopf,
        };
        DockPanel.SetDock(kopfzeile, Dock.Top);
        oberflaeche.Children.Add(kopfzeile);
        var schliessen = Knopf("H.Zugang.Schliessen", fenster.Close);
        schliessen.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(schliessen, Dock.Bottom);
        oberflaeche.Children.Add(schliessen);
        var reiter = new ListBox
        {
            Width = 164,
            Margin = new Thickness(0, 0, 24, 0),
            ItemsSource = new[]
            {
                Hostsprache.Text("H.Einst.Reiter.Zugang"),
                Hostsprache.Text("H.Einst.Reiter.Rechte"),
                DesktopSchutzengeltexte.Knopf,
                Hostsprache.Text("H.Einst.Reiter.Teilen"),
                Hostsprache.Text("H.Einst.Reiter.Protokoll"),
                Hostsprache.Text("H.Einst.Reiter.Ueber"),
            },
        };
        _reiterauswahl = reiter;
        DockPanel.SetDock(reiter, Dock.Left);
        oberflaeche.Children.Add(reiter);
        var inhalt = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 18, 8),
        };
        oberflaeche.Children.Add(inhalt);
        // Each tab switch builds its page anew from the current _stand. _rechteliste is cleared
        // first, so only the rights page sets it again and polls redraw only a list that is
        // visible.
        reiter.SelectionChanged += (_, _) =>
        {
            _rechteliste = null;
            inhalt.Content = reiter.SelectedIndex switch
            {
                1 => Rechte(),
                2 => SchutzengelSeite.Eingebettet(_selbstbild
                    ? new DesktopSchutzengelstand(true, true, Array.Empty<FamilienHostkontakt>(), null)
                    : null),
                3 => Teilen(),
                4 => Protokoll(),
                5 => Ueber(),
                _ => Zugang(),
            };
        };
        fenster.Content = oberflaeche;
        // Set after the handler is attached, so selecting the first tab builds the access page
        // before the window shows.
        reiter.SelectedIndex = 0;
        fenster.Show();
        fenster.Activate();
    }

    /// <summary>
    /// Both arguments are text keys and are translated here, not by the callers.
    /// </summary>
    private StackPanel Seite(string titel, string? erklaerung = null)
    {
        var block = new StackPanel { Spacing = 16 };
        block.Children.Add(Text(Hostsprache.Text(titel), 21));
        if (erklaerung is not null)
        {
            block.Children.Add(Text(Hostsprache.Text(erklaerung)));
        }
        return block;
    }

    private StackPanel Zugang()
    {
        var seite = Seite("H.Zugang.Titel", "H.Zugang.Frage");
        // Both radio buttons share one group name, so checking one clears the other.
        var pin = new RadioButton { Content = Hostsprache.Text("H.Zugang.MitPin"), GroupName = "zugang",
            IsChecked = _stand!.Einstellungen.RequirePin };
        var ohne = new RadioButton { Content = Hostsprache.Text("H.Zugang.OhnePin"), GroupName = "zugang",
            IsChecked = !_stand.Einstellungen.RequirePin };
        seite.Children.Add(pin);
        seite.Children.Add(Text(Hostsprache.Text("H.Zugang.MitPin.Erklaerung")));
        seite.Children.Add(ohne);
        seite.Children.Add(Text(Hostsprache.Text("H.Zugang.OhnePin.Erklaerung")));
        seite.Children.Add(Text(Hostsprache.Text("H.Zugang.Warnung")));
        var status = Text("");
        seite.Children.Add(status);
        pin.Click += async (_, _) => await SetzeZugangAsync(true);
        ohne.Click += async (_, _) => await SetzeZugangAsync(false);
        var fremde = new CheckBox
        {
            Content = Hostsprache.Text("H.Gast.Einstellung"),
            IsChecked = _stand.Einstellungen.AnfragenVonFremden,
        };
        fremde.Click += async (_, _) => await SetzeAntwortmodusAsync();
        seite.Children.Add(fremde);
        seite.Children.Add(Text(DesktopSchutzengeltexte.T("erklaerung")));
        var zustand = new Button { Content = DesktopSchutzengeltexte.Knopf + " …", Padding = new Thickness(16, 9) };
        zustand.Click += (_, _) => SchutzengelSeite.Zeige(null);
        seite.Children.Add(zustand);
        return seite;

        // Both buttons are disabled while saving so a second click cannot start a parallel save.
        // Example: the PIN is required, the user picks without PIN and the save fails, so _stand
        // is unchanged, the PIN option is checked again and the status shows the save error.
        async Task SetzeZugangAsync(bool erforderlich)
        {
            pin.IsEnabled = ohne.IsEnabled = false;
            var ok = await SpeichereAsync(_stand!.Einstellungen with { RequirePin = erforderlich });
            // die Anzeige folgt dem geltenden Stand: ein fehlgeschlagenes
            // Speichern springt auf den noch geltenden Zugang
            pin.IsChecked = _stand!.Einstellungen.RequirePin;
            ohne.IsChecked = !pin.IsChecked;
            status.Text = T(ok
                ? erforderlich ? "H.Zugang.GespeichertMitPin" : "H.Zugang.GespeichertOhnePin"
                : "H.Desktop.Speicherfehler");
            pin.IsEnabled = ohne.IsEnabled = true;
        }

        // Unlike SetzeZugangAsync it does not disable the checkbox and writes the status only on
        // failure; on success it leaves the previous status text as it was.
        async Task SetzeAntwortmodusAsync()
        {
            var ok = await SpeichereAsync(_stand!.Einstellungen with
                { AnfragenVonFremden = fremde.IsChecked == true });
            if (!ok)
            {
                status.Text = T("H.Desktop.Speicherfehler");
            }
            fremde.IsChecked = _stand!.Einstellungen.AnfragenVonFremden;
        }
    }

    /// <summary>
    /// Both sharing checkboxes are saved together in one record, so a click on either one sends
    /// both current values.
    /// </summary>
    private StackPanel Teilen()
    {
        var seite = Seite("H.Einst.Teilen");
        var diagnose = new CheckBox { Content = Hostsprache.Text("H.Tray.Diagnose"),
            IsChecked = _stand!.Einstellungen.Diagnose };
        var bild = new CheckBox { Content = Hostsprache.Text("H.Tray.Geraetebild"),
            IsChecked = _stand.Einstellungen.Geraetebild };
        seite.Children.Add(diagnose);
        seite.Children.Add(Text(Hostsprache.Text("H.Desktop.DiagnoseHinweis")));
        seite.Children.Add(bild);
        seite.Children.Add(Text(Hostsprache.Text("H.Desktop.GeraetebildHinweis")));
        seite.Children.Add(Text(Hostsprache.Text("H.Desktop.Netzmessung.Hinweis")));
        var status = Text("");
        seite.Children.Add(status);
        diagnose.Click += async (_, _) => await SpeichereTeilenAsync();
        bild.Click += async (_, _) => await SpeichereTeilenAsync();
        return seite;

        async Task SpeichereTeilenAsync()
        {
            diagnose.IsEnabled = bild.IsEnabled = false;
            var ok = await SpeichereAsync(_stand!.Einstellungen with
                { Diagnose = diagnose.IsChecked == true, Geraetebild = bild.IsChecked == true });
            diagnose.IsChecked = _stand!.Einstellungen.Diagnose;
            bild.IsChecked = _stand!.Einstellungen.Geraetebild;
            status.Text = T(ok ? "H.Einst.TeilenGespeichert" : "H.Desktop.Speicherfehler");
            diagnose.IsEnabled = bild.IsEnabled = true;
        }
    }

    /// <summary>
    /// Replaces only Einstellungen in _stand and only when the host accepts, so callers can read
    /// _stand afterwards to learn the values in force. A network or timeout failure counts as a
    /// refusal; the next poll replaces _stand anyway.
    /// </summary>
    private async Task<bool> SpeichereAsync(DesktopEinstellungsstand stand)
    {
        try
        {
            var ok = await DesktopMenueclient.SpeichereAsync(stand);
            if (ok)
            {
                _stand = _stand! with { Einstellungen = stand };
            }
            return ok;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Setting _rechteliste before the first draw lets later polls redraw this page when the menu
    /// changes.
    /// </summary>
    private StackPanel Rechte()
    {
        var seite = Seite("H.Rechte.Titel", "H.Rechte.Erklaerung");
        _rechteliste = new StackPanel { Spacing = 12 };
        seite.Children.Add(_rechteliste);
        ZeichneRechte();
        return seite;
    }

    /// <summary>
    /// Converts menu items into controls: items whose id starts with "rechte." give a heading and
    /// one checkbox per subitem, items with "trennen." or the id "wiederzulassen" give buttons, and
    /// all others are skipped. When nothing matches, a single note says that nobody is connected.
    /// </summary>
    private void ZeichneRechte()
    {
        if (_rechteliste is null)
        {
            return;
        }
        _rechteliste.Children.Clear();
        foreach (var punkt in _stand?.Menue ?? [])
        {
            if (punkt.Id.StartsWith("rechte.", StringComparison.Ordinal))
            {
                _rechteliste.Children.Add(Text(punkt.Beschriftung, 17));
                foreach (var recht in punkt.Untermenue)
                {
                    var knopf = new CheckBox
                    {
                        Content = recht.Beschriftung,
                        IsChecked = recht.Angehakt,
                    };
                    // The checkbox stays disabled until the next poll. Clearing _menueJson forces
                    // that poll to rebuild the menu and redraw this list from the host's state,
                    // even if the menu did not change.
                    knopf.Click += async (_, _) =>
                    {
                        knopf.IsEnabled = false;
                        await KlickeAsync(recht.Id);
                        _menueJson = "";
                    };
                    _rechteliste.Children.Add(knopf);
                }
                continue;
            }
            if (punkt.Id.StartsWith("trennen.", StringComparison.Ordinal) || punkt.Id == "wiederzulassen")
            {
                var knopf = new Button { Content = punkt.Beschriftung };
                knopf.Click += async (_, _) => await KlickeAsync(punkt.Id);
                _rechteliste.Children.Add(knopf);
            }
        }
        if (_rechteliste.Children.Count == 0)
        {
            _rechteliste.Children.Add(Text(Hostsprache.Text("H.Rechte.Niemand")));
        }
    }

    /// <summary>
    /// Log page: a read-only text box and a button that opens the folder of the log file. The
    /// folder comes from a fixed system path when Systemdienst.Traegt is set, and from
    /// Vermittlungsdienst.Protokollpfad otherwise.
    /// </summary>
    private StackPanel Protokoll()
    {
        var seite = Seite("H.Protokoll.Titel", "H.Protokoll.Erklaerung");
        var feld = new TextBox
        {
            IsReadOnly = true,
            MinHeight = 250,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
        };
        seite.Children.Add(feld);
        seite.Children.Add(Knopf("H.Tray.Protokoll", () => Plattform.OeffneOrdner(
            Path.GetDirectoryName(Systemdienst.Traegt ? "/var/lib/elvavik/elvavik/host.log" : Vermittlungsdienst.Protokollpfad))));
        // With _selbstbild set, fixed sample lines are shown and the host is not asked.
        if (_selbstbild)
        {
            feld.Text = "12.11.2026 19:42  Sitzung beendet\n12.11.2026 19:40  Zugang erteilt";
            return seite;
        }
        // Started without waiting, so the page appears at once and the text follows when the reply
        // arrives; a network failure puts the host-off text into the box.
        _ = Anhaengen();
        async Task Anhaengen()
        {
            try
            {
                feld.Text = await DesktopMenueclient.ProtokollAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                feld.Text = Hostsprache.Text("H.Rechte.HostAus");
            }
        }
        return seite;
    }

    private StackPanel Ueber()
    {
        var seite = Seite("H.Ueber.Fassung");
        // Needs a menu item with the id "fassung"; First throws InvalidOperationException if the
        // snapshot has none.
        seite.Children.Add(Text(_stand!.Menue.First(p => p.Id == "fassung").Beschriftung));
        // Each pair is a heading key suffix and a body key suffix, both prefixed with "H.Ueber.".
        foreach (var (ueber, text) in new[] { ("Verantwortlich", "VerantwortlichText"),
            ("Lizenz", "LizenzText") })
        {
            seite.Children.Add(Text(Hostsprache.Text("H.Ueber." + ueber), 18));
            seite.Children.Add(Text(Hostsprache.Text("H.Ueber." + text)));
        }
        seite.Children.Add(Text(Hostsprache.Text("H.Ueber.Sicherheit"), 18));
        foreach (var absatz in new[] { "Zustimmung", "Sichtbar", "Rechte", "Verschluesselt",
            "KeineAufzeichnung", "Diagnose" })
        {
            seite.Children.Add(Text(Hostsprache.Text("H.Ueber.Sicherheit." + absatz)));
        }
        return seite;
    }

    /// <summary>
    /// Builds one PIN window. The PIN is shown large unless a stranger asks without one, in which
    /// case guest notes and two guest buttons appear instead. The twelve-hour choice is offered
    /// only to non-strangers. Every change to a checkbox is sent at once, and a refusal or a
    /// failure closes the window.
    /// </summary>
    private void ZeigePin(DesktopPinAnzeige anzeige)
    {
        var fenster = Fenster(Hostsprache.Text("H.Pin.Fenstertitel"), 490, 610);
        var seite = Seite("H.Pin.Titel", "H.Pin.Warnung");
        seite.Margin = new Thickness(24);
        seite.Children.Add(Text(anzeige.Name));
        if (anzeige.Rueckruf is not null)
        {
            seite.Children.Add(Text(anzeige.Rueckruf));
        }
        if (!anzeige.Fremd || anzeige.Pin.Length > 0)
        {
            seite.Children.Add(Text(anzeige.Pin, 44));
            seite.Children.Add(Text(Hostsprache.Text("H.Pin.Durchsagen")));
        }
        else
        {
            seite.Children.Add(Text(Hostsprache.Text("H.Gast.Hinweis")));
            seite.Children.Add(Text(Hostsprache.Text("H.Gast.Frist")));
        }
        var zwoelf = new CheckBox { Content = Hostsprache.Text("H.Pin.ZwoelfStunden"), IsChecked = anzeige.ZwoelfStunden };
        if (!anzeige.Fremd)
        {
            seite.Children.Add(zwoelf);
            seite.Children.Add(Text(Hostsprache.Text("H.Pin.OhneHaken")));
        }
        // The order Eingabe, System, Zwischenablage, Dateien must match both the labels in
        // Hostmenue.Rechtefelder and the DesktopRechte arguments below, because both are read by
        // index 0 to 3.
        var rechte = new[] { anzeige.Rechte.Eingabe, anzeige.Rechte.System,
            anzeige.Rechte.Zwischenablage, anzeige.Rechte.Dateien }
            .Select((an, i) => new CheckBox { Content = Hostsprache.Text(Hostmenue.Rechtefelder[i].Item2), IsChecked = an }).ToArray();
        foreach (var recht in rechte)
        {
            seite.Children.Add(recht);
        }
        // Sends the current twelve-hour choice and rights with the last three flags false; a
        // network or timeout failure counts as false.
        async Task<bool> BestaetigeAsync()
        {
            try
            {
                var wahl = new DesktopPinWahl(anzeige.Id, zwoelf.IsChecked == true,
                    new DesktopRechte(rechte[0].IsChecked == true, rechte[1].IsChecked == true,
                        rechte[2].IsChecked == true, rechte[3].IsChecked == true),
                    false, false, false);
                return await DesktopMenueclient.PinAsync(wahl);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return false;
            }
        }
        zwoelf.Click += async (_, _) =>
        {
            if (!await BestaetigeAsync())
            {
                fenster.Close();
            }
        };
        EventHandler<Avalonia.Interactivity.RoutedEventArgs> bestaetige = async (_, _) =>
        {
            if (!await BestaetigeAsync())
            {
                fenster.Close();
            }
        };
        foreach (var recht in rechte)
        {
            recht.Click += bestaetige;
        }
        // Guest buttons appear only for a stranger without a PIN: one admits the stranger
        // directly, the other asks for a PIN, and both send the third flag true together with the
        // chosen mitPin.
        var gastknoepfe = anzeige.Fremd && anzeige.Pin.Length == 0
            ? new[] { (MitPin: false, Key: "H.Gast.Zulassen"), (MitPin: true, Key: "H.Gast.MitPin") }
            : [];
        foreach (var (mitPin, key) in gastknoepfe)
        {
            seite.Children.Add(Knopf(key, async () =>
            {
                try
                {
                    var wahl = new DesktopPinWahl(anzeige.Id, false,
                        new DesktopRechte(rechte[0].IsChecked == true, rechte[1].IsChecked == true,
                            rechte[2].IsChecked == true, rechte[3].IsChecked == true),
                        false, true, mitPin);
                    await DesktopMenueclient.PinAsync(wahl);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                }
                // das Fenster schliesst auch nach einem Scheitern
                fenster.Close();
            }));
        }
        // For a stranger who already has a PIN, the rights are shown but cannot be changed.
        if (anzeige.Fremd && anzeige.Pin.Length > 0)
        {
            foreach (var recht in rechte)
            {
                recht.IsEnabled = false;
            }
        }
        seite.Children.Add(Knopf("H.Pin.Abbrechen", fenster.Close));
        // das Fenster scrollt: sonst wird der Inhalt hoeher als das Fenster,
        // und Abbrechen faellt unter den Bildschirm
        var scrollend = new ScrollViewer { Content = seite };
        fenster.Content = scrollend;
        // Registered before showing, so the next poll does not open a second window for the same
        // id.
        _pins[anzeige.Id] = fenster;
        // Every close sends the discarded message with the first flag true, including a close
        // after a guest button or after a failed confirmation.
        fenster.Closed += async (_, _) =>
        {
            _pins.Remove(anzeige.Id);
            try
            {
                // als verworfen melden
                await DesktopMenueclient.PinAsync(new DesktopPinWahl(anzeige.Id,
                    false, new DesktopRechte(true, true, true, true), true, false, false));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
            }
        };
        fenster.Show();
        fenster.Activate();
    }

    /// <summary>
    /// Every window built here gets a FluentTheme with its own accent colour for the light and dark
    /// variants. The dark variant is used only for the theme value "dunkel"; any other value, and a
    /// missing snapshot, give the light one.
    /// </summary>
    private Window Fenster(string titel, double breite, double hoehe)
    {
        var dunkel = _stand?.Einstellungen.Thema == "dunkel";
        var fenster = new Window
        {
            Title = titel,
            Width = breite,
            Height = hoehe,
            MinWidth = 640,
            MinHeight = 420,
            Background = Papier,
            Foreground = Schrift,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            RequestedThemeVariant = dunkel ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light,
        };
        var fluent = new FluentTheme();
        fluent.Palettes[Avalonia.Styling.ThemeVariant.Light] = new ColorPaletteResources
        {
            Accent = Avalonia.Media.Color.Parse("#077E78"),
        };
        fluent.Palettes[Avalonia.Styling.ThemeVariant.Dark] = new ColorPaletteResources
        {
            Accent = Avalonia.Media.Color.Parse("#22D3EE"),
        };
        fenster.Styles.Add(fluent);
        return fenster;
    }

    /// <summary>
    /// Colours come from the theme at the time of creation, so an open window keeps its colours
    /// after the theme changes.
    /// </summary>
    private TextBlock Text(string text, double groesse = 14) => new()
    {
        Text = text,
        FontSize = groesse,
        Foreground = Schrift,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The key is translated here; callers pass text keys, not finished text.
    /// </summary>
    private static Button Knopf(string key, Action aktion)
    {
        var knopf = new Button { Content = Hostsprache.Text(key), Padding = new Thickness(16, 9) };
        knopf.Click += (_, _) => aktion();
        return knopf;
    }

    /// <summary>
    /// Three backgrounds: dark, turquoise, and light for every other or missing theme. The text
    /// colour has only two cases, dark and the rest.
    /// </summary>
    private IBrush Papier => Brush(_stand?.Einstellungen.Thema == "dunkel" ? "#0B1220"
        : _stand?.Einstellungen.Thema == "tuerkis" ? "#E3F6F1" : "#F2F5F8");
    private IBrush Schrift => Brush(_stand?.Einstellungen.Thema == "dunkel" ? "#F8FAFC" : "#0B1736");

    private static IBrush Brush(string s) =>
        new SolidColorBrush(Avalonia.Media.Color.Parse(s));

    /// <summary>
    /// Messages are not tracked, so each call opens another window that can only be closed by hand.
    /// </summary>
    private void Hinweis(string text)
    {
        var fenster = Fenster("elvavik Host", 480, 250);
        var seite = new StackPanel { Margin = new Thickness(24), Spacing = 20 };
        seite.Children.Add(Text(text));
        seite.Children.Add(Knopf("H.Zugang.Schliessen", fenster.Close));
        fenster.Content = seite;
        fenster.Show();
    }
}
