/*
 * Builds the settings snapshot by reading up to three JSON files in order (two application
 * defaults under the base folder, then the user's einstellungen.json), with zugang.json as a
 * fallback source for the PIN flag, and writes changes back into the user file only. Lade and
 * Speichere both run under one lock and swap the shared Stand record as a whole. A failed save
 * reloads from disk so Stand again matches the files. Schreibe writes through a uniquely named
 * temporary file that is then moved over the target, and DesktopFreigaben also uses it.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Der geladene Stand der wählbaren Einstellungen, geschrieben als
/// <c>einstellungen.json</c> unter <c>ElvaVik</c>.
/// </summary>
internal sealed record DesktopEinstellungsstand(bool RequirePin = false, bool Diagnose = true,
                                                bool Geraetebild = false, string Thema = "hell",
                                                string Sprache = null, bool AnfragenVonFremden = true);

/// <summary>
/// Die wählbaren Einstellungen: die Vorgaben neben der Anwendung, darüber die eigene
/// Datei im Ordner.
/// </summary>
internal sealed class DesktopEinstellungen
{
    /// <summary>
    /// Speichere calls Lade while holding this lock; that works because C# lock is reentrant for
    /// the same thread.
    /// </summary>
    private readonly object _schloss = new();
    private string _ordner;
    private string _basis;

    public DesktopEinstellungen(string ordner, string basis)
    {
        _ordner = ordner; _basis = basis;
    }

    internal string Ordner => _ordner;
    internal DesktopEinstellungsstand Stand { get; private set; } = new();

    internal void Lade()
    {
        lock (_schloss)
        {
            var stand = new DesktopEinstellungsstand();
            try
            {
                // Later files override earlier ones key by key, and a missing or null key keeps
                // the earlier value. Example: appsettings.json sets Thema "dunkel" and
                // einstellungen.json has no Thema, so Stand.Thema stays "dunkel".
                foreach (var datei in new[] { Path.Combine(_basis, "appsettings.json"),
                                              Path.Combine(_basis, "appsettings.vorgaben.json"),
                                              Path.Combine(_ordner, "einstellungen.json") })
                {
                    var wert = Lies(datei)?["ElvaVik"];
                    if (wert is null) continue;
                    stand = stand with
                    {
                        RequirePin = wert["RequirePin"]?.GetValue<bool>() ?? stand.RequirePin,
                        AnfragenVonFremden = wert["AnfragenVonFremden"]?.GetValue<bool>() ?? stand.AnfragenVonFremden,
                        Diagnose = wert["DiagnoseVorgabe"]?.GetValue<bool>() ?? stand.Diagnose,
                        Geraetebild = wert["Geraetebild"]?.GetValue<bool>() ?? stand.Geraetebild,
                        Thema = wert["Thema"]?.GetValue<string>() ?? stand.Thema,
                        Sprache = wert["Sprache"]?.GetValue<string>() ?? stand.Sprache,
                    };
                }
                // zugang.json is consulted only when the user file gives no RequirePin, and there
                // the key sits at the top level, not under ElvaVik.
                if (Lies(Path.Combine(_ordner, "einstellungen.json"))?["ElvaVik"]?["RequirePin"] is null)
                    stand = stand with { RequirePin = Lies(Path.Combine(_ordner, "zugang.json"))?["RequirePin"]?.GetValue<bool>() ?? stand.RequirePin };
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                // Eine nicht lesbare Datei wählt die strenge Einstellung statt einer lockeren.
                stand = stand with { RequirePin = true, Diagnose = false, Geraetebild = false, AnfragenVonFremden = false };
            }
            Stand = stand;
        }
    }

    internal bool Speichere(DesktopEinstellungsstand stand)
    {
        // Checked before locking: Thema must be one of three names, and Sprache may be null or at
        // most 8 characters. Rejected input returns false and leaves disk and Stand untouched.
        if (stand.Thema is not ("hell" or "dunkel" or "tuerkis") || stand.Sprache?.Length > 8) return false;
        lock (_schloss)
        {
            try
            {
                var pfad = Path.Combine(_ordner, "einstellungen.json");
                JsonObject dokument;
                // An unparsable user file is replaced instead of blocking the save. Other keys in
                // a readable file survive, since only the six ElvaVik keys are set.
                try { dokument = Lies(pfad) ?? new JsonObject(); } catch (JsonException) { dokument = new JsonObject(); }
                var stammdaten = dokument["ElvaVik"] as JsonObject ?? new JsonObject();
                // A null Parent means the section is new, either because it was absent or because
                // it was not an object, so it must be attached to the document.
                if (stammdaten.Parent is null) dokument["ElvaVik"] = stammdaten;
                stammdaten["RequirePin"] = stand.RequirePin;
                stammdaten["DiagnoseVorgabe"] = stand.Diagnose;
                stammdaten["AnfragenVonFremden"] = stand.AnfragenVonFremden;
                stammdaten["Geraetebild"] = stand.Geraetebild;
                stammdaten["Thema"] = stand.Thema;
                // A null Sprache is written as JSON null, which Lade treats as unset, keeping the
                // earlier layer's language.
                stammdaten["Sprache"] = stand.Sprache;
                Schreibe(pfad, dokument);
                Stand = stand;
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                Lade();
                return false;
            }
        }
    }

    private static JsonObject? Lies(string pfad)
    {
        if (!File.Exists(pfad)) return null;
        // Files over 64 KiB throw IOException, which Lade handles by falling back to the strict
        // settings.
        if (new FileInfo(pfad).Length > 65536) throw new IOException("Einstellungen zu groß");
        // Valid JSON that is not an object, such as an array, is rejected like malformed JSON.
        return JsonNode.Parse(File.ReadAllText(pfad)) as JsonObject ?? throw new JsonException();
    }

    internal static void Schreibe(string pfad, JsonObject wert)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        // A fresh GUID per write, together with CreateNew, keeps concurrent writers from sharing
        // one temporary file.
        var temp = pfad + "." + Guid.NewGuid().ToString("N") + ".neu";
        try
        {
            var optionen = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            // Outside Windows the file is created readable and writable by the owner only.
            if (!OperatingSystem.IsWindows()) optionen.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var datei = new FileStream(temp, optionen))
                JsonSerializer.Serialize(datei, wert);
            File.Move(temp, pfad, overwrite: true);
        }
        finally
        {
            // The temporary file still exists here only if serialising or the move failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
