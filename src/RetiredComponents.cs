/*
 * Strips a retired Java agent from the game's launch settings and deletes its jar. CleanConfig
 * parses one ProjectZomboid64/32 JSON file, CleanObject walks the parsed tree and drops vmArgs
 * entries that IsDownloaderArgument matches, and Cleanup applies the results. Cleanup works in two
 * phases under one lock: it first gathers every pending edit and jar path across one or two root
 * folders, then writes the edits and deletes the jars. Malformed configuration raises IOException
 * instead of being rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
namespace ElvaLio
{
    public static class RetiredComponents
    {
        /// <summary>
        /// Serializes Cleanup calls within this process, so two runs cannot plan and write the same
        /// files at once.
        /// </summary>
        private static readonly object Gate = new object();
        private const string RetiredJar = "DratenorDownloaderAgent.jar";
        private sealed class Edit
        {
            public string Path;
            public string Original;
            public string Updated;
        }
        public static bool IsDownloaderArgument(string value)
        {
            if (value == null) return false;
            // Surrounding whitespace and quote characters are removed, so a quoted argument still
            // passes the prefix check.
            string s = value.Trim().Trim('"');
            if (!s.StartsWith("-javaagent:", StringComparison.OrdinalIgnoreCase)) return false;
            // Eleven is the length of "-javaagent:". Any "=options" suffix and the directory part
            // are removed, so "-javaagent:C:\x\DratenorDownloaderAgent.jar=a" gives the bare jar
            // name.
            string agent = s.Substring(11);
            int eq = agent.IndexOf('=');
            if (eq >= 0) agent = agent.Substring(0, eq);
            agent = agent.Trim().Trim('"').Replace('\\', '/');
            // The text after the last slash is the file name. With no slash, LastIndexOf gives -1
            // and -1 + 1 = 0, so the whole string is compared, ignoring case.
            return string.Equals(agent.Substring(agent.LastIndexOf('/') + 1), RetiredJar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true if any vmArgs array anywhere in the tree lost an entry. Dictionaries are
        /// filtered in place, arrays are only descended into, and other values return false.
        /// </summary>
        private static bool CleanObject(object value)
        {
            bool changed = false;
            Dictionary<string, object> d = value as Dictionary<string, object>;
            if (d != null)
            {
                // The keys are copied because d[key] is reassigned inside the loop, which would
                // otherwise break the dictionary's enumerator.
                foreach (string key in new List<string>(d.Keys))
                {
                    if (key == "vmArgs")
                    {
                        object[] list = d[key] as object[];
                        // A non-array vmArgs value, or a non-string element, aborts the whole run
                        // before any file is written.
                        if (list == null) throw new IOException("Invalid vmArgs in game configuration; downloader cleanup stopped.");
                        List<object> kept = new List<object>();
                        foreach (object item in list)
                        {
                            if (!(item is string)) throw new IOException("Invalid game JVM argument; downloader cleanup stopped.");
                            if (IsDownloaderArgument((string)item)) changed = true; else kept.Add(item);
                        }
                        // The array is replaced even when nothing was dropped. The changed flag
                        // alone decides whether the file is rewritten, and vmArgs contents are
                        // never recursed into.
                        d[key] = kept.ToArray();
                    }
                    else if (CleanObject(d[key])) changed = true;
                }
            }
            else
            {
                object[] list = value as object[];
                if (list != null) foreach (object item in list) if (CleanObject(item)) changed = true;
            }
            return changed;
        }

        public static string CleanConfig(string original)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // 2097152 is 2 × 1024 × 1024, the same cap Cleanup applies to file size.
            serializer.MaxJsonLength = 2097152;
            object parsed = serializer.DeserializeObject(original);
            if (!(parsed is Dictionary<string, object>)) throw new IOException("Invalid game configuration; downloader cleanup stopped.");
            // Unchanged input returns the original string, so Cleanup sees no difference and plans
            // no edit. A changed tree is reserialized compactly, so the file's original layout is
            // not kept.
            if (!CleanObject(parsed)) return original;
            return serializer.Serialize(parsed) + Environment.NewLine;
        }
        public static int Cleanup(string game, Action<string> log)
        {
            lock (Gate)
            {
                IncrementalMods.EnsureGameClosed(); game = IncrementalMods.ValidateAbsolutePath(game);
                List<string> roots = new List<string>(); roots.Add(game);
                string parent = Path.GetDirectoryName(game);
                // Example: a path ending in ...\ProjectZomboid\projectzomboid also scans
                // ...\ProjectZomboid, but only if that folder holds ProjectZomboid64.json.
                if (parent != null && string.Equals(Path.GetFileName(game), "projectzomboid", StringComparison.OrdinalIgnoreCase) && File.Exists(IncrementalMods.SafePath(parent, "ProjectZomboid64.json"))) roots.Add(parent);
                List<Edit> edits = new List<Edit>(); List<string> remove = new List<string>();
                foreach (string root in roots)
                {
                    foreach (string config in new string[] { "ProjectZomboid64.json", "ProjectZomboid32.json" })
                    {
                        string path = IncrementalMods.SafePath(root, config);
                        if (!File.Exists(path)) continue;
                        if (new FileInfo(path).Length > 2097152L) throw new IOException("Game configuration is unexpectedly large.");
                        string original = File.ReadAllText(path); string updated = CleanConfig(original); if (updated != original) { Edit e = new Edit(); e.Path = path; e.Original = original; e.Updated = updated; edits.Add(e); }
                    }
                    string agent = IncrementalMods.SafePath(root, RetiredJar); if (File.Exists(agent)) remove.Add(agent);
                }
                // Each edit rechecks that the file still matches what was read, then makes a
                // uniquely named backup without overwriting anything. It writes UTF-8 without a
                // BOM to a new temp file in the same folder, checks again, and swaps the file in
                // with File.Replace. The finally deletes a leftover temp file. A throw here leaves
                // earlier edits applied.
                foreach (Edit e in edits) { IncrementalMods.EnsureGameClosed(); IncrementalMods.ValidateAbsolutePath(e.Path); if (File.ReadAllText(e.Path) != e.Original) throw new IOException("Game configuration changed during cleanup. Open the launcher again to retry."); string backup = IncrementalMods.ValidateAbsolutePath(e.Path + ".before-downloader-removal-" + Guid.NewGuid().ToString("N") + ".bak"); File.Copy(e.Path, backup, false); string tmp = IncrementalMods.SafePath(Path.GetDirectoryName(e.Path), ".ct-retire-" + Guid.NewGuid().ToString("N") + ".tmp"); try { using (FileStream fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) using (StreamWriter w = new StreamWriter(fs, new UTF8Encoding(false))) w.Write(e.Updated); IncrementalMods.EnsureGameClosed(); IncrementalMods.ValidateAbsolutePath(e.Path); if (File.ReadAllText(e.Path) != e.Original) throw new IOException("Game configuration changed during cleanup. Please retry."); File.Replace(tmp, e.Path, null); } finally { if (File.Exists(tmp)) File.Delete(tmp); } }
                // Jars are deleted only after every config edit succeeded.
                foreach (string path in remove) { IncrementalMods.EnsureGameClosed(); IncrementalMods.ValidateAbsolutePath(path); File.Delete(path); }
                // The result is the number of rewritten files plus the number of deleted jars.
                int total = edits.Count + remove.Count; if (total > 0 && log != null) log("Removed the retired Workshop downloader and its startup settings."); return total;
            }
        }
    }
}
