using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using ElvaVik.Host.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Rendert den Hostmenüfensterentwurf in Dateien. Kein Hostzustand, keine Freigabe, keine
/// Sitzung, kein Netzwerk. Der Ordner kommt aus der Umgebung.
/// </summary>
internal sealed class HostmenueBilder : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        // Without a classic desktop lifetime, nothing is rendered and no file is written.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime leben)
        {
            return;
        }

        // Wer das Bild schreibt, beendet die Anwendung. Ohne diese Festlegung endet die Anwendung, sobald
        // ihr einziges Fenster sich schließt.
        leben.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Das deutsche Bild soll als Deutsch kommen.
        Hostsprache.Bestimme("de");

        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                var ordner = Environment.GetEnvironmentVariable("ELVAVIK_SELBSTBILD")!;
                Directory.CreateDirectory(ordner);
                // Drei Hintergründe, denn der Hintergrund an sich ist unsichtbar: mit fester heller Schriftfarbe sind die
                // Einträge auf einem hellen Fenster kaum lesbar — die Schrift ist da, das Bild zeigt sie nur nicht. Wer
                // die Farbe des Systems aufgreift, findet sie auf jedem Hintergrund.
                foreach (var thema in new[] { "hell", "dunkel", "tuerkis" })
                {
                    // Das gewählte Thema setzt die Anwendung, nicht nur dieses Fenster.
                    RequestedThemeVariant = thema == "dunkel" ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
                    var menuepunkte = Hostmenue.Baue(
                        new Menuezustand
                        {
                            Fassung = "Prüfbild",
                            AustauschordnerVorhanden = true,
                            AktualisierungMoeglich = true,
                            Sitzungen = [new Sitzungseintrag("probe", "Alex (Prüfdaten)", "", true, false, true, false)],
                            Freigaben = [new Freigabeeintrag("freigabe", "Sam (Prüfdaten)", DateTime.UtcNow.AddHours(1))],
                            Getrennte = ["Kim (Prüfdaten)"],
                        },
                        Hostsprachwahl.Deutsch);
                    var ui = new HostmenueLinux(new DesktopUiStand(menuepunkte, new DesktopEinstellungsstand(true, true, false, thema, null, true), [], null, null, ""));
                    // Six tabs under three themes give 18 files, from avalonia-hell-0.png to
                    // avalonia-tuerkis-5.png.
                    for (var reiter = 0; reiter < 6; reiter++)
                    {
                        var fenster = ui.Bildfenster(reiter);
                        leben.MainWindow = fenster;
                        // The delay yields the UI thread so that layout runs and Bounds hold the
                        // measured size before rendering.
                        await Task.Delay(180); // Layout und Schrift einschwingen lassen
                        // Bounds are truncated to whole pixels at 96 DPI, so one layout unit is
                        // one pixel. A window 640.6 wide gives a 640-pixel bitmap.
                        using var bild = new RenderTargetBitmap(new PixelSize((int)fenster.Bounds.Width, (int)fenster.Bounds.Height), new Avalonia.Vector(96, 96));
                        bild.Render(fenster);
                        // Sechs Reiter sind sechs Ansichten, nicht eine: an einer ist kein Lückenfehler abzulesen.
                        bild.Save(Path.Combine(ordner, $"avalonia-{thema}-{reiter}.png"), PngBitmapEncoderOptions.Default);
                        if (reiter == 4)
                        {
                            fenster.Close();
                        }
                    }
                }
                // Because of OnExplicitShutdown, the process ends only here or in the error
                // branch.
                leben.Shutdown();
            }
            catch (Exception e)
            {
                // The log goes into the image folder, and exit code 1 marks the run as failed.
                File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("ELVAVIK_SELBSTBILD")!, "selbstbild-fehler.log"), e.ToString());
                leben.Shutdown(1);
            }
        });
        base.OnFrameworkInitializationCompleted();
    }
}
