using Microsoft.Win32.SafeHandles;
using ElvaVik.Host.Windows;
using System;
using System.Runtime.InteropServices;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Dateisperre zwischen laufenden Sitzungen (geteilt) und der Software-Aktualisierung (exklusiv).
/// </summary>
internal static class Aktualisierungssperre
{
    /// <summary>
    /// Sessions take this file shared and the updater exclusive, so neither starts while the other
    /// holds it.
    /// </summary>
    internal const string Pfad = "/var/lib/elvavik/aktualisierung.sperre";

    [DllImport("libc", SetLastError = true)]
    static extern int open(string path, int flags, int mode);

    [DllImport("libc", SetLastError = true)]
    static extern int flock(int fd, int operation);

    [DllImport("libc", SetLastError = true)]
    static extern int fchmod(int fd, int mode);

    /// <summary>
    /// A missing file means no update has ever set it up, so sessions get a no-op lock. Null means
    /// the updater holds it, and callers should show Hinweis.
    /// </summary>
    internal static IDisposable Sitzung() => File.Exists(Pfad) ? Hole(Pfad, false) : new Leer();

    internal static IDisposable Installation()
    {
        if (!OperatingSystem.IsLinux() || Libc.geteuid() != 0U) return null;
        // Only root on Linux creates the file. Null means no update lock.
        int fd = open(Pfad, 0xA0040, 420);
        if (fd < 0) return null;
        // The open mode is reduced by the umask, so fchmod sets the permissions again. On failure
        // the descriptor is closed here because nothing else owns it.
        if (fchmod(fd, 420) != 0) { new SafeFileHandle(fd, true).Dispose(); return null; }
        return Sperre(fd, exklusiv: true);
    }

    /// <summary>Öffnet die Sperrdatei und sperrt sie nicht-blockierend; null, wenn das nicht gelingt.</summary>
    internal static IDisposable Hole(string pfad, bool exklusiv)
    {
        int fd = open(pfad, 0xA0000, 0);
        return fd >= 0 ? Sperre(fd, exklusiv) : null;
    }

    /// <summary>
    /// The handle owns fd, and disposing it closes the file and releases the lock. A lock held
    /// elsewhere gives null at once instead of waiting.
    /// </summary>
    static IDisposable Sperre(int fd, bool exklusiv)
    {
        SafeFileHandle handle = new(fd, true);
        if (flock(fd, (exklusiv ? 2 : 1) | 4) == 0) return handle;
        handle.Dispose();
        return null;
    }

    internal static string Hinweis(Hostsprachwahl sprache) => sprache switch
    {
        Hostsprachwahl.Deutsch => "Das Gerät wird gerade aktualisiert. Bitte danach erneut verbinden.",
        Hostsprachwahl.Franzoesisch => "L’appareil est en cours de mise à jour. Réessayez ensuite de vous connecter.",
        Hostsprachwahl.Italienisch => "Il dispositivo si sta aggiornando. Riprova a connetterti al termine.",
        Hostsprachwahl.Spanisch => "El dispositivo se está actualizando. Vuelve a conectarte cuando termine.",
        Hostsprachwahl.Niederlaendisch => "Het apparaat wordt bijgewerkt. Maak daarna opnieuw verbinding.",
        Hostsprachwahl.Polnisch => "Urządzenie jest aktualizowane. Po zakończeniu połącz się ponownie.",
        Hostsprachwahl.Schwedisch => "Enheten uppdateras. Anslut igen när uppdateringen är klar.",
        Hostsprachwahl.Ukrainisch => "Пристрій оновлюється. Після завершення підключіться знову.",
        _ => "The device is being updated. Please reconnect when the update has finished.",
    };

    sealed class Leer : IDisposable { public void Dispose() { } }
}
