/*
 * Gets the current Linux monitor arrangement and keeps the last accepted one only while it is
 * fresh and consistent. LiesAsync asks Mutter's DisplayConfig through busctl in a Wayland session,
 * and the X11 display otherwise. It returns a checked arrangement or null. Uebernehme stores a
 * result, and Aktuell checks it again on every read, so a stored arrangement expires without any
 * new write. Pruefe is the single gate for both paths and for the shared field.
 */
using System.Diagnostics;
using System.Text.Json;
using System.ComponentModel;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Pairs a connector name with its desktop region; Pruefe requires names to be unique within one
/// arrangement.
/// </summary>
internal sealed record LinuxMonitorlage(string Anschluss, DesktopBildbereich Bereich);
internal sealed record LinuxAnordnung(DateTime ZeitpunktUtc, LinuxMonitorlage[] Monitore);

internal static partial class LinuxDesktoplage
{
    /// <summary>
    /// Written and read through Volatile so that another thread sees a complete reference; null
    /// means there is no valid arrangement.
    /// </summary>
    private static LinuxAnordnung? _aktuell;
    internal static void Uebernehme(LinuxAnordnung lage)
    {
        Volatile.Write(ref _aktuell, Pruefe(lage, DateTime.UtcNow) ? lage : null);
    }
    internal static LinuxAnordnung? Aktuell {
        get {
            var a = Volatile.Read(ref _aktuell);
            // The check runs again at read time, so a layout stored as valid is rejected once its
            // timestamp is more than 8 seconds old.
            return Pruefe(a, DateTime.UtcNow) ? a : null;
        }
    }
    internal static bool Pruefe(LinuxAnordnung? a, DateTime jetzt)
    {
        // Accepts 1 to 32 monitors and a timestamp from 8 seconds before jetzt to 1 second after
        // it; a null or empty array, or a 33rd monitor, fails.
        if (a?.Monitore is not { Length: > 0 and <= 32 } ||
            a.ZeitpunktUtc < jetzt.AddSeconds(-8) || a.ZeitpunktUtc > jetzt.AddSeconds(1))
            return false;
        if (!a.Monitore.All(m =>
                m is not null && !string.IsNullOrWhiteSpace(m.Anschluss) && m.Anschluss.Length <= 128
                && !m.Anschluss.Any(char.IsControl) && m.Bereich.Gueltig))
            return false;
        // Names are compared ordinally, so "HDMI-1" and "hdmi-1" are distinct, but two "HDMI-1"
        // entries make the distinct count smaller than Length and reject the arrangement.
        return a.Monitore.Select(m => m.Anschluss).Distinct(StringComparer.Ordinal).Count() == a.Monitore.Length;
    }

    /// <summary>
    /// Prüft, ob zwei vollständige Anordnungen inhaltlich dieselbe Mengenlage beschreiben.
    /// </summary>
    internal static bool GleicheAnordnung(LinuxAnordnung? a, LinuxAnordnung? b) =>
        a is not null &&
        b is not null &&
        a.Monitore.Length == b.Monitore.Length &&
        a.Monitore.OrderBy(m => m.Anschluss, StringComparer.Ordinal)
            .SequenceEqual(b.Monitore.OrderBy(m => m.Anschluss, StringComparer.Ordinal));

    internal static async Task<LinuxAnordnung?> LiesAsync()
    {
        // Unter Wayland liefert Mutters DisplayConfig (org.gnome.Mutter.DisplayConfig.GetCurrentState)
        // die Lage. Antwortet sie nicht, wird keine alte oder erratene Geometrie verwendet.
        var istWayland = string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland",
            StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
        if (istWayland)
        {
            try
            {
                var json = await MutterAsync();
                // AusMutter parses the busctl output; if that parsing fails or rejects the data,
                // control falls through to null.
                if (json is not null && AusMutter(json, DateTime.UtcNow) is { } lage) return lage;
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException
                or Win32Exception or OperationCanceledException) { }
            // A Wayland session never falls back to the X11 query.
            return null;
        }
        try
        {
            var anzeige = X11.Oeffne();
            try
            {
                // Die Lage gilt exakt der EINEN in diesem Zyklus abgefragten Anzeige; ein Absturz
                // darf keinen vorher ermittelten Stand fortschreiben.
                var lage = new LinuxAnordnung(DateTime.UtcNow, X11.BenannteBildschirme(anzeige));
                return Pruefe(lage, DateTime.UtcNow) ? lage : null;
            }
            finally { X11.XCloseDisplay(anzeige); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        {
            // A missing libX11 or a display that cannot be opened gives null instead of an
            // exception.
            return null;
        }
    }

    private static async Task<string?> MutterAsync()
    {
        // Sets a 3-second limit for the whole call, including reading and exit; busctl gets its
        // own tighter 2-second timeout.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo("busctl")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // Each argument goes through ArgumentList, so it is passed as one argument without shell
        // quoting.
        foreach (var a in new[] { "--user", "--json=short", "--timeout=2", "call", "org.gnome.Mutter.DisplayConfig",
            "/org/gnome/Mutter/DisplayConfig", "org.gnome.Mutter.DisplayConfig", "GetCurrentState" })
            process.StartInfo.ArgumentList.Add(a);
        if (!process.Start()) return null;
        string? ausgabe = null;
        try
        {
            // Standard output and standard error are read at the same time as the exit wait, so
            // neither pipe can fill up and block the process.
            var leser = LiesBegrenztAsync(process.StandardOutput, 262144, cts.Token);
            var fehl = LiesBegrenztAsync(process.StandardError, 8192, cts.Token);
            await Task.WhenAll(leser, fehl, process.WaitForExitAsync(cts.Token));
            // A nonzero exit code throws away whatever was written to standard output.
            ausgabe = process.ExitCode == 0 ? await leser : null;
        }
        finally
        {
            // Reached after cancellation or an overflow exception; kills busctl and waits at most
            // 2 seconds for it to end.
            if (!process.HasExited)
            {
                process.Kill();
                try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2)); }
                catch (TimeoutException) { }
            }
        }
        return ausgabe;
    }

    private static async Task<string> LiesBegrenztAsync(StreamReader r, int grenze, CancellationToken ct)
    {
        // One extra slot detects overflow: with grenze 8192, an 8193rd char makes n exceed the
        // limit and throws instead of returning cut-off text.
        var b = new char[grenze + 1];
        var n = 0;
        while (n <= grenze)
        {
            var k = await r.ReadAsync(b.AsMemory(n), ct);
            if (k == 0) return new string(b, 0, n);
            n += k;
            if (n > grenze) throw new IOException("Monitorantwort zu groß.");
        }
        throw new IOException("Monitorantwort zu groß.");
    }

    /// <summary>
    /// Objects that carry a data property are unwrapped by one level; all other values come back
    /// unchanged.
    /// </summary>
    private static JsonElement Wert(JsonElement v) =>
        v.ValueKind == JsonValueKind.Object && v.TryGetProperty("data", out var d) ? d : v;
}
