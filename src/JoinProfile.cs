/*
 * Runs an opt-in profiling cycle for a single game start, using marker files in the game data
 * folder. SetOptIn writes or removes the opt-in file, TakeOptIn consumes it, and MarkRunning
 * records the start instant. After the game exits, AfterExit consumes the running marker, picks
 * the newest report written since that instant, turns its markdown into one log line, and hands it
 * to Share. Share uploads a size-capped body from DiagnosticBody only when DiagnosticPrivacy
 * allows it. It records the uploaded report's name, so the same report later comes back
 * "unchanged" instead of being sent again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
namespace ElvaLio
{
    // Measuring which mods slow Project Zomboid's join. Opt-in and per start.
    public static class JoinProfile
    {
        public const string Feature = "join-profiler";
        public const string OptInFile = "dratenor-joinprofile.next";
        public const string RunningFile = "dratenor-joinprofile.running";
        /// <summary>
        /// Holds the file name of the last report Share uploaded successfully. Share compares the
        /// current report's name against it to decide "unchanged".
        /// </summary>
        public const string ShareStateFile = ".valtario-joinprofile-state";
        public const string ReportPrefix = "dratenor-join-profile-";
        public const string CheckboxText = "Profile the next start (which mods slow loading; that start is slower)";
        public const string ExplainText = "Only the next start: the box unticks itself when you "
            + "press Play. The game writes a report into your Zomboid folder (dratenor-join-profile-...)."
            + " The start after it may also be slower once. The report is sent to Valtario only when"
            + " Share diagnostic logs is ON.";
        public const string OptInFileText = "Profile the next start was ticked in the Valtario "
            + "launcher (Optimizations). The next Play adds the join profiler to that start only "
            + "and deletes this file.\r\n";
        public const string ReleaseOffText = "Not in this release";
        // One report per opted-in start at most, only when diagnostic logs may be shared,
        // and a report that was sent is not re-sent.
        public sealed class Outcome
        {
            /// <summary>
            /// The one-line result written to the log. It is set on both paths where AfterExit
            /// returns an Outcome.
            /// </summary>
            public string Line;
            /// <summary>
            /// Stays null when no report newer than the start was found.
            /// </summary>
            public string ReportPath;
            /// <summary>
            /// Set only when a report was found; it stays null on the no-report path.
            /// </summary>
            public string Shared; // "sent", "failed", "disabled", "unchanged"
        }
        /// <summary>
        /// A directory with the opt-in name also counts as opted in, so SetOptIn(on) returns false
        /// for it. TakeOptIn, however, only consumes a real file.
        /// </summary>
        public static bool IsOptedIn(string zomboid)
        {
            if (string.IsNullOrEmpty(zomboid)) return false;
            string path = Path.Combine(zomboid, OptInFile);
            return File.Exists(path) || Directory.Exists(path);
        }
        /// <summary>
        /// Returns true once per opt-in file. Deleting the file here means a later start is not
        /// profiled unless the box is ticked again.
        /// </summary>
        public static bool TakeOptIn(string zomboid)
        {
            if (string.IsNullOrEmpty(zomboid)) return false;
            string path = Path.Combine(zomboid, OptInFile);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        /// <summary>
        /// Writes the instant as a round-trip "o" string, so TakeRunning can read back the exact
        /// UTC value.
        /// </summary>
        public static void MarkRunning(string zomboid, DateTime utc)
        {
            Directory.CreateDirectory(zomboid);
            File.WriteAllText(IncrementalMods.SafePath(zomboid, RunningFile), utc.ToString("o", CultureInfo.InvariantCulture) + "\r\n", new UTF8Encoding(false));
        }
        /// <summary>
        /// DiagnosticBody reads the markdown up to MdMaxBytes and sizes the tsv part so the whole
        /// body stays under BodyMaxBytes.
        /// </summary>
        public const int MdMaxBytes = 1500000;
        public const int BodyMaxBytes = 3600000;

        /// <summary>
        /// Replaceable upload delegate. Share treats 200 and 204 as success and
        /// DiagnosticPrivacy.Disabled as "disabled"; any other status is "failed".
        /// </summary>
        public static Func<IncrementalMods.ConsoleRecord, int> Upload = IncrementalMods.UploadConsole;
        /// <summary>
        /// Consumes the running marker and returns the start instant in UTC. If the content does
        /// not parse, the marker's last write time is used; if reading throws, twelve hours before
        /// now is used. Either way a report is still looked for. The marker is deleted whether or
        /// not parsing worked.
        /// </summary>
        public static bool TakeRunning(string zomboid, out DateTime since)
        {
            since = DateTime.MinValue;
            if (string.IsNullOrEmpty(zomboid)) return false;
            string marker = Path.Combine(zomboid, RunningFile);
            if (!File.Exists(marker)) return false;
            try
            {
                // A bare UTC instant would read back as local, and a 1-2 hour difference would
                // then miss the report the game wrote a second later.
                if (!DateTime.TryParse(File.ReadAllText(marker).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out since))
                    since = File.GetLastWriteTimeUtc(marker);
            }
            catch (Exception) { since = DateTime.UtcNow.AddHours(-12); }
            // RoundtripKind keeps a "Z" instant as UTC and an offset instant as local.
            // ToUniversalTime then converts any local or unspecified value to UTC.
            since = since.ToUniversalTime();
            File.Delete(marker);
            return true;
        }
        // Still true after the launcher window has closed: the marker is why a report written
        // while it was away is picked up on its next start.
        public static bool IsRunningMarked(string zomboid)
        {
            return !string.IsNullOrEmpty(zomboid) && File.Exists(Path.Combine(zomboid, RunningFile));
        }
        /// <summary>
        /// Picks the report with the latest write time that is no older than five seconds before
        /// the start. Ties are broken by the ordinally larger path. Example: with a start at
        /// 12:00:10, a report written at 12:00:06 qualifies and one written at 12:00:04 does not.
        /// </summary>
        public static string NewestReport(string zomboid, DateTime sinceUtc)
        {
            if (string.IsNullOrEmpty(zomboid) || !Directory.Exists(zomboid)) return null;
            string best = null;
            DateTime bestTime = DateTime.MinValue;
            foreach (string md in Directory.GetFiles(zomboid, ReportPrefix + "*.md"))
            {
                // Re-tests the extension exactly, in the same way as DepthCacheFiles.Size.
                if (!Path.GetFileName(md).EndsWith(".md", StringComparison.OrdinalIgnoreCase)) continue;
                DateTime written = File.GetLastWriteTimeUtc(md);
                if (written < sinceUtc.AddSeconds(-5)) continue; // an older game's report, left behind
                if (best == null || written > bestTime || (written == bestTime && String.CompareOrdinal(md, best) > 0))
                { best = md; bestTime = written; }
            }
            return best;
        }
        // ms -> "X.X s"; anything unparseable contributes nothing.
        private static string Seconds(string ms)
        {
            double value;
            // Example: " 12345 " is trimmed, parsed with the invariant culture and becomes "12.3
            // s".
            if (!double.TryParse((ms ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return null;
            return (value / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s";
        }
        /// <summary>
        /// Scans the markdown line by line. The first "Rows: " line gives the mod count. The first
        /// table row mentioning the join window gives its duration from column 3. The first table
        /// row whose column 1 is "1" gives the slowest mod and its time. Splitting "| 1 | ModA |
        /// 850 |" on '|' yields an empty f[0], so f[1] is the rank, f[2] the name and f[3] the
        /// milliseconds. Missing pieces are left out; if none are found, or on any exception, the
        /// fixed fallback sentence is returned.
        /// </summary>
        public static string Summary(string md)
        {
            try
            {
                string joinWindow = null, worstMod = null, worstAmount = null, mods = null;
                foreach (string raw in (md ?? "").Replace("\r", "").Split('\n'))
                {
                    string t = raw.Trim();
                    if (mods == null && t.StartsWith("Rows: ", StringComparison.Ordinal))
                    {   // "Rows: 11, mods: 47, measured: 5, unattributed: 6."
                        int m = t.IndexOf("mods: ", StringComparison.Ordinal);
                        // With the line shown above, m points at "mods: " and the next comma
                        // follows "47", so mods is "47". If no comma follows, the rest of the line
                        // is taken.
                        if (m >= 0) { int comma = t.IndexOf(',', m); mods = (comma > m ? t.Substring(m + 6, comma - m - 6) : t.Substring(m + 6)).Trim(); }
                    }
                    if (!t.StartsWith("|", StringComparison.Ordinal)) continue;
                    string[] f = t.Split('|');
                    if (joinWindow == null && t.IndexOf("join window", StringComparison.OrdinalIgnoreCase) >= 0 && f.Length > 3)
                        joinWindow = Seconds(f[3]);
                    if (worstMod == null && f.Length > 3 && f[1].Trim() == "1") // the path table's first (slowest) row
                    { worstMod = f[2].Trim(); worstAmount = Seconds(f[3]); }
                }
                var parts = new List<string>();
                if (joinWindow != null) parts.Add("joining took " + joinWindow);
                // A slowest mod whose time did not parse is left out entirely rather than shown
                // without a time.
                if (worstMod != null && worstAmount != null) parts.Add("slowest mod " + worstMod + " (" + worstAmount + " on the main thread)");
                if (mods != null) parts.Add(mods + " mods measured");
                return parts.Count == 0 ? "the report is ready." : String.Join("; ", parts.ToArray()) + ".";
            }
            catch (Exception) { return "the report is ready."; }
        }
        /// <summary>
        /// Reads at most max bytes and allows other processes to keep the file open for writing.
        /// Length is taken once; if the stream yields fewer bytes than that, the buffer is trimmed
        /// to what was read, so the result has no unread trailing zeros.
        /// </summary>
        static byte[] ReadCapped(string path, int max)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                int room = (int)Math.Min(stream.Length, max);
                byte[] buffer = new byte[room];
                int total = 0;
                while (total < room)
                {
                    int got = stream.Read(buffer, total, room - total);
                    if (got <= 0) break;
                    total += got;
                }
                if (total < room)
                {
                    byte[] exact = new byte[total];
                    Buffer.BlockCopy(buffer, 0, exact, 0, total);
                    buffer = exact;
                }
                return buffer;
            }
        }
        // The module rows are reduced to the slowest ones that fit the budget; the file on
        // disk stays whole for anyone reading by hand.
        public static string TsvTop(string tsv, int budget, out int kept, out int total)
        {
            // Header lines (those starting with # or "category" plus a tab) are kept only while
            // they come before the first data row. Each data row's sort key is column 5 parsed as
            // a double, or 0 if the column is missing or does not parse.
            string[] lines = (tsv ?? "").Replace("\r", "").Split('\n');
            var header = new List<string>();
            var rows = new List<KeyValuePair<double, string>>();
            foreach (string line in lines)
            {
                if (line.Length == 0) continue;
                if (line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith("category\t", StringComparison.Ordinal))
                { if (rows.Count == 0) header.Add(line); continue; }
                string[] f = line.Split('\t');
                double self = 0;
                if (f.Length > 5) double.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out self);
                rows.Add(new KeyValuePair<double, string>(self, line));
            }
            // Sorts by that key in descending order and breaks ties by ordinal text, so rows with
            // equal times always come out in the same order.
            rows.Sort((a, b) => { int order = b.Key.CompareTo(a.Key); return order != 0 ? order : String.CompareOrdinal(a.Value, b.Value); });
            // total counts every data row; kept counts only the rows that fit the budget.
            total = rows.Count;
            kept = 0;
            var body = new StringBuilder();
            foreach (string line in header) body.Append(line).Append('\n');
            // The budget includes the headers, which are always written even if they alone exceed
            // it. Each row costs its UTF-8 bytes plus one for the newline, and the loop stops at
            // the first row that does not fit. Example: with a budget of 100, 30 header bytes and
            // rows of 40 and 35 bytes, the first row brings the total to 71. The second would make
            // 107, so the loop ends with kept = 1.
            int used = Encoding.UTF8.GetByteCount(body.ToString());
            foreach (KeyValuePair<double, string> row in rows)
            {
                int add = Encoding.UTF8.GetByteCount(row.Value) + 1;
                if (used + add > budget) break;
                body.Append(row.Value).Append('\n');
                used += add;
                kept++;
            }
            return body.ToString();
        }
        /// <summary>
        /// Builds a log-style header line, then the capped markdown, then as many tsv rows as fit.
        /// originalBytes is the full on-disk size of both files, which Share compares with the body
        /// length to flag truncation. A null or missing tsv path gives an empty tsv part and zero
        /// tsv bytes.
        /// </summary>
        public static byte[] DiagnosticBody(string mdPath, string tsvPath, out long originalBytes)
        {
            byte[] md = ReadCapped(mdPath, MdMaxBytes);
            long originalMd = new FileInfo(mdPath).Length;
            long originalTsv = 0;
            string tsv = "";
            if (tsvPath != null && File.Exists(tsvPath))
            {
                originalTsv = new FileInfo(tsvPath).Length;
                tsv = Encoding.UTF8.GetString(ReadCapped(tsvPath, 33554432));
            }
            originalBytes = originalMd + originalTsv;
            string name = Path.GetFileName(mdPath);
            string header = "LOG  : Launcher " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                + " join profile report " + name + " (" + originalMd.ToString(CultureInfo.InvariantCulture) + " bytes md, "
                + originalTsv.ToString(CultureInfo.InvariantCulture) + " bytes tsv)\n";
            string part1 = "=== " + name + " ===\n" + Encoding.UTF8.GetString(md) + "\n";
            // The tsv gets whatever room the header and the report leave, slowest rows first.
            int room = BodyMaxBytes - Encoding.UTF8.GetByteCount(header) - Encoding.UTF8.GetByteCount(part1) - 200;
            int shown = 0, modules = 0;
            string part2 = "";
            // room subtracts a further 200 bytes on top of the header and the report, and the tsv
            // title line is added outside room. If 1000 bytes or fewer would remain, the tsv is
            // left out. Example: a 120-byte header and a 1,500,020-byte part1 leave 3,600,000 −
            // 120 − 1,500,020 − 200 = 2,099,660 bytes for rows.
            if (tsv.Length > 0 && room > 1000)
            {
                string body = TsvTop(tsv, room, out shown, out modules);
                part2 = "=== " + Path.GetFileName(tsvPath) + " (the " + shown.ToString(CultureInfo.InvariantCulture)
                    + " slowest of " + modules.ToString(CultureInfo.InvariantCulture) + " rows by self ms) ===\n" + body;
            }
            return Encoding.UTF8.GetBytes(header + part1 + part2);
        }
        // Sends the report through the same upload as diagnostic logs. A report that was
        // already sent is "unchanged" and not sent again.
        public static string Share(string zomboid, string mdPath, string user, string machine)
        {
            try
            {
                // Privacy is checked first, so nothing is read, uploaded or recorded while sharing
                // is off.
                if (!DiagnosticPrivacy.Allowed(zomboid)) return "disabled";
                string marker = Path.Combine(zomboid, ShareStateFile);
                string reportName = Path.GetFileName(mdPath);
                // The state file holds only the last sent report's name. A report with a different
                // name is therefore sent and then replaces that name.
                if (File.Exists(marker) && File.ReadAllText(marker).Trim() == reportName) return "unchanged";
                string tsv = Path.ChangeExtension(mdPath, ".tsv");
                long originalSize;
                byte[] body = DiagnosticBody(mdPath, tsv, out originalSize);
                var upload = new IncrementalMods.ConsoleRecord();
                upload.ZomboidDir = zomboid;
                upload.ClientId = IncrementalMods.LoadOrCreateConsoleClientId(zomboid);
                upload.Body = body;
                // OriginalSize is never below the body length, and Truncated is set only when the
                // files on disk were larger than the body. The MAC uses the client id, hash and
                // both sizes, so those must be set before it is computed.
                upload.OriginalSize = Math.Max(originalSize, body.Length);
                upload.Sha256 = IncrementalMods.Sha256Hex(body);
                upload.Truncated = originalSize > body.Length;
                upload.Mac = IncrementalMods.ConsoleMac(upload.ClientId, upload.Sha256, upload.OriginalSize, body.Length);
                upload.WindowsUser = IncrementalMods.ConsoleIdentityLabel(user);
                upload.Machine = IncrementalMods.ConsoleIdentityLabel(machine);
                upload.When = "check";
                int status = Upload(upload);
                if (status == DiagnosticPrivacy.Disabled) return "disabled";
                // The report name is recorded only on success, so a failed upload is tried again
                // for the same report on a later call. Any exception, including one from writing
                // the state file after a successful upload, returns "failed".
                if (status == 200 || status == 204)
                {
                    File.WriteAllText(marker, reportName + "\n", new UTF8Encoding(false));
                    return "sent";
                }
                return "failed";
            }
            catch (Exception) { return "failed"; }
        }
        // What a start's window left behind, as one line for the log plus where the report is.
        public static Outcome AfterExit(string zomboid, string user, string machine, Action<string> log)
        {
            try
            {
                DateTime since;
                // Returns null when there was no running marker or when anything throws. Every log
                // call is wrapped, so a throwing logger cannot change the result.
                if (!TakeRunning(zomboid, out since)) return null; // no start that the profiler ran in
                Outcome outcome = new Outcome();
                // Only reports newer than five seconds before the marker's instant qualify, so a
                // report from an earlier start is not taken as this one.
                string md = NewestReport(zomboid, since);
                if (md == null)
                {
                    outcome.Line = "Join profile: no report was written (the game closed before it was ready).";
                    try { log(outcome.Line); } catch (Exception) { }
                    return outcome; // nothing to upload; the marker is still gone, so no stale report
                }
                outcome.ReportPath = md;
                // Share runs before the summary is built, and the summary reads the report
                // separately. An unreadable report still yields the fallback sentence. With
                // "unchanged" or "disabled", the line carries no send note.
                outcome.Shared = Share(zomboid, md, user, machine);
                string text = "";
                try { text = Encoding.UTF8.GetString(ReadCapped(md, MdMaxBytes)); }
                catch (Exception) { }
                outcome.Line = "Join profile: " + Summary(text)
                    + (outcome.Shared == "sent" ? " Sent to Valtario."
                        : (outcome.Shared == "failed" ? " It could not be sent." : ""));
                try { log(outcome.Line + " (" + Path.GetFileName(md) + ")"); } catch (Exception) { }
                return outcome;
            }
            catch (Exception error)
            {
                try { log("Join profile result not read (" + error.Message + ")."); } catch (Exception) { }
                return null;
            }
        }
        // Turning the box off must leave nothing behind that would profile (and so slow) a
        // later start.
        public static void ResetOptIn(string zomboid)
        {
            if (string.IsNullOrEmpty(zomboid)) return;
            // Checks existence with the plainly combined path but deletes through
            // ValidateAbsolutePath and SafePath. A directory with the opt-in name is left alone
            // here, whereas SetOptIn(false) throws for it.
            if (File.Exists(Path.Combine(zomboid, OptInFile)))
                File.Delete(IncrementalMods.SafePath(IncrementalMods.ValidateAbsolutePath(zomboid), OptInFile));
        }

        /// <summary>
        /// Returns true only when it changed something: turning off deletes the file and turning on
        /// creates it. It returns false when the folder is already in the requested state, and a
        /// directory with the opt-in name counts as on.
        /// </summary>
        public static bool SetOptIn(string zomboid, bool on)
        {
            zomboid = IncrementalMods.ValidateAbsolutePath(zomboid);
            string marker = Path.Combine(zomboid, OptInFile);
            if (!on)
            {
                if (Directory.Exists(marker))
                    throw new IOException("dratenor-joinprofile.next in the Zomboid folder is a folder;"
                        + " remove it by hand");
                if (!File.Exists(marker)) return false;
                File.Delete(IncrementalMods.SafePath(zomboid, OptInFile));
                return true;
            }
            if (IsOptedIn(zomboid)) return false;
            Directory.CreateDirectory(zomboid);
            // Unique temp name: two launchers writing one shared pid-named file could let
            // this one's cleanup delete the other's half-written file.
            string finalPath = IncrementalMods.SafePath(zomboid, OptInFile);
            // The text is written under a temp name and then moved into place, so the opt-in name
            // never holds a partial file. File.Move throws if the target already exists. The
            // finally block removes the temp file whether or not the move happened.
            string tmp = IncrementalMods.SafePath(zomboid, ".dratenor-opt-" + Guid.NewGuid().ToString("N") + ".tmp");
            try { File.WriteAllBytes(tmp, Encoding.UTF8.GetBytes(OptInFileText)); File.Move(tmp, finalPath); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
            return true;
        }
    }
}
