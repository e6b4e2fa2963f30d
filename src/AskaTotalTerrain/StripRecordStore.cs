using System.Collections.Generic;
using System.IO;
using AskaTotalTerrain.Core;
using BepInEx;
using SandSailorStudio.Storage;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AskaTotalTerrain;

/// <summary>
/// Gate for the persisted strip store: one file per save, read once the session is known, and the
/// records whose strip no longer exists are removed once the settlements have had time to load.
///
/// <para>The file is rewritten on every add and whenever a pruning deleted a record, and never while
/// it could not be read. A line it cannot read is kept rather than deleted, so a newer build finds it
/// where this one wrote it.</para>
/// </summary>
internal static class StripRecordStore
{
    private const string Tag = "[TotalTerrain][records]";
    private const string Folder = "TotalTerrain";
    private const float RetrySeconds = 1f;
    /// <summary>The settlements and their structures load on their own after the world is visible, so the
    /// pruning waits this long after the file was read.</summary>
    private const float PruneDelaySeconds = 30f;
    private const float RestoreSeconds = 1f;
    private static readonly Dictionary<StripKey, StripRecord> Records = new();
    /// <summary>Lines the parser could not read. They are never loaded, so every save writes them back
    /// as they are.</summary>
    private static readonly List<string> Unreadable = new();
    private static readonly HashSet<string> LoggedErrors = new();
    private static StorageManager _storage;
    private static string _path;
    private static bool _readOnly;
    private static float _retryAt;
    /// <summary>-1 while nothing is scheduled; otherwise the pruning runs once wall-clock time reaches it.
    /// Measured against <c>unscaledTime</c> so a paused timescale does not hold the catch-up back.</summary>
    private static float _pruneAt = -1f;
    private static float _restoreAt;

    /// <summary>Null until the storage manager reports an active session; a record kept back then would
    /// belong to no file, so the session is read again every second until it appears.</summary>
    internal static string SessionId { get; private set; }

    /// <summary>True when the active save holds no unfinished earthwork at all.</summary>
    internal static bool IsEmpty => Records.Count == 0;

    /// <summary>Called on Awake: forgets the previous world's records and tries to read the current
    /// session's file.</summary>
    internal static void ResetForWorld()
    {
        Records.Clear();
        Unrestored.Clear();
        Unreadable.Clear();
        SessionId = null;
        _storage = null;
        _path = null;
        _readOnly = false;
        _retryAt = 0f;
        _pruneAt = -1f;
        _restoreAt = 0f;
        // The cached settlements and walked count belong to the previous world. Clearing them
        // makes the next world search its own settlements, so its first walk is not skipped by a
        // count that happens to match.
        _settlements = null;
        _walkedCount = -1;
        TryLoad();
    }

    /// <summary>Called once per frame from <see cref="TotalTerrainTool"/>: the session the file belongs
    /// to is not known at Awake, so the read is retried a second at a time until it is found. After that,
    /// templates are given back once a second until the pruning time is reached, and then the pruning
    /// runs once.</summary>
    internal static void Tick()
    {
        if (SessionId == null)
        {
            if (Time.unscaledTime >= _retryAt) TryLoad();
            return;
        }
        // Pruning is scheduled only when a session's file has been read, and cleared once it has
        // run. After that, neither template restoring nor pruning runs again until the next reset.
        if (_pruneAt < 0f) return;
        if (Time.unscaledTime < _pruneAt)
        {
            if (Time.unscaledTime < _restoreAt) return;
            // Restoring runs at most once every RestoreSeconds before the prune time, not every
            // frame.
            _restoreAt = Time.unscaledTime + RestoreSeconds;
            try { RestoreTemplates(walkAlways: false); }
            catch (System.Exception e) { LogError($"template restore threw={e.GetType().Name} msg={e.Message}"); }
            return;
        }
        // This is cleared before pruning, so a prune that throws is not retried on every frame.
        _pruneAt = -1f;
        try { Prune(); }
        catch (System.Exception e) { LogError($"prune threw={e.GetType().Name} msg={e.Message}"); }
    }

    internal static bool TryFind(StripKey key, out StripRecord record) => Records.TryGetValue(key, out record);

    /// <summary>Key for a strip being placed right now, bit-exact like the stored ones, so a mistake logged
    /// at placement names the record the file gets. False when the session is unknown or the spline has
    /// fewer than two points.</summary>
    internal static bool TryKeyOf(SSSGame.Network.NetworkStructureSplineLayoutState state, out StripKey key)
    {
        key = default;
        var n = state != null ? state.GetPointCount() : 0;
        // The key is made from the first and last points, so a spline needs at least two.
        if (SessionId == null || n < 2) return false;
        var first = state.GetPointPosition(0);
        var last = state.GetPointPosition(n - 1);
        key = StripKey.From(SessionId, first.x, first.y, first.z, last.x, last.y, last.z);
        return true;
    }

    /// <summary>Key for a Level, from its position: a level has no spline, so its position is its
    /// only identity. False when the session is unknown.</summary>
    internal static bool TryLevelKeyOf(SSSGame.Structure structure, out StripKey key)
    {
        key = default;
        if (SessionId == null || structure == null) return false;
        var position = structure.transform.position;
        // Only x and z enter the key, and they are used as both ends, so a Level keeps its key
        // whatever its height. For example, a Level at (10, 3, 20) keys as (10, 0, 20, 10, 0, 20).
        key = StripKey.From(SessionId, position.x, 0f, position.z, position.x, 0f, position.z);
        return true;
    }

    internal static void Add(StripKey key, StripRecord record)
    {
        Records[key] = record;
        Log($"added {StripLine.Format(key, record)}");
        Save();
    }

    private static void TryLoad()
    {
        // The next try is set before anything can fail, so a missing session or a throw still
        // waits a second.
        _retryAt = Time.unscaledTime + RetrySeconds;
        try
        {
            if (_storage == null) _storage = Object.FindObjectOfType<StorageManager>();
            var session = _storage != null ? _storage.ActiveSessionID : null;
            if (string.IsNullOrEmpty(session)) return;
            Load(session);
            _pruneAt = Time.unscaledTime + PruneDelaySeconds;
        }
        catch (System.Exception e) { LogError($"load threw={e.GetType().Name} msg={e.Message}"); }
    }

    private static void Load(string session)
    {
        // The session and path are set before the file is checked. A save with no file yet still
        // counts as loaded, and later adds write to this path.
        SessionId = session;
        _path = Path.Combine(Paths.ConfigPath, Folder, $"strips-{session}.txt");

        if (!File.Exists(_path)) return;
        string[] lines;
        try { lines = System.IO.File.ReadAllLines(_path); }
        catch (System.Exception e)
        {
            // Never rewritten by a save: a read failure does not say the file is bad, and the next
            // start-up may read it again.
            _readOnly = true;
            LogError($"{_path} cannot be read ({e.Message}); every strip in it strikes as a vanilla Path Maker and the file is left as it is");
            return;
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var (key, record) = StripLine.Parse(line);
                // A line keyed to another session is treated like an unparsable one, so it is kept
                // as it is and never loaded.
                if (key.SessionId != session) throw new System.FormatException($"the line belongs to session {key.SessionId}");
                Records[key] = record;
            }
            catch (System.FormatException e)
            {
                Unreadable.Add(line);
                LogError($"{_path} line {i + 1} is skipped and kept as it is: {e.Message}");
            }
        }

        // Every loaded record starts out unrestored until a walk finds its structure.
        Unrestored.UnionWith(Records.Keys);
        Log($"loaded {Records.Count} unfinished strips for session {session}");
    }

    /// <summary>Replaces the file with <see cref="Records"/> and the unreadable lines rather than a diff;
    /// the file is deleted when there is nothing left to write.</summary>
    private static void Save()
    {
        // Nothing is written before a session has given the path, nor after the file failed to
        // read.
        if (_readOnly || _path == null) return;
        try
        {
            if (Records.Count == 0 && Unreadable.Count == 0)
            {
                // File.Delete does not throw when the file is already absent.
                System.IO.File.Delete(_path);
                return;
            }
            var lines = new List<string>(Records.Count + Unreadable.Count);
            foreach (var pair in Records) lines.Add(StripLine.Format(pair.Key, pair.Value));
            lines.AddRange(Unreadable);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // Replaced from another path rather than overwritten: a crash mid-write must leave the
            // previous file, and its records, untouched.
            var temporary = _path + ".tmp";
            System.IO.File.WriteAllLines(temporary, lines);
            System.IO.File.Move(temporary, _path, true);
        }
        catch (System.Exception e) { LogError($"{_path} cannot be written: {e.Message}"); }
    }

    /// <summary>Keys with no template given back yet; drained by the catch-up pass.</summary>
    private static readonly HashSet<StripKey> Unrestored = new();

    /// <summary>The settlements are found once and every walk repeats from them rather than searching
    /// the scene again.</summary>
    private static SSSGame.Settlement[] _settlements;

    /// <summary>Structure count behind the last walk, or -1 when none has been seen: an unchanged count
    /// skips the walk unless the caller asks for it anyway.</summary>
    private static int _walkedCount = -1;

    /// <summary>Gives every loaded earthwork that a reload returned to its vanilla template the mod's
    /// template back. Runs while unrestored records remain, and walks only when the settlements report a
    /// changed number of structures unless <paramref name="walkAlways"/> is set.</summary>
    private static void RestoreTemplates(bool walkAlways)
    {
        if (Unrestored.Count == 0) return;
        // The settlements are searched again only while none have been found.
        if (_settlements == null || _settlements.Length == 0) _settlements = Object.FindObjectsOfType<SSSGame.Settlement>();
        var structures = 0;
        foreach (var settlement in _settlements)
        {
            var list = settlement != null ? settlement.GetStructures() : null;
            structures += list != null ? list.Count : 0;
        }
        // An unchanged structure count means nothing new has loaded since the last walk.
        if (!walkAlways && structures == _walkedCount) return;
        _walkedCount = structures;
        var restored = Walk(restore: true, out _);
        if (restored > 0) Log($"gave {restored} reloaded earthworks their own template back");
    }

    /// <summary>Walks the settlements' earthwork structures, restoring their templates when asked.
    /// Returns the number of structures a mod template was found for; <paramref name="keyed"/> counts the
    /// earthwork structures a key could be read from.</summary>
    private static int Walk(bool restore, out int keyed)
    {
        var found = 0;
        keyed = 0;
        foreach (var settlement in _settlements)
        {
            var list = settlement != null ? settlement.GetStructures() : null;
            for (var j = 0; list != null && j < list.Count; j++)
            {
                var structure = list[j];
                var template = structure != null ? structure.Template : null;
                if (template == null) continue;
                // Only the two saved-under ids are looked at. A structure already given a mod
                // template fails this test and is not walked again.
                if (template.id != EarthworkItems.PathMakerId && template.id != EarthworkItems.LevelFieldId) continue;
                if (!TryEarthworkKeyOf(structure, template, out var key)) continue;
                keyed++;
                // A structure without a record, or whose template is not its record's saved id,
                // gets null and keeps its template.
                var itemId = EarthworkItems.ReloadedItemId(template.id, Records.TryGetValue(key, out var stored) ? stored : (StripRecord?)null);
                if (itemId == null) continue;
                var replacement = EntryClone.CloneWithId(itemId.Value);
                if (replacement == null)
                {
                    LogError($"no entry carries item id {itemId.Value}, so its reloaded earthworks keep the vanilla template");
                    continue;
                }
                found++;
                if (!restore) continue;
                // The id and the template itself are both replaced, so the two agree.
                structure.TemplateID = replacement.id;
                structure._Template_k__BackingField = replacement;
                // Once every record is restored, RestoreTemplates returns at once.
                Unrestored.Remove(key);
            }
        }
        return found;
    }

    /// <summary>Whether this earthwork's structure carries a record's key: a wall by its model spline, a
    /// Level by its position.</summary>
    private static bool TryEarthworkKeyOf(SSSGame.Structure structure, SSSGame.StructureTemplate template, out StripKey key)
    {
        key = default;
        if (LevelEntry.IsOrReloaded(template)) return TryLevelKeyOf(structure, out key);
        // A non-Level template is keyed only when it is a mod strip entry or the Path Maker
        // itself.
        if (StripEntry.Of(template) == null && template.id != EarthworkItems.PathMakerId) return false;
        // Passing true includes inactive children, so the spline is found even when its layout
        // object is disabled.
        var layout = structure.GetComponentInChildren<SSSGame.StructureSplineLayout>(true);
        return layout != null && TryKeyOf(layout._SplineState_k__BackingField, out key);
    }

    /// <summary>Deletes every record whose strip has no structure in the loaded settlements, after giving
    /// the templates back over all of them. Levels that are found get their oval restored.</summary>
    private static void Prune()
    {
        if (Records.Count == 0) return;
        // walkAlways is set so this last pass is not skipped because the structure count did not
        // change.
        RestoreTemplates(walkAlways: true);
        var alive = new HashSet<StripKey>();
        var examined = 0;
        // The scene is searched again here instead of using the cache, in case settlements
        // appeared after the cache was filled.
        foreach (var settlement in Object.FindObjectsOfType<SSSGame.Settlement>())
        {
            var structures = settlement != null ? settlement.GetStructures() : null;
            for (var j = 0; structures != null && j < structures.Count; j++)
            {
                examined++;
                var structure = structures[j];
                var template = structure != null ? structure.Template : null;
                if (template == null) continue;
                if (TryEarthworkKeyOf(structure, template, out var key))
                {
                    alive.Add(key);
                    if (LevelEntry.IsOrReloaded(template)) LevelStrokes.RestoreOval(structure);
                }
            }
        }
        // Zero structures is read as nothing loaded yet, not as every strip gone.
        if (examined == 0)
        {
            // No settlement has loaded its structures: deleting now would empty the store for good.
            LogError("no settlement structure is loaded, so no record was checked against its strip");
            return;
        }
        var gone = new List<StripKey>();
        foreach (var key in Records.Keys) if (!alive.Contains(key)) gone.Add(key);
        // Nothing is written when every record is still alive.
        if (gone.Count == 0) return;
        foreach (var key in gone) Records.Remove(key);
        Log($"deleted {gone.Count} records whose strip is gone");
        Save();
    }

    private static void Log(string message) => Plugin.Log.LogInfo($"{Tag} {message}");

    private static void LogError(string message)
    {
        // Each distinct message is logged only once, so a failure that repeats every second or
        // frame does not flood the log.
        if (LoggedErrors.Add(message)) Plugin.Log.LogError($"{Tag} {message}");
    }
}
