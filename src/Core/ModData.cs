/*
 * Holds the world's mod data as an ordinal string-to-string map that the server owns and saves and
 * that clients mirror. Set validates the key and value, then either applies them on the server or
 * forwards them from a client as a request. ServerApply updates the map, marks it dirty,
 * broadcasts the change and publishes an event. Clients fill the mirror from a full snapshot first
 * and only then accept deltas. On the server, LoadForWorld must run before anything is applied,
 * and SaveIfServer writes the whole map through a temporary file with a backup rotation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValheimDynasty.Core
{
    // The per-world key/value store. Only the server reads and writes the file;
    // clients hold a mirror kept up to date by the net layer.
    //
    // File format (little-endian):
    //   "DVYN" | schema (int) | entry count (int)
    //   repeat: key (string) | value (string)
    // Strings are .NET BinaryWriter strings (7-bit length + UTF8).
    // Writes go to <file>.tmp and replace the file; the previous good file is
    // kept as <file>.bak, and a corrupt main file falls back to the backup.
    internal static class ModData
    {
        public const int SchemaVersion = 1;
        /// <summary>
        /// Written first in every file and checked on read; a mismatch makes the read fail, which
        /// sends LoadForWorld to the backup.
        /// </summary>
        private const uint Magic = 0x4E595644; // "DVYN"

        /// <summary>
        /// Ordinal comparison, so keys match character for character with no culture or case
        /// folding; Keys sorts the same way.
        /// </summary>
        private static readonly Dictionary<string, string> Values =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Non-null exactly while data for a world is held. The server sets it in LoadForWorld and
        /// clients set it from the snapshot.
        /// </summary>
        public static string LoadedWorld { get; private set; }
        public static bool IsLoaded => LoadedWorld != null;
        public static bool IsDirty { get; private set; }
        public static DateTime LastSaveUtc { get; private set; }
        public static string LastSaveReason { get; private set; }

        public static int Count => Values.Count;

        public static bool TryGet(string key, out string value) => Values.TryGetValue(key, out value);
        public static string Get(string key, string fallback = null)
            => Values.TryGetValue(key, out var v) ? v : fallback;
        /// <summary>
        /// A missing key and a non-integer value both give the fallback: "12" returns 12, while
        /// "twelve" returns the fallback.
        /// </summary>
        public static int GetInt(string key, int fallback = 0)
            => int.TryParse(Get(key), out var v) ? v : fallback;
        public static List<string> Keys()
        {
            // Returns a sorted copy, so a caller can iterate it while the store changes.
            var keys = new List<string>(Values.Keys);
            keys.Sort(StringComparer.Ordinal);
            return keys;
        }

        // ---------------------------------------------------------------
        // Access (the server applies directly; clients send a request)
        // ---------------------------------------------------------------

        public static void Set(string key, string value)
        {
            // Checked on both sides before routing, so a bad key or an over-long value throws here
            // instead of being sent or stored.
            if (!ValidKey(key))
                throw new ArgumentException("Key must be 1-128 characters with no control characters.", nameof(key));
            if (value != null && value.Length > 65536)
                throw new ArgumentException("Value too long (max 65536 characters).", nameof(value));
            // A null value means removal. On a client the local mirror is not changed here; it
            // changes only through ClientApplyDelta or a snapshot.
            if (GameApi.IsServer) ServerApply(key, value);
            else Net.NetSync.RequestSet(key, value);
        }

        public static void Remove(string key) => Set(key, null);

        // ---------------------------------------------------------------
        // Applying (server) / client mirror (net layer)
        // ---------------------------------------------------------------

        internal static bool ServerApply(string key, string value)   // false when not the server, no world is loaded or the key is malformed
        {
            if (!GameApi.IsServer || !IsLoaded) return false;
            if (!ValidKey(key)) return false;

            bool changed;
            // Removing a missing key or writing an equal value counts as unchanged. Either returns
            // true without a broadcast, an event or setting the dirty flag.
            if (value == null) changed = Values.Remove(key);
            else
            {
                changed = !Values.TryGetValue(key, out var old) || old != value;
                Values[key] = value;
            }
            if (!changed) return true;

            IsDirty = true;
            Net.NetSync.BroadcastDelta(key, value);
            EventBus.Publish(new ModDataChangedEvent(key, value == null));
            return true;
        }

        internal static void ClientApplySnapshot(Dictionary<string, string> snapshot, string world)
        {
            if (GameApi.IsServer) return;
            Values.Clear();
            foreach (var kv in snapshot) Values[kv.Key] = kv.Value;
            // Without a world name the store is labelled "(server)". Either way LoadedWorld
            // becomes non-null, which lets ClientApplyDelta start applying.
            LoadedWorld = world ?? "(server)";
            EventBus.Publish(new WorldDataLoadedEvent(LoadedWorld));
        }

        internal static void ClientApplyDelta(string key, string value)
        {
            // Deltas that arrive before the first snapshot are dropped; the snapshot replaces the
            // whole mirror anyway.
            if (GameApi.IsServer || !IsLoaded) return;
            if (value == null) Values.Remove(key);
            else Values[key] = value;
            EventBus.Publish(new ModDataChangedEvent(key, value == null));
        }

        /// <summary>
        /// Independent copy, so it can be sent while the live map keeps changing.
        /// </summary>
        internal static Dictionary<string, string> SnapshotCopy()
            => new Dictionary<string, string>(Values, StringComparer.Ordinal);

        // ---------------------------------------------------------------
        // World load / save (server)
        // ---------------------------------------------------------------

        internal static void LoadForWorld(string world)
        {
            Values.Clear();
            IsDirty = false;
            // Set before reading, so IsLoaded is true as soon as the world is chosen, even when no
            // file exists yet.
            LoadedWorld = world;

            string path = PathFor(world);
            string backup = path + ".bak";
            // A missing main file counts as success and leaves the store empty. Only a failed read
            // tries the backup, which is cleared first to drop entries the failed read had already
            // added.
            if (!TryReadFile(path))
            {
                if (File.Exists(backup))
                {
                    DynastyPlugin.Log.LogWarning(
                        "Living World data for '" + world + "' was unreadable; restoring from backup.");
                    Values.Clear();
                    TryReadFile(backup);
                    IsDirty = true;   // force a clean rewrite
                }
            }
            DynastyPlugin.Log.LogInfo(string.Format(
                "Living World data loaded for world '{0}' ({1} entries).", world, Values.Count));
            EventBus.Publish(new WorldDataLoadedEvent(world));
        }

        internal static void Unload()
        {
            if (!IsLoaded) return;
            Values.Clear();
            LoadedWorld = null;
            IsDirty = false;
            EventBus.Publish(new WorldDataUnloadedEvent());
        }

        public static void SaveIfServer(string reason)
        {
            if (!IsLoaded || !GameApi.IsServer) return;
            // Clients and unloaded states skip saving; the write runs through Safe.Run under the
            // label ModData.Save.
            Safe.Run("ModData.Save", () => WriteFile(reason));
        }

        private static bool TryReadFile(string path)
        {
            if (!File.Exists(path)) return true;   // nothing to read is not a failure
            try
            {
                using (var stream = File.OpenRead(path))
                using (var reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    uint magic = reader.ReadUInt32();
                    if (magic != Magic)
                        throw new InvalidDataException("Not a Dynasty data file.");
                    int schema = reader.ReadInt32();
                    // A newer schema only logs a warning; the entries are still read in the
                    // current layout.
                    if (schema > SchemaVersion)
                        DynastyPlugin.Log.LogWarning(string.Format(
                            "World data was saved by a newer Dynasty (schema {0}). Keeping all data; update the mod.", schema));
                    int count = reader.ReadInt32();
                    // Bounds the loop, so a damaged count fails fast instead of driving an
                    // enormous read.
                    if (count < 0 || count > 1_000_000)
                        throw new InvalidDataException("Corrupt entry count.");
                    for (int i = 0; i < count; i++)
                    {
                        string key = reader.ReadString();
                        string value = reader.ReadString();
                        Values[key] = value;
                    }
                    // Migrate only logs and sets the dirty flag, so the next save rewrites the
                    // file under the current schema number.
                    if (schema < SchemaVersion) Migrate(schema);
                }
                return true;
            }
            catch (Exception e)
            {
                Safe.Report("ModData.Read " + path, e);
                return false;
            }
        }

        private static void WriteFile(string reason)
        {
            string path = PathFor(LoadedWorld);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            string backup = path + ".bak";

            // The whole file is written to the temporary path first, and Flush(true) asks the OS
            // to commit it to disk before any rename touches the existing files.
            using (var stream = File.Create(tmp))
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(Magic);
                writer.Write(SchemaVersion);
                writer.Write(Values.Count);
                foreach (var kv in Values)
                {
                    writer.Write(kv.Key);
                    writer.Write(kv.Value ?? string.Empty);
                }
                writer.Flush();
                stream.Flush(true);
            }

            // Rotation: the old backup is deleted, the current file becomes the backup, then the
            // temporary file takes the main name, so the previous good file remains as the backup.
            if (File.Exists(path))
            {
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(path, backup);
            }
            File.Move(tmp, path);

            // Cleared only after both moves succeed, so a write that throws leaves the data marked
            // dirty.
            IsDirty = false;
            LastSaveUtc = DateTime.UtcNow;
            LastSaveReason = reason;
        }

        private static void Migrate(int fromSchema)
        {
            DynastyPlugin.Log.LogInfo(string.Format(
                "Migrating Dynasty world data from schema {0} to {1}.", fromSchema, SchemaVersion));
            IsDirty = true;
        }

        private static string PathFor(string world)
        {
            return Path.Combine(Folders.Root, "worlds", SafeFileName(world) + ".vdd");
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with an underscore, so "a/b"
        /// becomes "a_b", and turns a null or empty name into "unnamed". Names that differ only in
        /// such characters share one file.
        /// </summary>
        private static string SafeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "unnamed";
            var sb = new StringBuilder(name.Length);
            var invalid = Path.GetInvalidFileNameChars();
            foreach (char c in name)
                sb.Append(Array.IndexOf(invalid, c) < 0 ? c : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Allows 1 to 128 characters with no control characters. Set throws on a failing key,
        /// while ServerApply returns false.
        /// </summary>
        internal static bool ValidKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length > 128) return false;
            foreach (char c in key)
                if (char.IsControl(c)) return false;
            return true;
        }
    }
}
