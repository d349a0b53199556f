/*
 * Provides the window helpers for an Avalonia desktop host. It places a window inside a screen
 * area so that it covers as little as possible of given rectangles, and it measures window content
 * into fixed sizes. It also chooses a transparent or an opaque background depending on whether an
 * X11 compositing manager runs. Messe stores each measurement per window in a weak table, and
 * Sichtbar reads it back. A few small synchronization types let tasks wait for an activation, hold
 * a timestamped acknowledgement, or coalesce wake-up signals.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ElvaVik.Probe.MacHost
{
    /// <summary>
    /// Die reine Fensterplatzlogik. Damit die Regeln testbar bleiben, arbeiten
    /// ihre Prüfstellen mit einfachen Größen, Rechtecken und Punkten statt mit
    /// nativen Fensterzuständen.
    /// </summary>
    internal static class SchildFensterhilfe
    {
        /// <summary>
        /// Keyed weakly by window, so an entry never keeps its window alive; a window that was
        /// never passed to Messe has no entry and counts as not visible.
        /// </summary>
        private static readonly ConditionalWeakTable<Window, Inhaltsmass> Masse = new();

        /// <summary>
        /// Returns the top-left corner for a window of size groesse inside area a that overlaps the
        /// rectangles in schilder the least.
        /// </summary>
        internal static PixelPoint Chatposition(
            PixelRect a,
            PixelSize groesse,
            IReadOnlyList<PixelRect> schilder)
        {
            // Capping the size to the area keeps a.Right - w at or above a.X, so the Clamp bounds
            // below never cross.
            var w = Math.Min(groesse.Width, a.Width);
            var h = Math.Min(groesse.Height, a.Height);
            PixelPoint Klemme(PixelPoint p) => new(
                Math.Clamp(p.X, a.X, a.Right - w),
                Math.Clamp(p.Y, a.Y, a.Bottom - h));
            // Four corner candidates with a 12 pixel margin come first; OrderBy is stable, so on
            // equal overlap the earliest candidate wins, and with no rectangles the top-left
            // corner is chosen.
            var kandidaten = new List<PixelPoint>
            {
                new(a.X + 12, a.Y + 12),
                new(a.Right - w - 12, a.Y + 12),
                new(a.X + 12, a.Bottom - h - 12),
                new(a.Right - w - 12, a.Bottom - h - 12)
            };
            foreach (var s in schilder)
            {
                // Each rectangle adds four candidates 12 pixels away: to its left, to its right,
                // above and below it, aligned to its top or left edge.
                kandidaten.Add(new PixelPoint(s.X - w - 12, s.Y));
                kandidaten.Add(new PixelPoint(s.Right + 12, s.Y));
                kandidaten.Add(new PixelPoint(s.X, s.Y - h - 12));
                kandidaten.Add(new PixelPoint(s.X, s.Bottom + 12));
            }
            // Sums the intersection areas with all rectangles; disjoint rectangles add zero.
            // Example: area 0,0,1000,800, window 300x200, one rectangle 0,0,400,300. Top-left
            // 12,12 overlaps 300*200=60000, while top-right 688,12 overlaps 0 and is returned.
            double Gewicht(PixelRect r) => schilder.Sum(s =>
            {
                var f = r.Intersect(s);
                return (double)f.Width * f.Height;
            });
            double Ueberdeckung(PixelPoint p) =>
                Gewicht(new PixelRect(p, new PixelSize(w, h)));
            return kandidaten.Select(Klemme).OrderBy(Ueberdeckung).First();
        }

        /// <summary>
        /// Two nulls or the same instance are equal; otherwise both must be non-null and match in
        /// Kennung, Neustart and every Helfer element in order.
        /// </summary>
        internal static bool GleicherStand(Schildstand? a, Schildstand? b)
            => ReferenceEquals(a, b) ||
               (a is not null && b is not null && a.Kennung == b.Kennung
                && a.Neustart == b.Neustart && a.Helfer.SequenceEqual(b.Helfer));

        /// <summary>
        /// Per-window measuring state: the constraints from the last Messe call, the resulting size
        /// (default when measuring failed) and whether the width follows the content, which is
        /// decided once.
        /// </summary>
        private sealed class Inhaltsmass
        {
            internal Size Groesse;
            internal double Breite;
            internal double Maximalhoehe;
            internal bool BreiteAusInhalt;
        }

        /// <summary>
        /// Nur ausdrücklich inhaltsbasierte, noch nicht manuell veränderte
        /// Fenster dürfen sich passend machen. Andernfalls würde die erste
        /// Anzeigeoperation den vom Betreiber gewählten Startzustand lösen.
        /// </summary>
        internal static SizeToContent Groessenmodus(
            bool mitSchirm,
            SizeToContent gewuenscht)
            => mitSchirm ? gewuenscht : SizeToContent.Manual;

        /// <summary>
        /// Requires finite values, content of at least 80x34, and a client area no more than one
        /// unit smaller than the content in each direction. For example, width 299.5 against
        /// content 300 still passes.
        /// </summary>
        internal static bool SichtbareGroesse(double breite, double hoehe, Size inhalt)
            => double.IsFinite(breite) && double.IsFinite(hoehe)
               && double.IsFinite(inhalt.Width) && double.IsFinite(inhalt.Height)
               && inhalt.Width >= 80 && inhalt.Height >= 34
               && breite + 1 >= inhalt.Width && hoehe + 1 >= inhalt.Height;

        /// <summary>
        /// Also requires the window to be shown, not fully transparent and not minimized, and to
        /// have a successful measurement stored by MesseInhalt.
        /// </summary>
        internal static bool Sichtbar(Window w)
            => w.IsVisible && w.Opacity > 0 && w.WindowState != WindowState.Minimized
               && Masse.TryGetValue(w, out var m)
               && SichtbareGroesse(w.ClientSize.Width, w.ClientSize.Height,
                   m.Groesse);

        internal static void Messe(Window fenster, double breite, double maximalhoehe)
        {
            // The first call per window decides once whether the width comes from the content: for
            // Width or WidthAndHeight, or for Manual with no explicit Width (NaN).
            if (!Masse.TryGetValue(fenster, out var mass))
            {
                mass = new Inhaltsmass
                {
                    BreiteAusInhalt = fenster.SizeToContent is SizeToContent.Width
                        or SizeToContent.WidthAndHeight
                        || (fenster.SizeToContent == SizeToContent.Manual
                            && double.IsNaN(fenster.Width))
                };
                Masse.Add(fenster, mass);
                // The handler captures the shared Inhaltsmass object, so on opening it remeasures
                // with whatever constraints the latest Messe call stored.
                fenster.Opened += (_, _) => MesseInhalt(fenster, mass);
            }
            mass.Breite = breite;
            mass.Maximalhoehe = maximalhoehe;
            MesseInhalt(fenster, mass);
        }

        private static void MesseInhalt(Window fenster, Inhaltsmass mass)
        {
            // Clearing first means that any early return leaves the window counted as not visible
            // by Sichtbar.
            mass.Groesse = default;
            if (fenster.Content is not Control inhalt || !double.IsFinite(mass.Breite)
                || mass.Breite <= 0 || !double.IsFinite(mass.Maximalhoehe)
                || mass.Maximalhoehe < 34) return;
            // The template is applied and the measure invalidated so that Measure computes a fresh
            // DesiredSize even before the window has been laid out.
            fenster.ApplyTemplate();
            inhalt.InvalidateMeasure();
            inhalt.Measure(new Size(mass.Breite, mass.Maximalhoehe));
            var darfWachsen = fenster.SizeToContent == SizeToContent.Manual;
            // Example: Breite 400, Maximalhoehe 600, desired 250.3x812.7. With the width taken
            // from the content this gives 251x600; otherwise it gives 400x600.
            var breite = mass.BreiteAusInhalt
                ? Math.Ceiling(inhalt.DesiredSize.Width)
                : mass.Breite;
            var hoehe = Math.Min(Math.Ceiling(inhalt.DesiredSize.Height),
                mass.Maximalhoehe);
            var gemessen = new Size(breite, hoehe);
            // Because gemessen is built from breite and hoehe, this check only rejects non-finite
            // sizes and sizes below 80x34, leaving the window untouched.
            if (!SichtbareGroesse(breite, hoehe, gemessen))
            {
                return;
            }
            mass.Groesse = gemessen;
            // The minimums pin the measured size. Width is written only when SizeToContent is
            // Manual, while Height is always written.
            fenster.MinWidth = breite;
            fenster.MinHeight = hoehe;
            if (darfWachsen) fenster.Width = breite;
            fenster.Height = hoehe;
        }

        /// <summary>
        /// Echte Transparenz ist nur sichtbar, wenn unter X11 ein Compositor
        /// läuft. Ohne Compositor oder wenn die Plattform keine Transparenz
        /// liefert, erhält das Fenster den deckenden Hintergrund.
        /// </summary>
        internal static void Hintergrund(
            Window fenster,
            IBrush deckend)
        {
            // Transparent is requested only when a compositor was detected. Otherwise only None is
            // requested.
            var transparent = HatCompositor();
            var hinweis = transparent
                ? new[]
                {
                    WindowTransparencyLevel.Transparent,
                    WindowTransparencyLevel.None
                }
                : new[] { WindowTransparencyLevel.None };
            fenster.TransparencyLevelHint = hinweis;

            void Wende()
            {
                // The brush is transparent only if a compositor was found and the platform
                // actually granted Transparent; every other case gets the opaque brush.
                fenster.Background = transparent
                    && fenster.ActualTransparencyLevel == WindowTransparencyLevel.Transparent
                        ? Brushes.Transparent
                        : deckend;
            }

            // The actual level can change after the hint is set, for example once the window
            // opens, so the background is reapplied on each change.
            fenster.PropertyChanged += (_, e) =>
            {
                if (e.Property == TopLevel.ActualTransparencyLevelProperty) Wende();
            };
            Wende();
        }

        private static bool HatCompositor()
        {
            // Outside Linux this reports no compositor, so those platforms always get the opaque
            // background.
            if (!OperatingSystem.IsLinux())
            {
                return false;
            }

            var display = IntPtr.Zero;
            try
            {
                display = X11.XOpenDisplay(IntPtr.Zero);
                if (display == IntPtr.Zero)
                {
                    return false;
                }

                // A compositing manager owns the EWMH selection _NET_WM_CM_S followed by the
                // screen number. With onlyIfExists true, an atom that was never interned comes
                // back as 0, which means no owner.
                var selektion = XInternAtom(
                    display,
                    "_NET_WM_CM_S" + X11.XDefaultScreen(display),
                    true);
                return selektion != 0 && XGetSelectionOwner(display, selektion) != 0;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            finally
            {
                // The display connection is closed on every path that opened one, including after
                // exceptions.
                if (display != IntPtr.Zero)
                {
                    X11.XCloseDisplay(display);
                }
            }
        }

        [DllImport("libX11.so.6", EntryPoint = "XGetSelectionOwner")]
        private static extern IntPtr XGetSelectionOwner(IntPtr display, IntPtr selection);

        [DllImport("libX11.so.6", EntryPoint = "XInternAtom")]
        private static extern IntPtr XInternAtom(
            IntPtr display,
            string name,
            bool onlyIfExists);

        /// <summary>
        /// Die Größe des X11-Standardschirms, oder null außerhalb von Linux,
        /// ohne erreichbares X11 oder bei zu kleiner Fläche.
        /// </summary>
        internal static PixelRect? Wurzelflaeche()
        {
            if (!OperatingSystem.IsLinux()) return null;
            IntPtr display = 0;
            try
            {
                display = X11.XOpenDisplay(0);
                if (display == 0) return null;
                var schirm = X11.XDefaultScreen(display);
                // Flaeche turns screens smaller than 80x34 into null.
                return Flaeche(
                    X11.XDisplayWidth(display, schirm),
                    X11.XDisplayHeight(display, schirm));
            }
            catch (Exception e) when (e is DllNotFoundException
                                      or EntryPointNotFoundException)
            {
                return null;
            }
            finally
            {
                if (display != 0) X11.XCloseDisplay(display);
            }
        }

        /// <summary>
        /// Uses the same 80x34 minimum as SichtbareGroesse and anchors the rectangle at 0,0.
        /// </summary>
        internal static PixelRect? Flaeche(int breite, int hoehe)
            => breite >= 80 && hoehe >= 34
                ? new PixelRect(0, 0, breite, hoehe)
                : null;
    }

    /// <summary>
    /// Gibt wartende Sitzungsaufgaben frei, sobald er aktiv gesetzt wird; nach
    /// dem Deaktivieren warten neue Aufgaben wieder auf die nächste Aktivierung.
    /// </summary>
    internal sealed class SchildSitzungswecker
    {
        /// <summary>
        /// Continuations run asynchronously so that waiters do not resume inline inside Setze.
        /// </summary>
        private static TaskCompletionSource Neu() =>
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        private TaskCompletionSource _bereit = Neu();

        /// <summary>
        /// Activating completes the current source. Deactivating replaces it only if it was already
        /// completed, so tasks still waiting on an uncompleted source keep waiting for the next
        /// activation.
        /// </summary>
        internal void Setze(bool aktiv)
        {
            var bereit = Volatile.Read(ref _bereit);
            if (aktiv) bereit.TrySetResult();
            else if (bereit.Task.IsCompleted)
                Volatile.Write(ref _bereit, Neu());
        }

        /// <summary>
        /// Cancelling the token ends only this wait; the shared source stays as it is.
        /// </summary>
        internal Task WarteAsync(CancellationToken ct) =>
            Volatile.Read(ref _bereit).Task.WaitAsync(ct);
    }

    /// <summary>
    /// Hält den zuletzt bestätigten Beleg. Er gilt nur für dieselbe Kennung und
    /// Art und nur, solange seit seinem Takt weniger als 5000 vergangen sind.
    /// </summary>
    internal sealed class SchildLebensnachweis
    {
        internal sealed record Beleg(
            string Kennung,
            bool System,
            DateTime ZeitpunktUtc,
            long Takt);

        private Beleg? _beleg;

        internal void Bestaetige(string kennung, bool system, DateTime utc, long takt)
            => Volatile.Write(ref _beleg, new Beleg(kennung, system, utc, takt));

        internal void Verwerfe() => Volatile.Write(ref _beleg, null);

        /// <summary>
        /// Returns null for another Kennung or another kind, for a Takt later than jetzt, or for an
        /// age of 5000 or more. Example: Takt 10000 is valid at jetzt 14999 and rejected at 15000.
        /// </summary>
        internal Beleg? Hole(string kennung, bool system, long jetzt)
        {
            var beleg = Volatile.Read(ref _beleg);
            return beleg is null || beleg.Kennung != kennung
                || beleg.System != system || jetzt < beleg.Takt
                || jetzt - beleg.Takt >= 5000L
                ? null
                : beleg;
        }
    }

    /// <summary>
    /// Die Signalwarteschlange behält nur ein Zeichen - wiederholtes Wecken
    /// bleibt bis zum nächsten Warten zusammengefasst.
    /// </summary>
    internal sealed class SchildSchreibwecker
    {
        /// <summary>
        /// With capacity one and DropOldest, TryWrite always succeeds. Several Wecke calls before a
        /// wait leave a single signal, and the single-reader and single-writer options allow only
        /// one concurrent reader and one concurrent writer.
        /// </summary>
        private readonly System.Threading.Channels.Channel<byte> _signal =
            System.Threading.Channels.Channel.CreateBounded<byte>(
                new System.Threading.Channels.BoundedChannelOptions(1)
                {
                    SingleReader = true,
                    SingleWriter = true,
                    FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest
                });

        internal void Wecke() => _signal.Writer.TryWrite(0);

        /// <summary>
        /// Consumes one signal, or waits until Wecke writes one or the token is cancelled.
        /// </summary>
        internal async Task WarteAsync(CancellationToken ct)
            => await _signal.Reader.ReadAsync(ct);
    }

    internal sealed class SchutzengelApp : Application
    {
        public override void Initialize()
            => Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());

        public override void OnFrameworkInitializationCompleted()
        {
            RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
            // A main window is installed only under the classic desktop lifetime; other lifetimes
            // get none here.
            if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes
                .IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.MainWindow = SchutzengelSeite.Baue(false, null);
            base.OnFrameworkInitializationCompleted();
        }
    }
}
