/*
 * Keeps an on-screen panel inside a work area and guards access to a display menu with a secret
 * held in a file. Begrenze moves a rectangle so it keeps a margin of up to 12 points from each
 * edge of the work area, and shrinks it only when it cannot fit. DesktopMenuezugang writes the
 * secret the first time it checks a value. It writes a new one whenever the location or owner
 * reported by its callback changes. It deletes the file when the session ends or the object is
 * disposed, and one lock covers all of this.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElvaVik.Probe.MacHost;

/// <summary>Rechteck in den Punkten einer Schirmfläche — Lage und Ausdehnung.</summary>
public readonly record struct Schildrechteck(double X, double Y, double Breite, double Hoehe);

/// <summary>
/// Schildlage innerhalb einer festen Schirmfläche.
/// </summary>
public static class DesktopSchildlage
{
    /// <summary>Lage und Ausdehnung begrenzen; Breite und Höhe bleiben erhalten, sofern der
    /// Schirm es zulässt — verschoben wird, gestaucht nicht.</summary>
    public static Schildrechteck Begrenze(Schildrechteck schild, Schildrechteck arbeit)
    {
        // NaN or infinity in any field makes the sum non-finite, so one test rejects all four, and
        // a zero or negative size is rejected too.
        if (!double.IsFinite(arbeit.X + arbeit.Y + arbeit.Breite + arbeit.Hoehe)
            || arbeit.Breite <= 0 || arbeit.Hoehe <= 0)
        {
            throw new ArgumentException("Keine nutzbare Anzeigefläche", nameof(arbeit));
        }
        // The margin is at most 12 and at most a quarter of the shorter side: an 800x600 area
        // gives 12, a 20x40 area gives 5.
        var luft = Math.Min(12, Math.Min(arbeit.Breite, arbeit.Hoehe) / 4);
        // Math.Max(1, ...) keeps the upper bound at 1 or above, so Math.Clamp never gets a maximum
        // below its minimum of 1 for the size.
        var breite = Math.Clamp(schild.Breite, 1, Math.Max(1, arbeit.Breite - 2 * luft));
        var hoehe = Math.Clamp(schild.Hoehe, 1, Math.Max(1, arbeit.Hoehe - 2 * luft));
        // The position is clamped after the size so the far edge uses the limited size. With work
        // area 0,0,800,600 and panel 790,10,100,50, X becomes min(790, 800-12-100) = 688 and Y
        // rises to 12.
        return new Schildrechteck(
            Math.Clamp(schild.X, arbeit.X + luft, arbeit.X + arbeit.Breite - luft - breite),
            Math.Clamp(schild.Y, arbeit.Y + luft, arbeit.Y + arbeit.Hoehe - luft - hoehe),
            breite,
            hoehe);
    }
}

/// <summary>
/// Zugang zum Anzeigemenü: ein kryptografisch zufälliges Geheimnis in einer Datei, die nur der
/// eigene Nutzer lesen kann. Vorgelegte Werte werden in fester Zeit verglichen.
/// </summary>
internal sealed class DesktopMenuezugang : IDisposable
{
    /// <summary>
    /// Gives the current file location, the owner to assign and whether a session is active, and is
    /// asked again on every check.
    /// </summary>
    private readonly Func<(string? Ort, int? Besitzer, bool SitzungAktiv)> _ziel;
    /// <summary>
    /// Gives ownership of the temp file to the given owner, and false stops the check before the
    /// file reaches its final place.
    /// </summary>
    private readonly Func<string, int?, bool> _setzeBesitzer;
    private readonly object _schloss = new();
    private string? _wert;
    private string? _pfad;
    private int? _besitzer;
    private bool _beendet;

    public DesktopMenuezugang(
        Func<(string? Ort, int? Besitzer, bool SitzungAktiv)> ziel,
        Func<string, int?, bool> setzeBesitzer)
    {
        _ziel = ziel;
        _setzeBesitzer = setzeBesitzer;
    }

    internal bool Pruefe(string? vorgelegt)
    {
        lock (_schloss)
        {
            if (_beendet)
            {
                return false;
            }
            try
            {
                var (ort, besitzer, aktiv) = _ziel();
                if (!aktiv)
                {
                    Entferne();
                    return false;
                }
                // A changed location or owner makes the old secret invalid, so it is deleted and a
                // new one is written; otherwise the cached value is reused.
                if (_pfad != ort || _besitzer != besitzer || _wert is null)
                {
                    Entferne();
                    // 32 random bytes become 64 upper-case hex characters, which is why only a
                    // presented value of length 64 can match.
                    var wert = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                    Directory.CreateDirectory(Path.GetDirectoryName(ort)!);
                    // Erst vollständig geschrieben und nur für den eigenen Nutzer
                    // lesbar, dann an den Ort verschoben.
                    var temp = ort + "." + Guid.NewGuid().ToString("N");
                    try
                    {
                        var optionen = new FileStreamOptions
                        {
                            Mode = FileMode.CreateNew,
                            Access = FileAccess.Write,
                        };
                        if (!OperatingSystem.IsWindows())
                        {
                            optionen.UnixCreateMode =
                                UnixFileMode.UserRead | UnixFileMode.UserWrite;
                        }
                        using (var datei = new FileStream(temp, optionen))
                        {
                            datei.Write(Encoding.ASCII.GetBytes(wert));
                        }
                        // On failure the finally block deletes the temp file, and the state stays
                        // cleared so the next check tries again.
                        if (!_setzeBesitzer(temp, besitzer))
                        {
                            return false;
                        }
                        // Overwrite replaces any file already at the target, and the state is
                        // recorded only after the move succeeds.
                        File.Move(temp, ort!, overwrite: true);
                        _wert = wert;
                        _pfad = ort;
                        _besitzer = besitzer;
                    }
                    finally
                    {
                        if (File.Exists(temp))
                        {
                            File.Delete(temp);
                        }
                    }
                }
                // The length test turns away null and wrong-length input early; FixedTimeEquals
                // then compares the bytes without stopping at the first difference.
                return vorgelegt?.Length == 64 && CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(vorgelegt), Encoding.ASCII.GetBytes(_wert!));
            }
            catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException)
            {
                // File errors deny access, and since Entferne has already cleared the state, the
                // next call starts over.
                return false;
            }
        }
    }

    private void Entferne()
    {
        _wert = null;
        _besitzer = null;
        if (_pfad is { } ort)
        {
            // The path is forgotten before the delete, so a failed delete is not tried again on
            // later calls.
            _pfad = null;
            try
            {
                File.Delete(ort);
            }
            catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    public void Dispose()
    {
        lock (_schloss)
        {
            // Once this is set, every later Pruefe returns false without touching the file.
            _beendet = true;
            Entferne();
        }
    }
}

/// <summary>Freigabe für einen Betrachter mit Namen, Ablaufzeit und Rechten.</summary>
internal sealed record DesktopFreigabe(string Schluessel, string Betrachter, string Name,
    DateTime Bis, DesktopRechte Rechte);
