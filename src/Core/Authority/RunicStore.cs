/*
 * Keeps an in-memory map from key to RunicRecord for the current world and reads or writes it as
 * indented JSON in the local worlds folder, in a file named after the world. Load has to run
 * first, because Save does nothing until Loaded is set. Unload empties the map and turns saving
 * off again. GetOrCreate and MarkDirty raise the dirty flag, so an unforced Save writes only after
 * a change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace CalneVio.Core.Authority
{
    /// <summary>
    /// The server's saved records, one JSON file per world beside the world's own save.
    /// </summary>
    internal static class RunicStore
    {
        private static Dictionary<string, RunicRecord> _records = new Dictionary<string, RunicRecord>();
        private static string _path;
        private static bool _dirty;

        internal static bool Loaded { get; private set; }

        internal static IEnumerable<KeyValuePair<string, RunicRecord>> All => _records;

        internal static void Load()
        {
            _path = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds_local",
                ZNet.instance.GetWorldName() + ".runic.json");
            _records = new Dictionary<string, RunicRecord>();
            if (File.Exists(_path))
            {
                try
                {
                    // A file holding JSON null gives a null map, so the map falls back to an empty
                    // one. A file that fails to parse leaves the empty map set above, and the next
                    // write replaces that file.
                    _records = JsonConvert.DeserializeObject<Dictionary<string, RunicRecord>>(File.ReadAllText(_path))
                               ?? new Dictionary<string, RunicRecord>();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Runic: could not read " + _path + ", starting with no records: " + e.Message);
                }
            }
            // Only loaded records go through Sanitise; a record made later by GetOrCreate starts
            // as a plain new RunicRecord.
            foreach (RunicRecord r in _records.Values) r.Sanitise();
            _dirty = false;
            Loaded = true;
        }

        /// <summary>Writes the records; unless forced, only when something changed.</summary>
        internal static void Save(bool force)
        {
            if (!Loaded || (!force && !_dirty)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // The data goes to a .new file first and is then moved over the old one, so a write
            // that fails part way leaves the last complete file in place.
            File.WriteAllText(_path + ".new", JsonConvert.SerializeObject(_records, Formatting.Indented));
            File.Move(_path + ".new", _path, true);
            _dirty = false;
        }

        internal static void Unload()
        {
            _records = new Dictionary<string, RunicRecord>();
            Loaded = false;
            _dirty = false;
        }

        internal static RunicRecord Get(string key)
        {
            // A null key gives null instead of reaching TryGetValue, which throws on a null key.
            return key != null && _records.TryGetValue(key, out RunicRecord r) ? r : null;
        }

        internal static RunicRecord GetOrCreate(string key, string name)
        {
            RunicRecord r = Get(key);
            if (r == null)
            {
                r = new RunicRecord();
                _records[key] = r;
                _dirty = true;
            }
            // A null or empty name keeps the stored name; a different name replaces it and marks
            // the store dirty.
            if (!string.IsNullOrEmpty(name) && r.Name != name) { r.Name = name; _dirty = true; }
            return r;
        }

        /// <summary>
        /// Code that edits a record's fields directly must call this, or an unforced Save will skip
        /// those edits.
        /// </summary>
        internal static void MarkDirty() => _dirty = true;
    }
}
