/*
 * Picks a JVM max heap from installed memory, trims it to the memory free at launch, and lowers
 * oversized heap requests in the vmArgs arrays of ProjectZomboid64.json. The capping path runs
 * from CapPlayerFile through CapFileText, which finds each vmArgs array, to CapArgs, which uses
 * AskedMaxMB and the size and percent parsers to decide whether the array changes. Parse failures
 * throw FormatException; CapPlayerFile catches them for each file and leaves that file as it was.
 * A separate path, Apply and Rewrite, hands the rewrite to ModernLauncherForm and builds a
 * user-facing message with OverrideLine. StartPrefixes is the only shared table, and CapArgs
 * depends on its order.
 */
using System.Text.RegularExpressions;
using System;

namespace ElvaLio {
    public static class LaunchHeap {
        /// <summary>
        /// Lower bound in MB for every heap this class chooses, and the whole answer for machines
        /// under 7 GiB.
        /// </summary>
        public const int RoomMB = 3072;
        public static int ChooseHeapMB(double installedMB) {
            // Tiers build the table pick: 3072 below 12 GiB, then 4096, 5120 and 6144 at 12, 16
            // and 20 GiB.
            if (installedMB < 7 * 1024) return RoomMB;
            int tableMB = RoomMB;
            if (installedMB >= 12 * 1024) tableMB = 4 * 1024;
            if (installedMB >= 16 * 1024) tableMB = 5 * 1024;
            if (installedMB >= 20 * 1024) tableMB = 6 * 1024;
            // Leaves the OS at least 4 GiB or 40 percent of RAM, then rounds the rest down to 512
            // MB steps; for 12288 MB this gives 7372.8, rounded down to 7168.
            double osFloorMB = Math.Max(4096d, installedMB * 0.4);
            int osFitMB = (int)(Math.Floor((installedMB - osFloorMB) / 512d) * 512d);
            if (osFitMB < RoomMB) osFitMB = RoomMB;
            // For 16384 MB the table gives 5120 and the OS fit gives 9728, so 5120 wins.
            return Math.Min(tableMB, osFitMB);
        }
        // never raises a table pick, never below the 3 GiB floor
        public static int FitHeapMB(int tableMB, double freeMB) {
            // Zero or a negative free figure is treated as unknown, so the table pick is returned
            // unchanged.
            if (freeMB <= 0) return tableMB;
            // Keeps 3 GiB of the free memory back and rounds down to 512 MB; with 7000 MB free,
            // 3928 becomes 3584.
            int fitMB = (int)(Math.Floor((freeMB - 3 * 1024) / 512d) * 512d);
            return Math.Max(RoomMB, Math.Min(tableMB, fitMB));
        }
        // explains any gap between the table pick and what the launch-time check chose
        public static string FitLine(int tableMB, int heapMB, double freeMB) {
            // Returns null when the launch check did not lower the pick, so callers can skip the
            // message.
            if (heapMB >= tableMB) return null;
            return "Memory: only " + GbText(freeMB) + " free right now; the game gets " + GbText(heapMB)
                + " instead of " + GbText(tableMB);
        }
        /// <summary>
        /// Counts every form of max heap request, including the percentage and MaxRAM basis flags,
        /// so CapArgs can swap them all out together.
        /// </summary>
        static bool IsMaxFlag(string a) {
            return a.StartsWith("-Xmx", StringComparison.Ordinal)
                || a.StartsWith("-XX:MaxHeapSize=", StringComparison.Ordinal)
                || a.StartsWith("-XX:MaxRAMPercentage=", StringComparison.Ordinal)
                || a.StartsWith("-XX:MaxRAM=", StringComparison.Ordinal);
        }
        /// <summary>
        /// Returns the trimmed suffix of the last argument that matches any of the prefixes,
        /// because later JVM flags override earlier ones; returns null when none match.
        /// </summary>
        static string Last(System.Collections.Generic.IList<string> args, params string[] prefixes) {
            string value = null;
            foreach (string raw in args) {
                string a = raw.Trim();
                foreach (string p in prefixes)
                    if (a.StartsWith(p, StringComparison.Ordinal)) value = a.Substring(p.Length);
            }
            return value;
        }
        // a kept size/percent flag that cannot be read; throwing keeps the file untouched
        static double SizeOrThrow(string text) {
            // SizeMB signals an unreadable size with -1, so any negative result is turned into an
            // exception here.
            double mb = SizeMB(text);
            if (mb < 0) throw new System.FormatException("Cannot read the size '" + text + "'");
            return mb;
        }
        /// <summary>
        /// Accepts an invariant-culture number in the range above 0 up to 100; anything else
        /// throws.
        /// </summary>
        static double PercentOrThrow(string text) {
            double p;
            if (!double.TryParse(text.Trim(), System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out p) || p <= 0 || p > 100)
                throw new System.FormatException("Cannot read the percentage '" + text + "'");
            return p;
        }
        // the max heap asked for by the game's own vmArgs (-Xmx, percentage, or the default 25 percent); -1 when no max flag is set
        public static double AskedMaxMB(System.Collections.Generic.IList<string> args, double totalMB) {
            // An explicit -Xmx or MaxHeapSize wins. Otherwise the heap is the percentage (default
            // 25) of MaxRAM or of totalMB; MaxRAMPercentage=50 with 16384 total gives 8192.
            bool hasMax = false;
            foreach (string raw in args)
                if (IsMaxFlag(raw.Trim())) hasMax = true;
            if (!hasMax) return -1;
            string xmx = Last(args, "-Xmx", "-XX:MaxHeapSize=");
            if (xmx != null) return SizeOrThrow(xmx);
            string percent = Last(args, "-XX:MaxRAMPercentage=");
            string basis = Last(args, "-XX:MaxRAM=");
            return (percent == null ? 25 : PercentOrThrow(percent)) / 100.0 * (basis == null ? totalMB : SizeOrThrow(basis));
        }
        // verbatim other than the -Xmx itself, whichever syntax it came
        // in; null = no change; throws if a kept size/percent flag is unreadable
        public static System.Collections.Generic.List<string> CapArgs(System.Collections.Generic.List<string> args, int capMB, double totalMB, out double askedMB) {
            // Arrays with no max flag, or whose request already fits, are left alone.
            askedMB = AskedMaxMB(args, totalMB);
            if (askedMB < 0 || askedMB <= capMB) return null;
            var kept = new System.Collections.Generic.List<string>();
            bool replaced = false;
            foreach (string raw in args) {
                if (IsMaxFlag(raw.Trim())) {
                    // All max-style flags collapse into one -Xmx at the position of the first; for
                    // example, -Xmx8g with a 4096 cap becomes -Xmx4096m.
                    if (!replaced) kept.Add("-Xmx" + capMB + "m");
                    replaced = true;
                } else kept.Add(raw);
            }
            // a start size above the cap is replaced by a single -Xms512m
            bool tooBig = false;
            // Checks the start size against the new cap, since a start above the max would stop
            // the JVM from starting.
            foreach (string a in kept) {
                string s = a.Trim();
                for (int i = 0; i < StartPrefixes.Length; i++)
                    if (s.StartsWith(StartPrefixes[i], StringComparison.Ordinal)) {
                        string rest = s.Substring(StartPrefixes[i].Length);
                        // The first two prefixes hold sizes and the last two hold percentages of
                        // totalMB, so reordering StartPrefixes breaks this test.
                        double mb = i < 2 ? SizeOrThrow(rest) : PercentOrThrow(rest) / 100.0 * totalMB;
                        if (mb > capMB) tooBig = true;
                    }
            }
            if (!tooBig) return kept;
            var resized = new System.Collections.Generic.List<string>();
            // True until the single -Xms512m has been added.
            bool insertPending = true;
            // Drops every start flag and puts the single -Xms512m where the first one stood.
            foreach (string a in kept) {
                bool starting = false;
                foreach (string p in StartPrefixes)
                    if (a.Trim().StartsWith(p, StringComparison.Ordinal)) starting = true;
                if (!starting) resized.Add(a);
                else if (insertPending) {
                    resized.Add("-Xms512m");
                    insertPending = false;
                }
            }
            return resized;
        }
        // caps every vmArgs array; null = nothing changed
        public static string CapFileText(string json, int capMB, double totalMB, out double askedMB) {
            // Copies the text one character at a time and only rewrites the inside of each vmArgs
            // array; askedMB ends up as the largest request among the arrays that changed, or 0.
            askedMB = 0;
            double worst = 0;
            bool changed = false;
            var sb = new System.Text.StringBuilder();
            bool inString = false, escaped = false;
            int i = 0;
            while (i < json.Length) {
                // A key is only recognised outside a string, so the same text inside a value does
                // not trigger a rewrite.
                if (!inString && i + 8 <= json.Length && json.Substring(i, 8) == "\"vmArgs\"") {
                    int p = i + 8;
                    while (p < json.Length && Char.IsWhiteSpace(json[p])) p++;
                    if (p < json.Length && json[p] == ':') {
                        p++;
                        while (p < json.Length && Char.IsWhiteSpace(json[p])) p++;
                        if (p < json.Length && json[p] == '[') {
                            // The text between the bracket at p and the index at end is treated as
                            // the array body, with end as its closing bracket.
                            int end = ModernLauncherForm.ArrayEnd(json, p);
                            string list = json.Substring(p + 1, end - p - 1);
                            double asked;
                            var args = CapArgs(ModernLauncherForm.ReadQuotedArgs(list), capMB, totalMB, out asked);
                            // Copies the key, the colon, any whitespace and the opening bracket as
                            // they are, so only the array contents can differ.
                            sb.Append(json, i, p - i + 1);
                            if (args != null) {
                                sb.Append(ModernLauncherForm.JoinArgs(args));
                                changed = true;
                                worst = Math.Max(worst, asked);
                            } else sb.Append(list);
                            sb.Append(']');
                            i = end + 1;
                            continue;
                        }
                    }
                }
                // Tracks string and escape state so that quotes escaped with a backslash do not
                // end a string early.
                char c = json[i];
                sb.Append(c);
                if (inString) {
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                } else if (c == '"') inString = true;
                i++;
            }
            askedMB = worst;
            // Returning null lets the caller skip writing when no array was capped.
            return changed ? sb.ToString() : null;
        }
        // also caps the parent folder's launcher file, which Steam starts from.
        // Returns how many config files changed; never throws.
        public static int CapPlayerFile(string gameDir, double installedMB, System.Action<string> log) {
            int changed = 0;
            try {
                // This is thrown so the outer handler logs why the whole cap was skipped and the
                // method returns 0.
                if (installedMB <= 0) throw new System.IO.IOException("installed memory could not be read");
                int capMb = ChooseHeapMB(installedMB);
                var dirs = new System.Collections.Generic.List<string>();
                dirs.Add(gameDir);
                string parentDir = System.IO.Path.GetDirectoryName(gameDir.TrimEnd('\\', '/'));
                // The parent folder is only added when the game folder is named projectzomboid and
                // the parent already holds the file.
                if (string.Equals(System.IO.Path.GetFileName(gameDir.TrimEnd('\\', '/')), "projectzomboid",
                                  StringComparison.OrdinalIgnoreCase)
                    && parentDir != null && System.IO.File.Exists(System.IO.Path.Combine(parentDir, "ProjectZomboid64.json")))
                    dirs.Add(parentDir);
                foreach (string dir in dirs) {
                    string path = IncrementalMods.SafePath(dir, "ProjectZomboid64.json");
                    try {
                        if (!System.IO.File.Exists(path)) continue;
                        var info = new System.IO.FileInfo(path);
                        // Files above 2 MiB are refused before they are read.
                        if (info.Length > 2097152) throw new System.IO.IOException("Game configuration is unexpectedly large");
                        byte[] before = System.IO.File.ReadAllBytes(path);
                        double askedMb;
                        string capped = CapFileText(new System.Text.UTF8Encoding(false).GetString(before), capMb, installedMB, out askedMb);
                        if (capped == null) continue;
                        IncrementalMods.EnsureGameClosed();
                        // The original bytes are kept in a uniquely named backup next to the file
                        // before anything is written.
                        string snapshot = IncrementalMods.SafePath(dir, "ProjectZomboid64.json.valtario-heapcap-" + Guid.NewGuid().ToString("N") + ".bak");
                        System.IO.File.WriteAllBytes(snapshot, before);
                        IncrementalMods.EnsureGameClosed();
                        // Re-reads the file and compares it byte by byte with the first read, so a
                        // change made during the backup stops the write.
                        byte[] current = System.IO.File.ReadAllBytes(path);
                        if (current.Length != before.Length)
                            throw new System.IO.IOException("Game settings changed during the operation. Try again.");
                        for (int byteIndex = 0; byteIndex < current.Length; byteIndex++)
                            if (current[byteIndex] != before[byteIndex])
                                throw new System.IO.IOException("Game settings changed during the operation. Try again.");
                        // The count and the log line only follow a successful write.
                        ModernLauncherForm.WriteGameText(path, capped);
                        changed++;
                        if (log != null) log("Memory: ProjectZomboid64.json"
                            + " asked for " + GbText(askedMb) + "; lowered to " + GbText(capMb)
                            + " (Steam starts too). Backup: " + System.IO.Path.GetFileName(snapshot));
                    } catch (Exception ex) {
                        // A failure here only skips this folder; the loop goes on to the next one.
                        if (log != null) log("Memory: " + path + " was left as it is (" + ex.Message + ")");
                    }
                }
            } catch (Exception ex) {
                if (log != null) log("Memory: the heap cap for the game settings was skipped (" + ex.Message + ")");
            }
            return changed;
        }
        public static bool IsHeapArg(string raw) {
            // Matches the raw text without trimming; AlwaysPreTouch must match exactly, in its
            // plus or minus form.
            return Regex.IsMatch(raw, "^-Xm[xs]")
                || Regex.IsMatch(raw, "^-XX:(MaxHeapSize|InitialHeapSize)=")
                || Regex.IsMatch(raw, "^-XX:[+-]AlwaysPreTouch$")
                || Regex.IsMatch(raw, "^-Dpzopt\\.(heap|gcHeap|gcHeapFixed|gcPreTouch)=");
        }
        public static string Rewrite(string json, int heapMB, out string line) {
            return Rewrite(json, heapMB, true, out line);
        }
        public static string Rewrite(string json, int heapMB, bool pzoptFlags, out string line) {
            var args = new System.Collections.Generic.List<string>();
            // OverrideLine reads the list after RewriteHeapArgs returns; an empty list gives a
            // null line.
            string result = ModernLauncherForm.RewriteHeapArgs(json, heapMB, true, args, pzoptFlags);
            line = OverrideLine(args, heapMB);
            return result;
        }
        public static string Apply(string path, int heapMB) { return Apply(path, heapMB, true); }
        public static string Apply(string path, int heapMB, bool pzoptFlags) {
            string line;
            // Reads the file, rewrites it and writes it back through WriteGameText, then returns
            // the message for the caller to show.
            string text = Rewrite(System.IO.File.ReadAllText(path), heapMB, pzoptFlags, out line);
            ModernLauncherForm.WriteGameText(path, text);
            return line;
        }
        // JVM sizes: plain bytes or k/m/g/t
        public static double SizeMB(string text) {
            // Only whole digits with one optional unit match, so "4.5g", "4gb" and "" give -1.
            Match m = System.Text.RegularExpressions.Regex.Match(text.Trim(), "^([0-9]+)([kKmMgGtT]?)$");
            if (!m.Success) return -1;
            double n = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            switch (m.Groups[2].Value.ToLowerInvariant()) {
                case "k": return n / 1024d;
                case "m": return n;
                case "g": return n * 1024d;
                case "t": return n * 1024d * 1024d;
                // With no unit the number is bytes: 1073741824 gives 1024 MB.
                default: return n / (1024d * 1024d);
            }
        }
        public static string GbText(double mb) {
            // Rounds to one decimal and drops a trailing zero: 3072 gives "3 GB", 5000 gives "4.9
            // GB".
            return Math.Round(mb / 1024d, 1).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " GB";
        }
        // null when the settings already ask for the heap in use and the 512 MB start
        public static string OverrideLine(System.Collections.Generic.IList<string> args, int heapMB) {
            // The last max and the last start flag win, as they would on the JVM.
            string max = null, start = null;
            foreach (string raw in args) {
                string a = raw.Trim();
                if (a.StartsWith("-Xmx", StringComparison.Ordinal)) max = a.Substring(4);
                else if (a.StartsWith("-XX:MaxHeapSize=", StringComparison.Ordinal)) max = a.Substring(16);
                else if (a.StartsWith("-Xms", StringComparison.Ordinal)) start = a.Substring(4);
                else if (a.StartsWith("-XX:InitialHeapSize=", StringComparison.Ordinal)) start = a.Substring(20);
            }
            if (max == null && start == null) return null;
            // A missing flag is taken to equal the expected value; an unreadable one is -1 and so
            // never matches.
            double maxMb = max == null ? heapMB : SizeMB(max);
            double startMb = start == null ? 512 : SizeMB(start);
            if (maxMb == heapMB && startMb == 512) return null;
            var which = new System.Collections.Generic.List<string>();
            // Unreadable sizes are shown as the raw text; -Xmx8g with a 4096 heap reads "using 4
            // GB ... asked for 8 GB".
            if (max != null) which.Add(maxMb >= 0 ? GbText(maxMb) : max);
            if (start != null) which.Add("start " + (startMb >= 0 ? GbText(startMb) : start));
            return "Memory: using " + GbText(heapMB) + " for the game (your settings asked for "
                + String.Join(" / ", which.ToArray()) + ")";
        }
        /// <summary>
        /// Order matters: the sizes come first and the percentages last, as CapArgs expects.
        /// </summary>
        static readonly string[] StartPrefixes = { "-Xms", "-XX:InitialHeapSize=", "-XX:InitialRAMPercentage=", "-XX:MinRAMPercentage=" };
    }
}
