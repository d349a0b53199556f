namespace ElvaVik.Console.Wpf;

using System.Text.Json;
using System.Collections.Concurrent;

/// <summary>
/// The host book: the bundled list of known ElvaVik devices plus those from the directory,
/// remembered per account with any name, group or order changes kept in a small file.
/// </summary>
public sealed class HostBook
{
    /// Pfad der vorigen Fassung, für die einmalige Übernahme. Der Test setzt einen eigenen.
    private static string _legacyOverride;
    static string LegacyPath => _legacyOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ElvaVik", "geraete.json");
    /// <summary>
    /// This replaces the fixed shared path, which all accounts otherwise read.
    /// </summary>
    internal static void OverrideLegacyPathForTests(string path) => _legacyOverride = path;
    private readonly string _storePath;
    public const string Standardgruppensymbol = "Sym.Gruppe";
    public const int HoechstensAngeheftet = 3;
    public string AccountKey { get; }
    readonly List<HostEntry> _entries = [];
    public IReadOnlyList<HostEntry> Entries => _entries;

    public HostBook(string accountKey)
    {
        AccountKey = accountKey;
        // Pro Konto eine eigene Liste. Bei der Umstellung auf Konten geht die geteilte einmal
        // an das erste Konto, das eine leere Liste hat.
        _storePath = AccountScope.FileFor(accountKey, "geraete.json");
        var stored = Load(_storePath);
        // The legacy list is taken over only while this account's own list is empty, and never for
        // "ohne-konto".
        if (stored.Count == 0 && accountKey != "ohne-konto") stored = TakeOverLegacy();

        var order = 0;
        foreach (var known in KnownHost.All)
        {
            // Directory entries are excluded here, so a directory entry sharing a bundled URL
            // never lends its name, group or order to the bundled entry.
            var existing = stored.FirstOrDefault(s => s.DirectoryId is null && !s.IsManual
                && string.Equals(s.Url, known.Url, StringComparison.OrdinalIgnoreCase));
            _entries.Add(new HostEntry
            {
                Url = known.Url,
                DefaultName = known.DisplayName,
                Note = known.Note,
                CustomName = existing?.CustomName,
                Gruppe = existing?.Gruppe,
                Favorit = existing?.Favorit ?? false,
                Order = existing?.Order ?? order,
            });
            order++;
        }
        // After the bundled hosts, only stored directory entries are added back. Other stored
        // entries are not re-added.
        foreach (var s in stored.Where(s => s.DirectoryId is not null))
        {
            _entries.Add(new HostEntry { Url = s.Url, DirectoryId = s.DirectoryId, ShortId = s.ShortId, DefaultName = s.DefaultName, Note = s.Note, CustomName = s.CustomName, Gruppe = s.Gruppe, Favorit = s.Favorit, Order = s.Order });
            order++;
        }
        LadeGruppen();
        LadeGruppensymbole();
        LadeAngeheftete();
        // Solange noch kein gemeinsamer Stand mit dem Profil vorliegt, wird die Reihenfolge neu durchnummeriert.
        Sort(LiesAbgeglicheneEintraege() is null);
    }

    /// <summary>
    /// Löst die Adresse von dem Eintrag, der sie trägt, sofern er nicht unter der genannten
    /// Kennung geführt wird. True, wenn ein Eintrag geändert wurde.
    /// </summary>
    public bool VergissAdresse(string adresse, string fremdeKennung)
    {
        if (string.IsNullOrWhiteSpace(adresse)) return false;
        // The entry listed under fremdeKennung is skipped so the device now holding the address
        // keeps it. Only the first match is cleared.
        int i = _entries.FindIndex(e => string.Equals(e.Url, adresse, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(e.ShortId, fremdeKennung, StringComparison.Ordinal));
        if (i < 0) return false;
        var entry = _entries[i].MitAdresse(string.Empty);
        // Reachability is cleared so a status measured at the old address is not shown.
        entry.Reachable = null;
        _entries[i] = entry;
        Save();
        return true;
    }

    /// <summary>Legt einen Verzeichniseintrag an oder bringt ihn auf den Stand des Verzeichnisses —
    /// Adresse, Name, Notiz und Kennung. True, wenn sich etwas änderte.</summary>
    public bool UpsertDirectoryEntry(string directoryId, string defaultName, string url, string note, string shortId = null)
    {
        int i = _entries.FindIndex(e => string.Equals(e.DirectoryId, directoryId, StringComparison.OrdinalIgnoreCase));
        if (i < 0)
        {
            _entries.Add(new HostEntry
            {
                Url = url, DirectoryId = directoryId, ShortId = shortId, DefaultName = defaultName, Note = note,
                // Nach hinten.
                Order = _entries.Count == 0 ? 0 : (int)Math.Min((long)int.MaxValue, _entries.Max(e => e.Order) + 1L),
            });
            Save();
            return true;
        }
        var entry = _entries[i];
        // Gaining a short ID for the first time counts as a change even when URL, name and note
        // match.
        bool ergaenztKennung = entry.ShortId is null && shortId is not null;
        entry.ShortId = shortId;
        if (!ergaenztKennung && string.Equals(entry.Url, url, StringComparison.OrdinalIgnoreCase) && entry.DefaultName == defaultName && entry.Note == note) return false;
        if (string.Equals(entry.Url, url, StringComparison.OrdinalIgnoreCase))
        {
            entry.DefaultName = defaultName;
            entry.Note = note;
            Save();
            return true;
        }
        // Gleiche Eintrag-ID, neue Adresse: der Eintrag wandert auf die neue Adresse.
        var newEntry = entry.MitAdresse(url);
        // These are set again on the result so the entry matches the directory whatever MitAdresse
        // carries over.
        newEntry.DirectoryId = directoryId;
        newEntry.ShortId = shortId;
        newEntry.DefaultName = defaultName;
        newEntry.Note = note;
        _entries[i] = newEntry;
        Save();
        return true;
    }

    /// Drops directory-managed entries the directory no longer knows — the device was removed there.
    /// Returns true when anything was removed (the caller reloads the panel).
    public bool PruneDirectoryEntries(IReadOnlyCollection<string> liveDirectoryIds)
    {
        // An empty collection removes every directory entry. Bundled entries have no directory ID
        // and are never touched.
        int removed = _entries.RemoveAll(e => e.DirectoryId is not null
            && !liveDirectoryIds.Contains(e.DirectoryId, StringComparer.OrdinalIgnoreCase));
        if (removed > 0) Save();
        return removed > 0;
    }

    public void Rename(HostEntry entry, string newName)
    {
        // Bearbeiten über eine ältere Listenansicht legt den Namen nicht neben dem alten Eintrag an.
        var ziel = Wiederfinden(entry) ?? entry;
        // A blank or whitespace name clears the custom name to null; any other name is trimmed.
        ziel.CustomName = string.IsNullOrWhiteSpace(newName) ? null : newName.Trim();
        Save();
    }

    /// <summary>
    /// Den gemeinten Eintrag in der Liste in ihrem jetzigen Zustand, oder null — zuerst über die
    /// Eintrag-ID, sonst über die Adresse.
    /// </summary>
    public HostEntry? Wiederfinden(HostEntry entry)
    {
        // The directory ID is tried first because the URL can change. The URL is the fallback for
        // entries without an ID.
        if (!string.IsNullOrWhiteSpace(entry.DirectoryId))
        {
            var nachId = _entries.FirstOrDefault(e => string.Equals(e.DirectoryId, entry.DirectoryId, StringComparison.Ordinal));
            if (nachId is not null) return nachId;
        }
        return _entries.FirstOrDefault(e => string.Equals(e.Url, entry.Url, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Übernimmt die Reihenfolge, die gerade sichtbar ist, in die Hauptliste; nicht sichtbare
    /// Einträge folgen dahinter. Die Plätze werden danach durchgehend neu vergeben.
    /// </summary>
    public void UebernimmReihenfolge(IReadOnlyList<HostEntry> sichtbar)
    {
        // Visible entries not in the list are dropped and duplicates collapse. Example: list
        // [A,B,C,D], visible [C,A] gives [C,A,B,D] with orders 0..3. Nothing is saved here.
        var neu = sichtbar.Where(_entries.Contains).Distinct().ToList();
        neu.AddRange(_entries.Where(e => !neu.Contains(e)));
        _entries.Clear();
        _entries.AddRange(neu);
        for (int i = 0; i < _entries.Count; i++) _entries[i].Order = i;
    }

    /// <summary>Einen eigenen Eintrag unmittelbar vor einen anderen setzen (Ziehen-und-Verschieben) — vorher wird die Reihenfolge sauber aus <see cref="HostEntry.Order"/> mitgeführt.</summary>
    public void SetzeVor(HostEntry entry, HostEntry ziel)
    {
        // Sorting first makes list positions match Order before indices are taken.
        Sort();
        int fromIndex = _entries.IndexOf(entry), toIndex = _entries.IndexOf(ziel);
        if (fromIndex < 0 || toIndex < 0 || fromIndex == toIndex) return;
        if (fromIndex < toIndex) toIndex--;
        _entries.RemoveAt(fromIndex);
        _entries.Insert(Math.Min(toIndex, _entries.Count), entry);
        for (int i = 0; i < _entries.Count; i++) _entries[i].Order = i;
        Save();
    }

    /// <summary>Move an entry up (-1) or down (+1).</summary>
    public void Move(HostEntry entry, int direction)
    {
        Sort();
        // Any direction whose target falls outside the list is ignored. Example: -1 on the first
        // entry does nothing.
        int i = _entries.IndexOf(entry), j = i + direction;
        if (i < 0 || j < 0 || j >= _entries.Count) return;
        _entries.RemoveAt(i);
        _entries.Insert(j, entry);
        for (int k = 0; k < _entries.Count; k++) _entries[k].Order = k;
        Save();
    }

    /// <summary>
    /// Drops a directory-managed entry for a device that has disappeared from the lobby (reset or
    /// retired). Manual entries belong to the user, so the host sweeps only what it owns.
    /// </summary>
    public void RemoveDirectoryEntry(string directoryId)
    {
        if (_entries.RemoveAll(e => string.Equals(e.DirectoryId, directoryId, StringComparison.OrdinalIgnoreCase)) > 0)
            Save();
    }

    /// <summary>
    /// What travels between the devices of one account. The URL is a routing hint, so entries
    /// are matched by directory ID, ours against theirs, never by position in the lists.
    /// </summary>
    public sealed class SyncedEntry
    {
        public string DirectoryId { get; set; }
        public string Url { get; set; } = string.Empty;
        public string CustomName { get; set; }
        /// <summary>
        /// A profile entry without an order sorts last.
        /// </summary>
        public int Order { get; set; } = int.MaxValue;
        public bool IsManual { get; set; }
        public string DefaultName { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public string Gruppe { get; set; }
        public bool Favorit { get; set; }
    }

    public List<SyncedEntry> ExportForSync() => _entries.Select(e => new SyncedEntry
    {
        Url = e.Url, DirectoryId = e.DirectoryId, CustomName = e.CustomName, Order = e.Order,
        IsManual = e.IsManual, DefaultName = e.DefaultName, Note = e.Note, Gruppe = e.Gruppe, Favorit = e.Favorit,
    }).ToList();

    /// <summary>
    /// Applies the devices' names, order, groups and favourites from the other side. Merge, not
    /// replace: the local URL stands. Entries known on one side only stay where they are.
    /// Returns true when something changed.
    /// </summary>
    public bool ApplyFromSync(IReadOnlyList<SyncedEntry> incoming, bool profilKenntGruppenaustritt = false)
    {
        bool changed = false;
        bool behieltEigenes = false;
        // Drei Stände: der eigene, der ferne und der beim letzten Abgleich gemeinsame
        // (geraete-abgeglichen.json im Konto-Ordner). Hat sich nur eine Seite geändert, trägt sie;
        // haben sich beide geändert, gewinnt dieses Gerät.
        var abgeglichen = LiesAbgeglicheneEintraege();
        var gesehen = new List<SyncedEntry>();
        foreach (var remote in incoming)
        {
            var mine = remote.DirectoryId is not null
                ? _entries.FirstOrDefault(e => string.Equals(e.DirectoryId, remote.DirectoryId, StringComparison.OrdinalIgnoreCase))
                : _entries.FirstOrDefault(e => e.DirectoryId is null && string.Equals(e.Url, remote.Url, StringComparison.OrdinalIgnoreCase));
            // Entries known only remotely are neither added nor recorded. The base therefore
            // covers only entries both sides hold.
            if (mine is null) continue;
            gesehen.Add(remote);
            HostBook.SyncedEntry? basis = null;
            bool hatBasis = abgeglichen is not null && abgeglichen.TryGetValue(AbgleichsSchluessel(remote), out basis);
            string name = Dreiweg(mine.CustomName, remote.CustomName, hatBasis, basis?.CustomName, StringComparer.Ordinal, ref behieltEigenes);
            if (!string.Equals(mine.CustomName, name, StringComparison.Ordinal)) { mine.CustomName = name; changed = true; }
            int order = Dreiweg(mine.Order, remote.Order, hatBasis, basis?.Order ?? 0, EqualityComparer<int>.Default, ref behieltEigenes);
            if (mine.Order != order) { mine.Order = order; changed = true; }
            // A null remote group is ambiguous. It counts as leaving the group only when the
            // caller says the profile carries group exits; otherwise the local group stays
            // untouched.
            bool remoteKenntGruppe = remote.Gruppe is not null || profilKenntGruppenaustritt;
            string gruppeVorschlag = remoteKenntGruppe ? remote.Gruppe : mine.Gruppe;
            string gruppe = remoteKenntGruppe
                ? Dreiweg(mine.Gruppe, gruppeVorschlag, hatBasis, basis?.Gruppe, HostEntry.GruppenVergleich, ref behieltEigenes)
                : mine.Gruppe;
            if (!HostEntry.GruppenVergleich.Equals(mine.Gruppe, gruppe)) { mine.Gruppe = gruppe; changed = true; }
            bool favorit = Dreiweg(mine.Favorit, remote.Favorit, hatBasis, basis?.Favorit ?? false, EqualityComparer<bool>.Default, ref behieltEigenes);
            if (mine.Favorit != favorit) { mine.Favorit = favorit; changed = true; }
        }
        if (changed) { Sort(); Save(); }
        // The base is rewritten after every apply, even when nothing changed, and it records the
        // remote values. A local value kept against them therefore still differs from the base
        // next time, and keeps winning until the profile is updated.
        MerkeAbgleich(gesehen);
        LetzterAbgleichBehieltEigenes = behieltEigenes;
        return changed;
    }

    public bool LetzterAbgleichBehieltEigenes { get; private set; }

    /// <summary>Drei Stände: die beiden abgelesenen und die beim letzten Ausgleich gemeinsamen.
    /// Ändert nur eine Seite, trägt sie; ändern sich beide, gewinnt <c>lokal</c>, und
    /// <paramref name="lokalGewinnt"/> geht hoch, damit das Profil beim nächsten Anlauf auf
    /// denselben Stand zieht. Ohne gemeinsamen Stand gilt der ferne.</summary>
    internal static T Dreiweg<T>(T lokal, T fern, bool hatBasis, T basis, IEqualityComparer<T> gleich, ref bool lokalGewinnt)
    {
        // Three-way rule. If there is no base, or this side still holds the base value, the remote
        // value is taken. Otherwise this side's value is kept, and the flag goes up only when it
        // differs from the remote value. Example: local "C", remote "B", base "A" gives "C" and
        // raises the flag; local "A", remote "B", base "A" gives "B". Both sides changing to the
        // same value gives no flag.
        if (!hatBasis || gleich.Equals(lokal, basis)) return fern;
        if (!gleich.Equals(lokal, fern)) lokalGewinnt = true;
        return lokal;
    }

    private string AbgeglicheneEintraegePfad => AccountScope.FileFor(AccountKey, "geraete-abgeglichen.json");

    /// <summary>Der Schlüssel, über den ein Eintrag in beiden Seiten als derselbe gilt: die
    /// Kennung, die die Adresse überdauert, sonst die Adresse selbst.</summary>
    private static string AbgleichsSchluessel(SyncedEntry e) => !string.IsNullOrWhiteSpace(e.DirectoryId)
        ? "id:" + e.DirectoryId.ToLowerInvariant() : "url:" + e.Url.ToLowerInvariant();

    /// <summary>Der letzte gemeinsame Stand — null, solange noch keiner vorliegt.</summary>
    private Dictionary<string, SyncedEntry>? LiesAbgeglicheneEintraege()
    {
        try
        {
            // A missing or unreadable base returns null, which is treated as no base, so the
            // remote side wins everywhere.
            if (!File.Exists(AbgeglicheneEintraegePfad)) return null;
            var alt = JsonSerializer.Deserialize<List<SyncedEntry>>(File.ReadAllText(AbgeglicheneEintraegePfad));
            if (alt is null) return null;
            var nach = new Dictionary<string, SyncedEntry>(StringComparer.Ordinal);
            // Keys carry an "id:" or "url:" prefix so an ID and a URL with the same text never
            // collide. They are lowercased to match the case-insensitive lookups. With duplicate
            // keys, the last one wins.
            foreach (var e in alt) nach[AbgleichsSchluessel(e)] = e;
            return nach;
        }
        catch { return null; }
    }

    /// <summary>Schreibt den Stand fest, der gerade als gemeinsamer gilt.</summary>
    public void MerkeAbgleich(IReadOnlyList<SyncedEntry> stand)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AbgeglicheneEintraegePfad)!);
            File.WriteAllText(AbgeglicheneEintraegePfad, JsonSerializer.Serialize(stand, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>Sort by the custom order, then name. With <paramref name="neuNummerieren"/> the
    /// order alone decides and is then restated contiguously (indices 0..n-1).</summary>
    void Sort(bool neuNummerieren = false)
    {
        // OrderBy is stable, so when renumbering, equal orders keep their list order. Example:
        // orders [0,0,5] become 0,1,2.
        System.Linq.IOrderedEnumerable<HostEntry> reihenfolge = _entries.OrderBy(e => e.Order);
        if (!neuNummerieren) reihenfolge = reihenfolge.ThenBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase);
        var sorted = reihenfolge.ToList();
        _entries.Clear();
        _entries.AddRange(sorted);
        if (neuNummerieren) for (int i = 0; i < _entries.Count; i++) _entries[i].Order = i;
    }

    static List<HostEntry> Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return [];
            // A missing or unreadable file gives an empty list, which lets the constructor try the
            // legacy takeover.
            return JsonSerializer.Deserialize<List<HostEntry>>(File.ReadAllText(path)) ?? [];
        }
        catch { return []; }
    }

    /// <summary>
    /// Übernimmt einmalig die geteilte Liste, davon nur die Einträge aus dem Verzeichnis, und
    /// benennt die alte Datei um.
    /// </summary>
    static List<HostEntry> TakeOverLegacy()
    {
        try
        {
            if (!File.Exists(LegacyPath)) return [];
            // Only directory entries are taken over from the shared list.
            var alt = Load(LegacyPath).Where(e => e.DirectoryId is not null).ToList();
            // The rename makes the takeover happen once. overwrite lets an earlier ".alt" be
            // replaced. If the move fails, nothing is taken over and the file stays for the next
            // load.
            File.Move(LegacyPath, LegacyPath + ".alt", overwrite: true);
            return alt;
        }
        catch { return []; }
    }

    internal void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
            // Write errors are swallowed; memory then stays ahead of the file until the next
            // successful save.
            File.WriteAllText(_storePath, JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    List<string> _angelegteGruppen = [];

    Dictionary<string, string> _gruppensymbole = new(HostEntry.GruppenVergleich);

    List<string> _angeheftete = [];

    private string GruppenPfad => AccountScope.FileFor(AccountKey, "gruppen.json");

    private string GruppensymbolePfad => AccountScope.FileFor(AccountKey, "gruppensymbole.json");

    /// <summary>Das Symbol einer Gruppe; ohne gemerktes der allgemeine.</summary>
    public string GruppenSymbol(string? name)
    {
        var sauber = HostEntry.NormalisiereGruppe(name);
        // A stored symbol that is no longer known falls back to the default.
        return sauber is not null && _gruppensymbole.TryGetValue(sauber, out var s) && Gruppensymbole.Bekannt(s)
            ? s
            : Standardgruppensymbol;
    }

    /// <summary>Das Symbol einer Gruppe merken. Ein unbekanntes oder leeres
    /// <paramref name="symbol"/> setzt auf den Standard zurück. <c>true</c>,
    /// wenn sich etwas änderte.</summary>
    public bool SetzeGruppenSymbol(string? name, string? symbol)
    {
        var sauber = HostEntry.NormalisiereGruppe(name);
        if (sauber is null) return false;
        var bisher = GruppenSymbol(sauber);
        string neu = Gruppensymbole.Bekannt(symbol) ? symbol! : Standardgruppensymbol;
        // The comparison is against the effective symbol, so setting the default on a group
        // without one is no change.
        if (string.Equals(bisher, neu, StringComparison.Ordinal)) return false;
        // The default is never stored; removing the key keeps the map to non-default symbols only.
        if (string.Equals(neu, Standardgruppensymbol, StringComparison.Ordinal))
            _gruppensymbole.Remove(sauber);
        else
            _gruppensymbole[sauber] = neu;
        SpeichereGruppensymbole();
        return true;
    }

    /// <summary>Alle gemerkten Symbole, um sie mit dem Profil abzugleichen.</summary>
    public Dictionary<string, string> GruppensymboleFuerProfil()
        => new(_gruppensymbole, HostEntry.GruppenVergleich);

    /// <summary>Die Symbole vom Profil übernehmen — mit demselben Dreiweg-Abgleich wie bei den
    /// Namen, gegen den beim letzten Abgleich gemerkten Stand. Gibt true, wenn sich etwas änderte.</summary>
    public bool GruppensymboleAusProfil(Dictionary<string, string> vomProfil)
    {
        if (vomProfil is null) return false;
        var wunsch = new Dictionary<string, string>(HostEntry.GruppenVergleich);
        foreach (var (roh, wert) in vomProfil)
        {
            var schluessel = HostEntry.NormalisiereGruppe(roh);
            if (schluessel is not null && Gruppensymbole.Bekannt(wert)) wunsch[schluessel] = wert;
        }
        // The base is read only when its file exists; otherwise null selects the profile-wins
        // mode.
        var basis = File.Exists(AbgeglicheneGruppensymbolePfad) ? LiesAbgeglicheneGruppensymbole() : null;
        var neu = GruppensymboleZusammenfuehren(_gruppensymbole, wunsch, basis, out bool eigenesBleibt);
        // This ORs into a flag that GruppenAusProfil assigns outright. Run the group merge first
        // so both results are kept.
        LetzterGruppenabgleichBehieltEigenes |= eigenesBleibt;
        bool geaendert = neu.Count != _gruppensymbole.Count ||
            neu.Any(p => !_gruppensymbole.TryGetValue(p.Key, out var alt) || !string.Equals(alt, p.Value, StringComparison.Ordinal));
        if (geaendert)
        {
            _gruppensymbole.Clear();
            foreach (var (name, symbol) in neu) _gruppensymbole[name] = symbol;
        }
        // The filtered profile symbols become the new base even when nothing changed.
        SchreibeAbgeglicheneGruppensymbole(wunsch);
        if (geaendert) SpeichereGruppensymbole();
        return geaendert;
    }

    private string AbgeglicheneGruppensymbolePfad => AccountScope.FileFor(AccountKey, "gruppensymbole-abgeglichen.json");

    private Dictionary<string, string> LiesAbgeglicheneGruppensymbole()
    {
        try
        {
            if (!File.Exists(AbgeglicheneGruppensymbolePfad))
                return new Dictionary<string, string>(HostEntry.GruppenVergleich);
            var d = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(AbgeglicheneGruppensymbolePfad));
            return d is null ? new Dictionary<string, string>(HostEntry.GruppenVergleich)
                             : new Dictionary<string, string>(d, HostEntry.GruppenVergleich);
        }
        catch { return new Dictionary<string, string>(HostEntry.GruppenVergleich); }
    }

    private void SchreibeAbgeglicheneGruppensymbole(Dictionary<string, string> symbole)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AbgeglicheneGruppensymbolePfad)!);
            File.WriteAllText(AbgeglicheneGruppensymbolePfad, JsonSerializer.Serialize(symbole, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    void LadeGruppensymbole()
    {
        try
        {
            if (!File.Exists(GruppensymbolePfad)) return;
            var d = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(GruppensymbolePfad));
            if (d is null) return;
            _gruppensymbole = new Dictionary<string, string>(HostEntry.GruppenVergleich);
            foreach (var (name, symbol) in d)
            {
                var sauber = HostEntry.NormalisiereGruppe(name);
                if (sauber is not null && Gruppensymbole.Bekannt(symbol)) _gruppensymbole[sauber] = symbol;
            }
        }
        catch { _gruppensymbole = new Dictionary<string, string>(HostEntry.GruppenVergleich); }
    }

    void SpeichereGruppensymbole()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GruppensymbolePfad)!);
            File.WriteAllText(GruppensymbolePfad, JsonSerializer.Serialize(_gruppensymbole, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>Die Gruppen, in die ein Eintrag einsortiert werden kann: Angelegte und die, in
    /// denen schon Eintraege liegen.</summary>
    public IReadOnlyList<string> AlleGruppen => [.. _angelegteGruppen
        .Concat(_entries.Select(e => e.Gruppe).Where(g => g is not null).Select(g => g!))
        .Distinct(HostEntry.GruppenVergleich).OrderBy(g => g, StringComparer.CurrentCulture)];

    /// <summary>Legt die Gruppe an, ohne einen Eintrag hineinlegen zu muessen. Gibt false, wenn es sie schon gibt.</summary>
    public bool GruppeAnlegen(string? name)
    {
        var sauber = HostEntry.NormalisiereGruppe(name);
        if (sauber is null) return false;
        // A group that exists only through an entry already counts as existing.
        if (AlleGruppen.Contains(sauber, HostEntry.GruppenVergleich)) return false;
        _angelegteGruppen.Add(sauber);
        SpeichereGruppen();
        return true;
    }

    /// <summary>
    /// Vergisst eine angelegte Gruppe samt Anheftung und Symbol. Gibt false, wenn
    /// die Gruppe nicht angelegt ist.
    /// </summary>
    public bool GruppeVergessen(string? name)
    {
        var sauber = HostEntry.NormalisiereGruppe(name);
        if (sauber is null) return false;
        // The pin is released before the check, so a group that is only in use by entries is
        // unpinned even though false is returned.
        GruppeLoesen(sauber);
        if (_angelegteGruppen.RemoveAll(g => HostEntry.GruppenVergleich.Equals(g, sauber)) == 0) return false;
        if (_gruppensymbole.Remove(sauber)) SpeichereGruppensymbole();
        SpeichereGruppen();
        return true;
    }

    /// <summary>
    /// Benennt eine angelegte Gruppe um; Anheftung und Symbol wandern mit.
    /// <c>false</c>, wenn die alte nicht angelegt ist oder einer der Namen
    /// kein gültiger ist.
    /// </summary>
    public bool GruppeUmbenennen(string? alt, string? neu)
    {
        var vorher = HostEntry.NormalisiereGruppe(alt);
        var nach = HostEntry.NormalisiereGruppe(neu);
        if (vorher is null || nach is null) return false;
        // The pin is renamed before the check that the group is created, so it moves even when
        // false is returned.
        AnheftungUmbenennen(vorher, nach);
        int i = _angelegteGruppen.FindIndex(g => HostEntry.GruppenVergleich.Equals(g, vorher));
        if (i < 0) return false;
        _angelegteGruppen.RemoveAt(i);
        // A new name that already exists, created or in use by an entry, is not added a second
        // time.
        if (!AlleGruppen.Contains(nach, HostEntry.GruppenVergleich)) _angelegteGruppen.Add(nach);
        // The symbol moves over and replaces any symbol the new name had.
        if (_gruppensymbole.Remove(vorher, out var s)) { _gruppensymbole[nach] = s; SpeichereGruppensymbole(); }
        SpeichereGruppen();
        return true;
    }

    /// <summary>
    /// Übernimmt die Gruppenliste des Profils im Dreiweg-Abgleich mit dem beim letzten Abgleich
    /// gemerkten Stand. Gibt true, wenn sich etwas änderte.
    /// </summary>
    public bool GruppenAusProfil(IReadOnlyList<string> vomProfil)
    {
        if (vomProfil is null) return false;
        var vomProfilNorm = vomProfil.Select(HostEntry.NormalisiereGruppe).Where(g => g is not null).Select(g => g!).Distinct(HostEntry.GruppenVergleich).ToList();
        var neu = GruppenZusammenfuehren(_angelegteGruppen, vomProfilNorm, LiesAbgeglicheneGruppen(), out var bleibt);
        LetzterGruppenabgleichBehieltEigenes = bleibt;
        // The profile list becomes the new base before comparing, whatever the outcome.
        SchreibeAbgeglicheneGruppen(vomProfilNorm);
        // The comparison goes by index, so a reordered list also counts as a change.
        if (neu.Count == _angelegteGruppen.Count && !neu.Where((g, i) => !HostEntry.GruppenVergleich.Equals(g, _angelegteGruppen[i])).Any()) return false;
        _angelegteGruppen = neu;
        SpeichereGruppen();
        return true;
    }

    private string AbgeglicheneGruppenPfad => AccountScope.FileFor(AccountKey, "gruppen-abgeglichen.json");

    private List<string> LiesAbgeglicheneGruppen()
    {
        try
        {
            if (!File.Exists(AbgeglicheneGruppenPfad)) return [];
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(AbgeglicheneGruppenPfad)) ?? [];
        }
        catch { return []; }
    }

    private void SchreibeAbgeglicheneGruppen(IReadOnlyList<string> gruppen)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AbgeglicheneGruppenPfad)!);
            File.WriteAllText(AbgeglicheneGruppenPfad, JsonSerializer.Serialize(gruppen, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    internal static List<string> GruppenZusammenfuehren(IReadOnlyList<string> hier, IReadOnlyList<string> imProfil,
        IReadOnlyList<string> beimLetztenAbgleich)
        => GruppenZusammenfuehren(hier, imProfil, beimLetztenAbgleich, out _);

    /// <summary><paramref name="eigenesBleibt"/> meldet, ob hier etwas behalten oder entfernt wurde,
    /// das das Profil anders führt — das Profil muss dann nachgezogen werden.</summary>
    internal static List<string> GruppenZusammenfuehren(IReadOnlyList<string> hier, IReadOnlyList<string> imProfil,
        IReadOnlyList<string> beimLetztenAbgleich, out bool eigenesBleibt)
    {
        // Example: here [A,B], profile [B,C,D], base [A,C] gives [B,D] with the flag up. A was
        // removed in the profile, C was removed here, B is shared and D is new in the profile.
        var neu = new List<string>();
        eigenesBleibt = false;
        foreach (var g in hier)
        {
            bool imProfilDa = imProfil.Contains(g, HostEntry.GruppenVergleich);
            bool imLetztenProfilDa = beimLetztenAbgleich.Contains(g, HostEntry.GruppenVergleich);
            // Im Profil seit dem letzten Abgleich entfernt: hier auch weg.
            if (!imProfilDa && imLetztenProfilDa) continue;
            // Hier neu angelegt und noch nicht im Profil: bleibt.
            if (!imProfilDa) eigenesBleibt = true;
            neu.Add(g);
        }
        foreach (var g in imProfil)
        {
            if (neu.Contains(g, HostEntry.GruppenVergleich)) continue;
            // Hier seit dem letzten Abgleich entfernt: bleibt weg, das Profil zieht nach.
            if (beimLetztenAbgleich.Contains(g, HostEntry.GruppenVergleich)) eigenesBleibt = true;
            else neu.Add(g);
        }
        return neu;
    }

    /// <summary>Führt die Symbole beider Seiten zusammen. Ohne gemerkten Stand trägt das Profil und
    /// nur hier Bekanntes bleibt; mit gemerktem Stand entscheidet <see cref="Dreiweg"/> je Gruppe.</summary>
    internal static Dictionary<string, string> GruppensymboleZusammenfuehren(
        IReadOnlyDictionary<string, string> hier, IReadOnlyDictionary<string, string> imProfil,
        IReadOnlyDictionary<string, string>? basis, out bool eigenesBleibt)
    {
        var neu = new Dictionary<string, string>(HostEntry.GruppenVergleich);
        eigenesBleibt = false;
        var alleSchluessel = hier.Keys.Concat(imProfil.Keys).Concat(basis?.Keys ?? Array.Empty<string>());
        foreach (var gruppe in alleSchluessel.Distinct(HostEntry.GruppenVergleich))
        {
            var amHier = hier.GetValueOrDefault(gruppe);
            var amProfil = imProfil.GetValueOrDefault(gruppe);
            string ergebnis;
            // With no stored base, the profile's symbol wins. A symbol known only here is kept and
            // raises the flag.
            if (basis is null)
            {
                ergebnis = amProfil ?? amHier;
                if (amProfil is null && amHier is not null) eigenesBleibt = true;
            }
            else
            {
                // A null value means no symbol, so a removal passes through like any change.
                // Example: here "X", profile null, base "X" drops the symbol.
                var amBasis = basis.GetValueOrDefault(gruppe);
                bool lokalGewinnt = false;
                ergebnis = Dreiweg(amHier, amProfil, true, amBasis, StringComparer.Ordinal, ref lokalGewinnt);
                eigenesBleibt |= lokalGewinnt;
            }
            if (ergebnis is not null) neu[gruppe] = ergebnis;
        }
        return neu;
    }

    public bool LetzterGruppenabgleichBehieltEigenes { get; private set; }

    private string AngeheftetePfad => AccountScope.FileFor(AccountKey, "angeheftete-gruppen.json");

    /// <summary>Die angehefteten Gruppen, die es noch gibt — höchstens <see cref="HoechstensAngeheftet"/>.</summary>
    public IReadOnlyList<string> AngehefteteGruppen
    {
        get
        {
            var vorhanden = AlleGruppen;
            // Pins whose group is gone are skipped, and the spelling from AlleGruppen is returned.
            // At most HoechstensAngeheftet are returned. The stored list is left unchanged.
            return [.. _angeheftete
                .Select(g => vorhanden.FirstOrDefault(v => HostEntry.GruppenVergleich.Equals(v, g)))
                .Where(g => g is not null).Select(g => g!)
                .Take(HoechstensAngeheftet)];
        }
    }

    public bool IstAngeheftet(string? name)
    {
        var sauber = HostEntry.NormalisiereGruppe(name);
        return sauber is not null && AngehefteteGruppen.Contains(sauber, HostEntry.GruppenVergleich);
    }

    /// <summary>Heftet eine bekannte Gruppe an, solange noch Platz ist.</summary>
    public Anheftergebnis GruppeAnheften(string? name)
    {
        var sauber = HostEntry.NormalisiereGruppe(name);
        if (sauber is null || !AlleGruppen.Contains(sauber, HostEntry.GruppenVergleich)) return Anheftergebnis.Unbekannt;
        var bisher = AngehefteteGruppen;
        if (bisher.Contains(sauber, HostEntry.GruppenVergleich)) return Anheftergebnis.SchonAngeheftet;
        if (bisher.Count >= HoechstensAngeheftet) return Anheftergebnis.Voll;
        // Rebuilding from the filtered view also drops stale pins on write.
        _angeheftete = [.. bisher, sauber];
        SpeichereAngeheftete();
        return Anheftergebnis.Angeheftet;
    }

    /// <summary>Löst die Anheftung einer Gruppe. Gibt false, wenn sie nicht angeheftet war.</summary>
    public bool GruppeLoesen(string? name)
    {
        var sauber = HostEntry.NormalisiereGruppe(name);
        if (sauber is null) return false;
        if (_angeheftete.RemoveAll(g => HostEntry.GruppenVergleich.Equals(g, sauber)) == 0) return false;
        SpeichereAngeheftete();
        return true;
    }

    void AnheftungUmbenennen(string alt, string neu)
    {
        // A rename that differs only by GruppenVergleich just replaces the spelling.
        int i = _angeheftete.FindIndex(g => HostEntry.GruppenVergleich.Equals(g, alt));
        if (i < 0) return;
        // Ist der neue Name schon angeheftet, fällt die alte Anheftung weg.
        if (!HostEntry.GruppenVergleich.Equals(alt, neu) && _angeheftete.Any(g => HostEntry.GruppenVergleich.Equals(g, neu)))
            _angeheftete.RemoveAt(i);
        else
            _angeheftete[i] = neu;
        SpeichereAngeheftete();
    }

    private void LadeAngeheftete()
    {
        try
        {
            if (!File.Exists(AngeheftetePfad)) return;
            var a = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(AngeheftetePfad));
            if (a is null) return;
            // On load, names are normalised and duplicates dropped. A missing or null file leaves
            // the list as it is; a parse error empties it.
            _angeheftete = a.Select(HostEntry.NormalisiereGruppe).Where(g => g is not null).Select(g => g!).Distinct(HostEntry.GruppenVergleich).ToList();
        }
        catch { _angeheftete = []; }
    }

    void SpeichereAngeheftete()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AngeheftetePfad)!);
            File.WriteAllText(AngeheftetePfad, JsonSerializer.Serialize(_angeheftete, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>Die angelegten Gruppen, um sie ins Profil zu schreiben.</summary>
    public List<string> GruppenFuerProfil() => _angelegteGruppen.ToList();

    /// <summary>
    /// Merkt Gruppenliste und Symbole als gemeinsamen Stand, nachdem sie ins Profil
    /// geschrieben wurden — sonst hält der nächste <c>GruppenAusProfil</c> sie für Änderungen.
    /// </summary>
    public void MerkeGruppenabgleich(IReadOnlyList<string> gruppen, IReadOnlyDictionary<string, string> symbole)
    {
        if (gruppen is not null) SchreibeAbgeglicheneGruppen(gruppen);
        if (symbole is not null)
            SchreibeAbgeglicheneGruppensymbole(new Dictionary<string, string>(symbole, HostEntry.GruppenVergleich));
    }

    void LadeGruppen()
    {
        try
        {
            if (!File.Exists(GruppenPfad)) return;
            var a = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(GruppenPfad));
            if (a is null) return;
            // Same rules as for the pins: normalised and deduplicated, unchanged when missing,
            // empty after a parse error.
            _angelegteGruppen = a.Select(HostEntry.NormalisiereGruppe).Where(g => g is not null).Select(g => g!).Distinct(HostEntry.GruppenVergleich).ToList();
        }
        catch { _angelegteGruppen = []; }
    }

    void SpeichereGruppen()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GruppenPfad)!);
            File.WriteAllText(GruppenPfad, JsonSerializer.Serialize(_angelegteGruppen, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public enum Anheftergebnis
    {
        Angeheftet = 0,
        SchonAngeheftet = 1,
        Voll = 2,
        Unbekannt = 3,
    }
}
