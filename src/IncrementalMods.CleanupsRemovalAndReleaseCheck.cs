/*
 * Cleans up the game's mods tree, removes installed mod files, and checks signed release metadata.
 * CleanupsSkipped compares a stored receipt of the mods tree against the disk. The receipt holds a
 * key built from the two record files, folder write times, mod.info stamps and a top-level
 * listing. If everything matches, the leftover checks are skipped; otherwise they run and a fresh
 * receipt is written. RemoveMods works from the installation record or, failing that, a verified
 * manifest, and deletes only files whose size and SHA-256 still match, while holding the update
 * lock file. Release checks verify an RSA signature before reading the payload, then bound its
 * fields, lifetime and issue order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ElvaLio
{
    public static partial class IncrementalMods
    {
        // Removes empty version folders of owned mods. A version folder that is newer than the
        // newest loadable one and has no mod.info of its own would hide its mod, so it is moved
        // aside. Returns the number of folders handled.
        private static int RemoveEmptyVersionFoldersProgress(string root, HashSet<string> owned, Action<string> log, Action progress) {
            string mods = SafePath(root, "mods");
            if (!Directory.Exists(mods)) return 0;
            // With no set passed in, ownership comes from the installation record, leaving out
            // items that Steam serves.
            if (owned == null) owned = OwnedPaths(root, mods);
            HashSet<string> tops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only mod folders whose name is the first segment of an owned path are examined;
            // everything else under mods is left alone.
            foreach (string path in owned) tops.Add(TopFolder(path));
            int removed = 0;
            foreach (string modDir in Directory.GetDirectories(mods)) {
                if (progress != null) progress();
                if (!tops.Contains(Path.GetFileName(modDir))) continue;
                // A linked mod folder is skipped, so the walk never reaches content outside the
                // mods tree through it.
                if ((File.GetAttributes(modDir) & FileAttributes.ReparsePoint) != 0) continue;
                List<string> versions = new List<string>();
                foreach (string version in Directory.GetDirectories(modDir)) {
                    // Only names made of dot-separated digits count as version folders, such as
                    // "41" or "42.13.1"; "common" or "media" never match.
                    if (Regex.IsMatch(Path.GetFileName(version), "^\\d+(\\.\\d+)*$") && (File.GetAttributes(version) & FileAttributes.ReparsePoint) == 0) versions.Add(version);
                }
                // The highest version that has its own mod.info, or null when none does. Example:
                // 41 with mod.info and 42 without gives 41.
                Version newestLoadable = null;
                foreach (string version in versions) {
                    if (File.Exists(Path.Combine(version, "mod.info"))) {
                        Version v = FolderVersion(version);
                        if (newestLoadable == null || v > newestLoadable) newestLoadable = v;
                    }
                }
                // A mod that loads from its common folder has no version folder hidden behind
                // a newer one.
                bool rootLoads = File.Exists(Path.Combine(modDir, "common", "mod.info"));
                // Each version folder is handled on its own; an IO or access error skips only that
                // folder and the loop goes on.
                foreach (string version in versions) {
                    try {
                        bool empty = true;
                        // Stops at the first file found at any depth, so "empty" means no files at
                        // all, even if empty subfolders remain.
                        foreach (string ignored in Directory.EnumerateFiles(version, "*", SearchOption.AllDirectories)) {
                            if (progress != null) progress();
                            empty = false;
                            break;
                        }
                        bool linked = false;
                        // Every subfolder is visited; a single reparse point anywhere below leaves
                        // the whole version folder untouched, neither deleted nor moved.
                        foreach (string folder in Directory.EnumerateDirectories(version, "*", SearchOption.AllDirectories)) {
                            if (progress != null) progress();
                            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) linked = true;
                        }
                        if (linked) continue;
                        // Example: newest loadable is 41, folder 42 holds files but no mod.info,
                        // and common has no mod.info, so 42 is shadowed. An empty folder is never
                        // shadowed; it takes the delete branch.
                        bool shadowed = !empty && newestLoadable != null && !rootLoads && FolderVersion(version) > newestLoadable
                            && !File.Exists(Path.Combine(version, "mod.info"));
                        // A version folder that still holds files of the installation record is
                        // not a leftover.
                        if (shadowed) {
                            if (owned == null) owned = OwnedPaths(root, mods);
                            // Owned paths are relative to mods with forward slashes, so
                            // "SomeMod/42/media/a.lua" matches the prefix "SomeMod/42/".
                            string versionBase = Path.GetFileName(modDir) + "/" + Path.GetFileName(version) + "/";
                            foreach (string path in owned) {
                                if (path.StartsWith(versionBase, StringComparison.OrdinalIgnoreCase)) { shadowed = false; break; }
                            }
                        }
                        // Folders with files that are not shadowed, or that the record still owns,
                        // stay where they are.
                        if (!empty && !shadowed) continue;
                        // The game is checked again right before each delete or move, not just
                        // once per sweep.
                        EnsureGameClosed();
                        if (empty) {
                            // A recursive delete is needed because an "empty" folder may still
                            // contain empty subfolders.
                            Directory.Delete(version, true);
                        } else {
                            // The preserve slot is unique, so keeping a shadowed version's data
                            // never overwrites an earlier preservation.
                            string backup = SafePath(SafePath(root, ".valtario-preserved-" + Guid.NewGuid().ToString("N")), Path.GetFileName(modDir) + "/" + Path.GetFileName(version));
                            // Directory.Move needs the parent to exist and the target to be
                            // absent; the fresh GUID slot keeps the target absent.
                            Directory.CreateDirectory(Path.GetDirectoryName(backup));
                            Directory.Move(version, backup);
                        }
                        // The count covers both deleted empty folders and moved shadowed ones.
                        removed++;
                        log("Removed a leftover version folder that hid its mod: " + Path.GetFileName(modDir) + "\\" + Path.GetFileName(version) + (empty ? " (empty)" : " (kept in .valtario-preserved)"));
                    } catch (IOException) {
                    } catch (UnauthorizedAccessException) {
                    }
                }
            }
            return removed;
        }

        // Invariant facts of a stored file: length and the version-neutral last-write time. Read-only
        // comparisons elsewhere must never use File.GetLastWriteTime's local-kind value (DateTimeKind
        // Local) directly or call DateTime.ToString() with no format and no culture: both are
        // documented as environment-sensitive, and the receipt is stored and read back on the same
        // machine yet must still round-trip to the exact same wire string no matter what culture or
        // short-date format the environment is in.
        private static string FileStamp(string path) {
            // A missing file gives "-", which never equals a real stamp, so adding or deleting the
            // file changes the result.
            if (!File.Exists(path)) return "-";
            FileInfo fi = new FileInfo(path);
            // Example: a 2048-byte file gives "2048:" followed by its UTC write time in ticks,
            // both written with invariant digits.
            return fi.Length.ToString(CultureInfo.InvariantCulture) + ":" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        // The two records are part of the key.
        private static string ModsTreeKey(string root) {
            // The "v1" prefix makes a receipt in any other format mismatch. Touching either record
            // file changes its size or time stamp and therefore invalidates the whole receipt.
            return "v1\t" + FileStamp(SafePath(root, ".valtario-installed.json")) + "\t" + FileStamp(SafePath(root, SteamServedFile));
        }

        /// <summary>
        /// Folders get a trailing "/" and a mod.info lying directly in mods is listed too. The
        /// ordinal sort makes the string independent of enumeration order, so "a", "B" and mod.info
        /// always give "B/|a/|mod.info".
        /// </summary>
        private static string TopEntries(string mods) {
            List<string> tops = new List<string>();
            foreach (string top in Directory.GetDirectories(mods)) tops.Add(Path.GetFileName(top) + "/");
            if (File.Exists(Path.Combine(mods, "mod.info"))) tops.Add("mod.info");
            tops.Sort(StringComparer.Ordinal);
            return string.Join("|", tops.ToArray());
        }

        /// <summary>
        /// Walks the tree depth-first with a stack. It emits the key line, one T line for the mods
        /// folder itself, a D line with write-time ticks for every subfolder, and an M line for
        /// every folder holding a mod.info. A folder's write time changes when an entry directly
        /// inside it is added, removed or renamed, which is how new subfolders show up.
        /// </summary>
        private static List<string> ModsTreeLines(string root, Action progress = null) {
            string mods = SafePath(root, "mods");
            List<string> lines = new List<string>();
            // The key is read before the entries.
            lines.Add(ModsTreeKey(root));
            if (!Directory.Exists(mods)) return lines;
            Stack<string> pending = new Stack<string>();
            pending.Push(mods);
            while (pending.Count > 0) {
                if (progress != null) progress();
                string current = pending.Pop();
                DirectoryInfo info = new DirectoryInfo(current);
                // A linked folder aborts the walk; RecordModsTreeProgress catches this and drops
                // the receipt, so a tree with links is re-checked on every run.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("linked folder under mods");
                // For mods itself this is "", otherwise a forward-slash path such as "SomeMod/42".
                string rel = current.Length > mods.Length ? current.Substring(mods.Length).TrimStart('\\', '/').Replace('\\', '/') : "";
                // The T line keeps an empty middle field so that every line has the three
                // tab-separated fields that ModsTreeUnchanged requires.
                if (rel.Length == 0) lines.Add("T\t\t" + TopEntries(mods));
                else lines.Add("D\t" + rel + "\t" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture));
                foreach (DirectoryInfo child in info.EnumerateDirectories()) pending.Push(child.FullName);
                string mod = Path.Combine(current, "mod.info");
                // A mod.info in the mods folder itself gets an M line with an empty path, which
                // ModsTreeUnchanged resolves back to mods.
                if (File.Exists(mod)) lines.Add("M\t" + rel + "\t" + FileStamp(mod));
            }
            return lines;
        }

        // Call only while holding the launcher's single-operation lock.
        public static void RecordModsTree(string root) {
            RecordModsTreeProgress(root, null);
        }

        private static void RecordModsTreeProgress(string root, Action progress) {
            string file = SafePath(root, ModsTreeFile);
            try {
                List<string> lines = ModsTreeLines(root, progress);
                // The receipt is written under a unique temporary name, so a reader sees either
                // the old receipt or the complete new one, never a half-written file.
                string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // UTF-8 without a byte-order mark, matching the strict decoder that
                // ModsTreeUnchanged reads with.
                File.WriteAllLines(temp, lines.ToArray(), new UTF8Encoding(false));
                // The key was read before the entries: if the tree or the records changed while
                // being summed, the stored key no longer matches and this walk's receipt is not
                // written at all, so a later sweep re-walks instead of trusting a stale commitment.
                if (ModsTreeKey(root) != lines[0]) { File.Delete(temp); ForgetModsTree(root); return; }
                // File.Replace needs an existing destination, so a first receipt is moved into
                // place instead.
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
            } catch (IOException) {
                // On any failure the old receipt is removed too, so the next check cannot skip
                // based on it.
                ForgetModsTree(root);
            } catch (UnauthorizedAccessException) {
                ForgetModsTree(root);
            }
        }

        /// <summary>
        /// Deletion is best effort: IO and access errors are swallowed and the receipt stays in
        /// place.
        /// </summary>
        public static void ForgetModsTree(string root) {
            try {
                string file = SafePath(root, ModsTreeFile);
                if (File.Exists(file)) File.Delete(file);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }

        public static bool ModsTreeUnchanged(string root) {
            try {
                string file = SafePath(root, ModsTreeFile);
                if (!File.Exists(file)) return false;
                // The decoder throws on invalid UTF-8, and the catch-all below turns that into
                // "changed".
                string[] lines = File.ReadAllLines(file, new UTF8Encoding(false, true));
                // A key line alone happens when mods did not exist at recording time; such a
                // receipt never allows a skip.
                if (lines.Length < 2) return false;
                // The key is recomputed now, so any change to either record file fails the check
                // before the tree is looked at.
                if (lines[0] != ModsTreeKey(root)) return false;
                string mods = SafePath(root, "mods");
                for (int i = 1; i < lines.Length; i++) {
                    string[] line = lines[i].Split('\t');
                    if (line.Length != 3) return false;
                    string path = line[1].Length == 0 ? mods : SafePath(mods, line[1]);
                    if (line[0] == "D") {
                        if (!Directory.Exists(path)) return false;
                        DirectoryInfo info = new DirectoryInfo(path);
                        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                        if (info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) != line[2]) return false;
                    } else if (line[0] == "M") {
                        // If mod.info is gone, FileStamp returns "-", which never matches a stored
                        // stamp.
                        if (FileStamp(Path.Combine(path, "mod.info")) != line[2]) return false;
                    } else if (line[0] == "T") {
                        // The T line catches top-level folders or a stray mod.info that were added
                        // or removed.
                        if (line[1].Length > 0 || !Directory.Exists(mods) || TopEntries(mods) != line[2]) return false;
                    } else {
                        return false;
                    }
                }
                // True only when every stored line still matches; new deeper folders surface
                // through their parent's D time.
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the checks were skipped. The receipt is recorded after the cleanups,
        /// so it describes the tree as they left it.
        /// </summary>
        public static bool CleanupsSkipped(string root, Action<string> log) {
            if (ModsTreeUnchanged(root)) {
                log("Mods folder unchanged since the last check: stray mod.info and version folder checks skipped.");
                return true;
            }
            MoveStrayModInfos(root, null, log);
            RemoveEmptyVersionFolders(root, null, log);
            RecordModsTree(root);
            return false;
        }

        /// <summary>
        /// Parses up to three numeric parts and ignores the rest. Example: "42.13" gives 42.13.0,
        /// and "42" gives 42.0.0. Callers pass only names that match the digit pattern.
        /// </summary>
        private static Version FolderVersion(string folder) {
            string name = Path.GetFileName(folder);
            string[] parts = name.Split('.');
            int major = int.Parse(parts[0]);
            int minor = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            int build = parts.Length > 2 ? int.Parse(parts[2]) : 0;
            return new Version(major, minor, build);
        }

        private static HashSet<string> OwnedPaths(string root, string mods) {
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string manifest = SafePath(root, ".valtario-installed.json");
            try {
                // A Steam-activated record owns nothing under mods (see Parse); only a
                // pre-activation record still describes real files there.
                SteamServedRecord served = ReadSteamOwnership(root);
                // Entry paths from the record are collected for every item whose id is not in the
                // Steam ownership record.
                if (File.Exists(manifest)) foreach (Item item in Parse(ReadManifestFile(manifest), mods).items) if (served == null || !served.items.ContainsKey(item.id)) foreach (Entry e in item.files) paths.Add(e.path);
            } catch (Exception) { paths.Clear(); }
            return paths;
        }

        // The id= values of a mod.info file.
        private static List<string> ModInfoIds(string file) {
            List<string> ids = new List<string>();
            try {
                foreach (string line in File.ReadAllLines(file)) {
                    if (line.StartsWith("id=")) ids.Add(line.Substring(3).Trim().TrimStart('\\'));
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
            return ids;
        }

        // Quarantines managed-mod files that the selected release neither provides nor accepts. Other
        // mods' folders, including manual-port mods, are never top-level Valtario-owned paths, so
        // this preserves non-Valtario content in the shared mods tree.
        private static void QuarantineExtras(string root, string mods, HashSet<string> wanted, Action<string> log) {
            // Overload with no folders skipped and no progress callback.
            QuarantineExtras(root, mods, wanted, null, log);
        }

        private static void QuarantineExtras(string root, string mods, HashSet<string> wanted, HashSet<string> skipTops, Action<string> log) {
            QuarantineExtras(root, mods, wanted, skipTops, log, null);
        }

        private static void QuarantineExtras(string root, string mods, HashSet<string> wanted, HashSet<string> skipTops, Action<string> log, Action progress) {
            HashSet<string> tops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in wanted) {
                // Each wanted path must contain a '/'; the part before it names the top folder
                // whose files are compared against the wanted set.
                tops.Add(path.Substring(0, path.IndexOf('/')));
            }
            List<string> extras = new List<string>();
            foreach (string top in tops) {
                // Top folders in skipTops are left out of the comparison entirely.
                if (skipTops != null && skipTops.Contains(top)) continue;
                foreach (string path in ManagedFiles(mods, top, progress)) {
                    if (progress != null) progress();
                    if (!wanted.Contains(path)) {
                        if (ChunkSync.StagingLeftover(Path.GetFileName(path))) {
                            // Drafts and siphoned shards from an interrupted run: nothing can still
                            // be writing them, so they are deleted outright, never preserved.
                            File.Delete(SafePath(mods, path));
                        } else {
                            // Everything else that is not wanted is moved into one backup folder
                            // below rather than deleted.
                            extras.Add(path);
                        }
                    }
                }
            }
            // When nothing is extra, no backup folder is created.
            if (extras.Count == 0) return;
            // The UTC time stamp plus a GUID gives each run its own backup folder.
            string backup = SafePath(root, ".valtario-backups/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(backup);
            int longNames = 0;
            foreach (string path in extras) {
                if (progress != null) progress();
                string target;
                try {
                    target = SafePath(backup, path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                } catch (PathTooLongException) {
                    // A path too long for the backup folder is stored under a number; the real
                    // name is recorded beside it.
                    target = SafePath(backup, "long/" + (++longNames).ToString(CultureInfo.InvariantCulture) + ".bin");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.AppendAllText(SafePath(backup, "long-names.txt"), longNames.ToString() + " = " + path + "\r\n");
                }
                // Each file keeps its relative path inside the backup folder unless it took the
                // numbered fallback.
                File.Move(SafePath(mods, path), target);
            }
            log("Preserved " + extras.Count.ToString(CultureInfo.InvariantCulture) + " obsolete or extra managed-mod files in " + backup);
        }

        private static bool HasModEntries(string root) {
            string mods = SafePath(root, "mods");
            if (!Directory.Exists(mods)) return false;
            // Returns true at the first file or folder found, without listing the rest.
            foreach (string ignored in Directory.EnumerateFileSystemEntries(mods)) return true;
            return false;
        }

        /// <summary>
        /// Returns null both when no record exists and when it cannot be parsed; only the
        /// unreadable case is logged.
        /// </summary>
        private static Pack ReadRecord(string root, Action<string> log) {
            string manifest = SafePath(root, ".valtario-installed.json");
            if (!File.Exists(manifest)) return null;
            try { return Parse(ReadManifestFile(manifest), Path.Combine(root, "mods")); }
            catch (Exception) {
                log("The previous installation record cannot be read. Existing files will be checked against the signed release.");
                return null;
            }
        }

        public static InstallationKind InspectInstallation(string root) {
            // A native Workshop receipt counts as managed without reading the installation record.
            if (File.Exists(SafePath(root, ".valtario-native-workshop.json"))) return InstallationKind.Managed;
            try {
                string manifestPath = SafePath(root, ".valtario-installed.json");
                if (!File.Exists(manifestPath)) return InstallationKind.Missing;
                // A record that lists no mods, or whose mod folders are missing, needs verification.
                HashSet<string> tops = TopFolders(ReadReceiptBytes(manifestPath));
                if (tops.Count == 0) return InstallationKind.NeedsVerification;
                // Steam-served mods live outside the manifest, so their absence is healthy.
                SteamServedRecord served = ReadSteamServed(root);
                // Example: the record lists A and B, and Steam serves B; then only folder A has to
                // exist for Managed.
                if (served != null) foreach (SteamServed s in served.items.Values) foreach (string t in s.tops) tops.Remove(t);
                string modsDir = Path.Combine(root, "mods");
                foreach (string top in tops) {
                    // Any listed top folder missing from mods makes the installation need
                    // verification.
                    if (!Directory.Exists(SafePath(modsDir, top))) return InstallationKind.NeedsVerification;
                }
                return InstallationKind.Managed;
            } catch {
                // Any failure while reading or parsing counts as needing verification rather than
                // missing.
                return InstallationKind.NeedsVerification;
            }
        }

        /// <summary>
        /// Progress updates are dropped; only log messages reach the caller.
        /// </summary>
        public static void Uninstall(string root, Action<string> log) { RemoveMods(root, delegate(string s, int p) { }, log); }

        private static void RemoveNativeReceipt(string root) {
            foreach (string file in new[] { ".valtario-native-workshop.json", ".valtario-native-manifest.json" }) {
                string path = SafePath(root, file);
                if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>
        /// Decides the removal source while holding the lock file: a readable record is used
        /// directly, a native Workshop receipt removes only the receipts, and an empty mods folder
        /// needs nothing. Otherwise the lock is released and the verified manifest becomes the
        /// list.
        /// </summary>
        public static RemovalResult RemoveMods(string root, Action<string, int> status, Action<string> log) {
            EnsureGameClosed();
            ValidateAbsolutePath(root);
            if (!Directory.Exists(root)) return new RemovalResult();
            // FileShare.None means a second opener of the lock file fails while this block holds
            // it.
            using (FileStream locked = new FileStream(SafePath(root, ".valtario-update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                Pack current = ReadRecord(root, log);
                if (current != null) { RemovalResult matched = RemoveMatchingFiles(root, current, false, status, log); RemoveNativeReceipt(root); return matched; }
                if (File.Exists(SafePath(root, ".valtario-native-workshop.json"))) { RemoveNativeReceipt(root); status("Launcher records removed. Steam Workshop mods were kept.", 100); return new RemovalResult(); }
                if (!HasModEntries(root)) return new RemovalResult();
            }

            RemovalResult result = null;
            WithVerifiedManifest(root, status, delegate(string manifest) {
                // The record is read again under the lock, since it may have appeared meanwhile.
                // Only when it is still absent is the manifest used, and that case is flagged as
                // discovered.
                using (FileStream locked = new FileStream(SafePath(root, ".valtario-update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { Pack recorded = ReadRecord(root, log); result = RemoveMatchingFiles(root, recorded ?? Parse(manifest, Path.Combine(root, "mods")), recorded == null, status, log); }
            });
            return result;
        }

        /// <summary>
        /// Runs in phases with fixed progress bands. Checking paths fills 0–20 percent and folder
        /// safety fills 20–30. Verifying and deleting fills 30–98, pruning reports 98 and saving
        /// reports 99.
        /// </summary>
        private static RemovalResult RemoveMatchingFiles(string root, Pack pack, bool discovered, Action<string, int> status, Action<string> log) {
            EnsureGameClosed();
            string mods = SafePath(root, "mods");
            string manifestPath = SafePath(root, ".valtario-installed.json");
            RemovalResult result = new RemovalResult();
            result.usedSignedList = discovered;
            List<Entry> pending = new List<Entry>();
            HashSet<string> tops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, bool> owned = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            SteamServedRecord served = ReadSteamOwnership(root);
            int total = 0;
            foreach (Item item in pack.items) total += item.files.Length;
            int checkedFiles = 0;
            int treeEntries = 0;
            int checkedTrees = 0;
            int processedFiles = 0;
            int pruned = 0;
            Stopwatch clock = Stopwatch.StartNew();
            // Starting at -200 lets the very first throttled report through.
            long lastProgress = -200;
            long lastSafetyCheck = 0;
            // The third argument forces a report; otherwise reports are throttled to one every 200
            // ms.
            Action<string, int, bool> reportAt = delegate(string message, int percent, bool diagnostic) {
                if (!diagnostic && clock.ElapsedMilliseconds - lastProgress < 200) return;
                lastProgress = clock.ElapsedMilliseconds;
                status(message + string.Format(" | {0:0}:{1:00} elapsed", Math.Floor(clock.Elapsed.TotalMinutes), clock.Elapsed.Seconds), percent);
            };
            Action<bool> report = delegate(bool finished) {
                reportAt("Checking removal paths: " + checkedFiles.ToString("N0") + " / " + total.ToString("N0") + "\n" + (checkedFiles * 100.0 / Math.Max(1, total)).ToString("0.0") + "% checked", checkedFiles * 20 / Math.Max(1, total), finished);
            };
            report(true);
            foreach (Item item in pack.items) {
                // A Steam-activated mod's files are left to Steam.
                if (served != null && served.items.ContainsKey(item.id)) { checkedFiles += item.files.Length; report(false); continue; }
                foreach (Entry entry in item.files) {
                    string top = entry.path.Substring(0, entry.path.IndexOf('/'));
                    // Whether each top folder exists is looked up once and cached; every entry
                    // under a missing top is skipped.
                    bool exists; if (!owned.TryGetValue(top, out exists)) { exists = Directory.Exists(SafePath(mods, top)); owned[top] = exists; }
                    if (exists) {
                        // VerifiedEntryPath must stay before the length compare: it is the case check.
                        string file = VerifiedEntryPath(mods, entry);
                        if (File.Exists(file)) {
                            // A size mismatch counts the file as edited without hashing it.
                            if (new FileInfo(file).Length == entry.size) { pending.Add(entry); tops.Add(top); } else result.edited++;
                        }
                    }
                    checkedFiles++; report(false);
                }
            }
            report(true);
            Action<bool> reportTrees = delegate(bool finished) { reportAt("Checking folder safety: " + treeEntries.ToString("N0") + " entries\nFolders " + checkedTrees.ToString("N0") + " / " + tops.Count.ToString("N0"), 20 + checkedTrees * 10 / Math.Max(1, tops.Count), finished); };
            reportTrees(true);
            foreach (string top in tops) {
                // The list that ManagedFiles returns is discarded; each top is walked before any
                // deletion, so an exception there stops removal before a file is touched.
                ManagedFiles(mods, top, delegate() { treeEntries++; reportTrees(false); });
                checkedTrees++; reportTrees(false);
            }
            reportTrees(true);
            EnsureGameClosed();
            lastSafetyCheck = clock.ElapsedMilliseconds;
            // One 128 KiB buffer is reused for every hash.
            byte[] buffer = new byte[128 * 1024];
            Action<long, bool> reportRemove = delegate(long currentBytes, bool finished) {
                if (!finished && clock.ElapsedMilliseconds - lastProgress < 200) return;
                // Example: 50 of 100 pending files processed gives 30 + 50*68/100 = 64 percent.
                reportAt("Verifying and removing: " + processedFiles.ToString("N0") + " / " + pending.Count.ToString("N0") + "\n" + result.removed.ToString("N0") + " removed | " + ((result.bytesRead + currentBytes) / 1048576.0).ToString("N0") + " MB read", 30 + processedFiles * 68 / Math.Max(1, pending.Count), finished);
            };
            reportRemove(0, true);
            foreach (Entry entry in pending) {
                string file = VerifiedEntryPath(mods, entry);
                // The game check is repeated at most every 200 ms instead of on every file.
                if (clock.ElapsedMilliseconds - lastSafetyCheck >= 200) { EnsureGameClosed(); lastSafetyCheck = clock.ElapsedMilliseconds; }
                if (File.Exists(file)) {
                    // Size and hash are checked again for each file right before it is deleted.
                    if (new FileInfo(file).Length == entry.size) {
                        long read = 0;
                        // The callback passes the bytes read so far, so the MB figure moves during
                        // a long hash.
                        string sha = HashReading(file, buffer, delegate(long value) { read = value; reportRemove(value, false); });
                        result.bytesRead += read;
                        // A hash mismatch keeps the file and counts it as edited.
                        if (sha == entry.sha256) {
                            if (clock.ElapsedMilliseconds - lastSafetyCheck >= 200) { EnsureGameClosed(); lastSafetyCheck = clock.ElapsedMilliseconds; }
                            File.Delete(file);
                            result.removed++;
                        }
                        else result.edited++;
                    } else result.edited++;
                }
                processedFiles++; reportRemove(0, false);
            }
            reportRemove(0, true);
            Action<bool> reportCleanup = delegate(bool finished) {
                // Reported on the same throttle as the removal loop so a long tail of folder
                // deletions cannot leave the window showing the last removal pass's percentage.
                if (!finished && clock.ElapsedMilliseconds - lastProgress < 200) return;
                reportAt("Finishing uninstall: cleaning empty folders\n" + pruned.ToString("N0") + " folders checked", 98, finished);
            };
            reportCleanup(true);
            // Only top folders that had matching files are pruned.
            foreach (string top in tops) { PruneEmpty(mods, top, delegate() { pruned++; reportCleanup(false); }); }
            reportCleanup(true);
            status("Finishing uninstall: saving the result...", 99);
            // A record that could not be read is kept under a new name instead of being deleted.
            if (File.Exists(manifestPath)) {
                // Discovered means no readable record existed when removal started, so any record
                // file now present is renamed with a GUID rather than deleted.
                if (discovered) {
                    string preserved = SafePath(root, ".valtario-unrecognized-record-" + Guid.NewGuid().ToString("N") + ".json");
                    File.Move(manifestPath, preserved);
                    log("Preserved the unreadable installation record: " + preserved);
                } else File.Delete(manifestPath);
            }
            log("Removed " + result.removed.ToString(CultureInfo.InvariantCulture) + " matching Valtario files; kept " + result.edited.ToString(CultureInfo.InvariantCulture) + " edited files and all unrelated files. Read " + result.bytesRead.ToString(CultureInfo.InvariantCulture) + " content bytes in one pass; elapsed " + clock.Elapsed.TotalSeconds.ToString("N1") + " seconds.");
            return result;
        }

        private static DateTime ReleaseTime(string value) {
            DateTime time;
            // Only this exact form is accepted; fractional seconds or an offset such as +02:00 are
            // rejected. The result has UTC kind.
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time)) throw new IOException("Invalid signed release time.");
            return time;
        }

        private static ReleaseDescriptor VerifyReleaseCore(string text, string publicKey, DateTime now, bool requireFresh) {
            // The text length is bounded before any JSON parsing.
            if (text == null || text.Length > 16384) throw new IOException("Invalid signed release size.");
            // The parser limits cap the input size and nesting depth of both the envelope and the
            // payload.
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 8 };
            SignedEnvelope envelope = json.Deserialize<SignedEnvelope>(text);
            // The base64 lengths are bounded before decoding.
            if (envelope == null || envelope.payload == null || envelope.signature == null || envelope.payload.Length > 8192 || envelope.signature.Length > 1024) throw new IOException("Missing release signature.");
            byte[] payload, signature;
            try { payload = Convert.FromBase64String(envelope.payload); signature = Convert.FromBase64String(envelope.signature); }
            catch (FormatException) { throw new IOException("Malformed release signature."); }
            // A 3072-bit RSA signature is always exactly 384 bytes; the length bounds the verifier's
            // own work before it touches memory sized by the envelope.
            if (signature.Length != 384) throw new IOException("Invalid release signature length.");
            // The key is imported only for this check and not persisted in a key container. The
            // signature covers the raw payload bytes with SHA-256, and it is checked before the
            // payload is parsed.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24))) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey); if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new IOException("Valtario release signature did not verify. Installation stopped."); }
            // The payload is decoded as strict UTF-8: invalid byte sequences fail instead of
            // turning into U+FFFD.
            ReleaseDescriptor descriptor = json.Deserialize<ReleaseDescriptor>(new UTF8Encoding(false, true).GetString(payload));
            // The manifest size must be between 1 byte and 64 MiB. The manifest URL must be an
            // allowed base plus "manifests/<sha256>.json".
            if (descriptor == null || descriptor.schemaVersion != 1 || !Digest(descriptor.release) || !Digest(descriptor.manifestSha256) || descriptor.manifestSize < 1 || descriptor.manifestSize > 64L * 1024 * 1024 || !ManifestUrlAllowed(descriptor.manifestUrl, descriptor.manifestSha256)) throw new IOException("Invalid signed release metadata.");
            DateTime issued = ReleaseTime(descriptor.issuedUtc), expires = ReleaseTime(descriptor.expiresUtc);
            // The lifetime must be positive and at most 48 hours, and the issue time must be no
            // earlier than a fixed lower bound.
            if (issued < new DateTime(2026, 10, 15, 0, 0, 0, DateTimeKind.Utc) || expires <= issued || expires - issued > TimeSpan.FromHours(48)) throw new IOException("Invalid signed release lifetime.");
            // Allows 10 minutes of clock skew for the issue time. Example: issued at 12:00 passes
            // when the clock reads 11:55 but fails at 11:45; the release is expired once expiry is
            // at or before now.
            if (requireFresh && (issued > now.ToUniversalTime().AddMinutes(10) || expires <= now.ToUniversalTime())) throw new IOException("The Valtario release has expired or your PC clock is incorrect. Check your clock and try again later.");
            return descriptor;
        }

        public static ReleaseDescriptor VerifyRelease(string text, DateTime now) {
            // Always uses the built-in public key and always requires freshness.
            return VerifyReleaseCore(text, ReleasePublicKey, now, true);
        }

        // A release that passes its own signature and freshness still has to be no older than the
        // release the installation is already on, so yesterday's validly signed release cannot be
        // served again (rollback).
        public static void CheckReleaseOrder(ReleaseDescriptor current, ReleaseDescriptor previous) {
            // With no earlier release there is nothing to compare, so any release is accepted.
            if (previous == null) return;
            DateTime currentIssued = ReleaseTime(current.issuedUtc), previousIssued = ReleaseTime(previous.issuedUtc);
            // An equal issue time passes only when both the release digest and the manifest hash
            // are also equal. Example: same time with a different manifest hash is rejected.
            if (currentIssued < previousIssued || (currentIssued == previousIssued && (current.release != previous.release || current.manifestSha256 != previous.manifestSha256))) throw new IOException("An older Valtario release response was received. Installation stopped; try again later.");
        }

        public static bool ManifestUrlAllowed(string url, string sha256) {
            if (url == null || sha256 == null) return false;
            // The URL must match exactly, with an ordinal comparison, for one of the allowed
            // bases.
            foreach (string baseUrl in AllowedBases) if (url == baseUrl + "manifests/" + sha256 + ".json") return true;
            return false;
        }

        public static string[] MetadataCandidates(string url) {
            // The first base that prefixes the URL sets the suffix. The result repeats that suffix
            // under every base in AllowedBases order: base1 + "x.json" gives base1 + "x.json",
            // then base2 + "x.json".
            if (url != null) foreach (string baseUrl in AllowedBases) if (url.StartsWith(baseUrl, StringComparison.Ordinal)) { List<string> addresses = new List<string>(); foreach (string mirror in AllowedBases) addresses.Add(mirror + url.Substring(baseUrl.Length)); return addresses.ToArray(); }
            // Reached when the URL is null or starts with none of the allowed bases.
            throw new IOException("Untrusted download address.");
        }
    }
}
