using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace ElvaVik.Probe.MacHost;

/// <summary>Die Avalonia-Anwendung von <c>--kennung</c>: zeigt nur das Kennungsfenster.</summary>
internal sealed class KennungsApp : Application
{
    /// <summary>Liefert Kennung, Ordner und Betriebsart für das Fenster.</summary>
    internal static Func<Kennungsquelle.Stand>? Quelle { get; set; }

    /// <summary>Ob der Systemdienst zuständig ist; setzt das Kennungsfenster, auch im Schildprozess.</summary>
    internal static bool Systemdienst { get; set; }

    public override void Initialize()
        => Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        // Die Einstellungen gehören dem Schildprozess: der Dienst reicht den Klick bei dessen
        // nächster Abfrage als Aktion "einstellungen" weiter.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime leben)
            leben.MainWindow = KennungsFenster.Baue(Quelle!, null, () => _ = DesktopMenueclient.KlickeAsync("einstellungen"), null);
        base.OnFrameworkInitializationCompleted();
    }
}
