/*
 * Downloads, verifies and removes per-console game files listed in a catalogue. A raw catalogue
 * passes through FromRaw and Sanitize. They keep each console that passes Validate and write the
 * reasons for the rest into the shared static Ignored string. Install hashes the files already in
 * the cache. Fetch then downloads each missing or wrong file into a .part file with HTTP range
 * requests, checks its SHA-1 and moves it into place. Remove deletes only files that still match
 * their catalogue size and hash. Paths come from Folder and PathFor, which check names and pass
 * their results through IncrementalMods path checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ElvaLio
{
    // The hosted console games: downloaded only on request, verified by SHA-1 before install,
    // and removed again on request.
    public static class GamePack
    {
        /// <summary>
        /// Console keys a catalogue may use. Their count of five also caps how many consoles
        /// Validate accepts, and each key maps to a host folder and a label below.
        /// </summary>
        public static readonly string[] Systems = { "nes", "snes", "genesis", "gb", "atari2600" };
        public const string BaseUrl = "https://gamepack-host.example/games/";
        /// <summary>
        /// Per-file size ceiling: 64 &lt;&lt; 20 is 67,108,864 bytes (64 MiB). Validate rejects any
        /// larger declared size.
        /// </summary>
        public const long MaxFile = 64L << 20;
        private const int MaxFiles = 5000;

        /// <summary>
        /// Maps a console key to its folder under BaseUrl; only gb differs, mapping to gameboy.
        /// Unknown keys throw, so UrlFor never builds an address outside these folders.
        /// </summary>
        public static string HostFolder(string system)
        {
            switch (system) { case "nes": return "nes"; case "snes": return "snes"; case "genesis": return "genesis";
                case "gb": return "gameboy"; case "atari2600": return "atari2600"; }
            throw new IOException("Unknown console.");
        }
        /// <summary>
        /// Display name for status text. An unknown key is returned unchanged instead of throwing.
        /// </summary>
        public static string Label(string system)
        {
            switch (system) { case "nes": return "NES"; case "snes": return "Super Nintendo"; case "genesis": return "Sega Genesis";
                case "gb": return "Game Boy"; case "atari2600": return "Atari 2600"; }
            return system;
        }
        public static string UrlFor(string system, string name) { return BaseUrl + HostFolder(system) + "/" + name; }

        /// <summary>
        /// Accepts names of 1 to 100 characters that start with a lowercase letter or digit and
        /// continue with lowercase letters, digits, dot, underscore or hyphen. It refuses the .part
        /// suffix because Fetch uses it for partial downloads. It also refuses trailing dots,
        /// index.html and Windows device names such as nul or com1.txt.
        /// </summary>
        private static bool GoodName(string s)
        {
            return s != null && Regex.IsMatch(s, @"^[a-z0-9][a-z0-9._-]{0,99}\z") && !s.EndsWith(".part", StringComparison.Ordinal)
                && !s.EndsWith(".", StringComparison.Ordinal) && s != "index.html"
                && !Regex.IsMatch(s, @"^(con|prn|aux|nul|com[1-9]|lpt[1-9])(\..*)?\z");
        }

        public class GameFile { public string name; public string sha1; public string url; public long size; }
        public class GameConsole { public string system; public GameFile[] files; }

        /// <summary>
        /// Sums declared sizes with checked arithmetic, so a total past long.MaxValue throws
        /// OverflowException instead of wrapping.
        /// </summary>
        public static long TotalBytes(GameConsole c)
        {
            long t = 0;
            foreach (GameFile f in c.files) t = checked(t + f.size);
            return t;
        }

        /// <summary>
        /// Throws IOException at the first broken rule; a null catalogue passes. Sanitize calls it
        /// with one console at a time.
        /// </summary>
        public static void Validate(GameConsole[] games)
        {
            if (games == null) return;
            if (games.Length > Systems.Length) throw new IOException("Invalid game catalogue.");
            HashSet<string> seen = new HashSet<string>();
            foreach (GameConsole g in games)
            {
                // Rejects null consoles, unknown or repeated keys, a missing file list and more
                // than MaxFiles entries.
                if (g == null || Array.IndexOf(Systems, g.system) < 0 || !seen.Add(g.system) || g.files == null || g.files.Length > MaxFiles)
                    throw new IOException("Invalid game catalogue console.");
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (GameFile f in g.files)
                {
                    if (f == null || !GoodName(f.name) || !names.Add(f.name)) throw new IOException("Invalid game file name.");
                    // The hash must be 40 lowercase hex characters, the same form Sha1Hex returns.
                    // The size must lie between 1 and MaxFile, so zero-size files are refused.
                    if (f.sha1 == null || !Regex.IsMatch(f.sha1, @"^[a-f0-9]{40}\z") || f.size < 1 || f.size > MaxFile)
                        throw new IOException("Invalid game file checksum or size.");
                    // The URL must equal BaseUrl + host folder + "/" + name exactly. For example,
                    // gb with demo.gb must be BaseUrl + "gameboy/demo.gb". Any other address
                    // rejects the whole console.
                    if (f.url != UrlFor(g.system, f.name)) throw new IOException("Untrusted game file address.");
                }
            }
        }

        // Reasons why parts of the games section were skipped.
        public static string Ignored = "";
        /// <summary>
        /// Converts an already-parsed JSON object into consoles, with limits of 2 &lt;&lt; 20
        /// (2,097,152) characters and a nesting depth of 12. Ignored is reset first so it describes
        /// only this call. A conversion failure leaves a single reason and returns null.
        /// </summary>
        public static GameConsole[] FromRaw(object raw)
        {
            Ignored = "";
            if (raw == null) return null;
            GameConsole[] g;
            try { g = new JavaScriptSerializer { MaxJsonLength = 2 << 20, RecursionLimit = 12 }.ConvertToType<GameConsole[]>(raw); }
            catch (Exception) { Ignored = "games section ignored (unreadable)"; return null; }
            return Sanitize(g);
        }
        // One malformed console must not hide every working one: keep the loadable consoles,
        // list the rest of the reasons.
        public static GameConsole[] Sanitize(GameConsole[] games)
        {
            Ignored = "";
            if (games == null) return null;
            List<GameConsole> good = new List<GameConsole>();
            List<string> skipped = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            foreach (GameConsole g in games)
            {
                string system = g == null ? null : g.system;
                // Unknown and repeated keys are screened here so each gets its own reason text.
                // This seen set is separate from the one inside Validate, which only ever sees one
                // console.
                if (system == null || Array.IndexOf(Systems, system) < 0) { skipped.Add("console " + (system ?? "?") + " skipped (unknown to this launcher)"); continue; }
                if (!seen.Add(system)) { skipped.Add("console " + system + " skipped (listed twice)"); continue; }
                // Calling Validate on a one-element array isolates failures: a bad file drops only
                // its own console, and the exception message becomes the reason.
                try { Validate(new[] { g }); good.Add(g); }
                catch (IOException ex) { skipped.Add("console " + system + " skipped (" + ex.Message + ")"); }
                catch (OverflowException) { skipped.Add("console " + system + " skipped (sizes out of range)"); }
            }
            // Reasons are joined with "; ", e.g. "console gb skipped (listed twice); console x
            // skipped (unknown to this launcher)". An empty result gives null, not an empty array.
            Ignored = string.Join("; ", skipped.ToArray());
            return good.Count == 0 ? null : good.ToArray();
        }

        /// <summary>
        /// The cache root is the DratenorConsoleCache folder, resolved through
        /// IncrementalMods.SafePath against the game folder.
        /// </summary>
        public static string CacheDir(string gameDir) { return IncrementalMods.SafePath(gameDir, "DratenorConsoleCache"); }
        /// <summary>
        /// Each console's games go under cache/gamepack/key. The key is checked against Systems
        /// before it is joined into a path.
        /// </summary>
        public static string Folder(string cache, string system)
        {
            if (Array.IndexOf(Systems, system) < 0) throw new IOException("Unknown console.");
            return IncrementalMods.ValidateAbsolutePath(Path.Combine(cache, "gamepack", system));
        }
        public static string PathFor(string cache, string system, string name)
        {
            // Strips one trailing .part before checking, so a partial name is allowed only as the
            // companion of a valid name; demo.nes.part is checked as demo.nes.
            if (!GoodName(name.EndsWith(".part", StringComparison.Ordinal) ? name.Substring(0, name.Length - 5) : name))
                throw new IOException("Invalid game file path.");
            return IncrementalMods.ValidateAbsolutePath(Path.Combine(Folder(cache, system), name));
        }

        /// <summary>
        /// Hashes the whole file and returns lowercase hex without separators, the form Validate
        /// requires of catalogue hashes.
        /// </summary>
        public static string Sha1Hex(string path)
        {
            using (SHA1 sha = SHA1.Create()) using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Counts files by matching size alone and does not hash them, unlike InstallCore and
        /// Remove.
        /// </summary>
        public static int Present(string cache, GameConsole c)
        {
            int n = 0; foreach (GameFile f in c.files) { string p = PathFor(cache, c.system, f.name);
                if (File.Exists(p) && new FileInfo(p).Length == f.size) n++; }
            return n;
        }
        /// <summary>
        /// An empty file list never counts as installed.
        /// </summary>
        public static bool Installed(string cache, GameConsole c) { return c.files.Length > 0 && Present(cache, c) == c.files.Length; }

        // Trusted, declared source: refuse anything but the fixed prefix, no redirects.
        public class Reply : IDisposable
        {
            public int Status;
            public string ContentRange;
            /// <summary>
            /// -1 marks an unknown length; Fetch skips its length check for negative values.
            /// </summary>
            public long ContentLength = -1;
            public Stream Body;
            public void Dispose() { if (Body != null) Body.Dispose(); }
        }
        /// <summary>
        /// Refuses any URL that does not start with BaseUrl. With redirects off, a 3xx reply comes
        /// back as a plain status, which Fetch treats as unexpected. AddRange(start) asks for bytes
        /// from start to the end, and start 0 sends no range.
        /// </summary>
        private static Reply Request(string url, long start)
        {
            if (!url.StartsWith(BaseUrl, StringComparison.Ordinal)) throw new IOException("Untrusted game file address.");
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.AllowAutoRedirect = false; r.Timeout = 30000; r.ReadWriteTimeout = 30000;
            r.UserAgent = "Chadtopia-GamePack/1";
            if (start > 0) r.AddRange(start);
            HttpWebResponse w = (HttpWebResponse)r.GetResponse();
            return new Reply { Status = (int)w.StatusCode, ContentRange = w.Headers["Content-Range"], ContentLength = w.ContentLength,
                Body = w.GetResponseStream() };
        }

        // Download what is missing or wrong. Never touches an installed file with a good checksum.
        public static int Install(string cache, GameConsole c, CancellationToken cancel, Action<string, int> status)
        {
            // Passes the real HTTP request. InstallCore takes the request function as a parameter
            // so another source can be supplied.
            return InstallCore(cache, c, cancel, status, Request);
        }

        /// <summary>
        /// Works in two passes. The first hashes every present file of the right size and collects
        /// the rest; the second downloads those in order. Returns how many files were fetched,
        /// which is zero when everything already verified.
        /// </summary>
        public static int InstallCore(string cache, GameConsole c, CancellationToken cancel, Action<string, int> status, Func<string, long, Reply> request)
        {
            Directory.CreateDirectory(Folder(cache, c.system));
            List<GameFile> needed = new List<GameFile>();
            long total = 0;
            foreach (GameFile f in c.files)
            {
                cancel.ThrowIfCancellationRequested();
                string p = PathFor(cache, c.system, f.name);
                status("Checking " + Label(c.system) + " games", 0);
                if (File.Exists(p) && new FileInfo(p).Length == f.size && Sha1Hex(p) == f.sha1) continue; // kept
                needed.Add(f); total += f.size;
            }
            long done = 0;
            foreach (GameFile f in needed)
            {
                // The percentage covers all bytes. With total 10 MiB, done 4 MiB and got 1 MiB, it
                // shows 5.0 / 10.0 MB and (5 MiB * 100) / 10 MiB = 50. got includes bytes resumed
                // from an existing .part file.
                Fetch(cache, c, f, cancel, delegate(long got) { status("Downloading " + Label(c.system) + " games — " + ((done + got) / 1048576.0).ToString("N1") + " / " + (total / 1048576.0).ToString("N1") + " MB", (int)(((done + got) * 100) / total)); }, request);
                // Adds the declared size only after Fetch returns, because Fetch returns only once
                // the file is verified and in place.
                done += f.size;
            }
            status("Ready: " + Label(c.system) + " games", 100);
            return needed.Count;
        }

        /// <summary>
        /// Marks a reply that does not match the requested resume point. It is handled apart from
        /// the network retries.
        /// </summary>
        private sealed class ResumeProblem : Exception { public ResumeProblem(string m) : base(m) { } }

        private static void Fetch(string cache, GameConsole c, GameFile f, CancellationToken cancel, Action<long> progress, Func<string, long, Reply> request)
        {
            string real = PathFor(cache, c.system, f.name);
            string part = PathFor(cache, c.system, f.name + ".part");
            // network counts failed network or I/O attempts and tries counts checksum failures;
            // each gives up at the third. resetOnce allows one discard of the partial file after a
            // bad resume reply.
            int network = 0, tries = 0;
            bool resetOnce = false;
            for (;;)
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    // Resumes from the current .part length. A part longer than the declared size
                    // cannot be valid, so it is discarded.
                    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                    if (have > f.size) { File.Delete(part); have = 0; }
                    long kept = have;
                    try
                    {
                        // A part already at full size skips the request and goes straight to the
                        // checksum.
                        if (have < f.size)
                        {
                            using (Reply r = request(f.url, have))
                            {
                                if (r.Status == 200) have = 0; // server ignored Range: start over
                                else if (r.Status == 206)
                                {
                                    // With have 1000 and size 5000, the header must read exactly
                                    // "bytes 1000-4999/5000".
                                    if (r.ContentRange != "bytes " + have + "-" + (f.size - 1) + "/" + f.size)
                                        throw new ResumeProblem("Invalid resume response.");
                                }
                                else throw new IOException("Unexpected game download response.");
                                // The body must carry exactly the remaining bytes: size minus
                                // have, or the whole size after a 200 reset.
                                if (r.ContentLength >= 0 && r.ContentLength != f.size - have)
                                    throw new ResumeProblem("Unexpected game download length.");
                                IncrementalMods.ValidateAbsolutePath(part);
                                // Create truncates the part for a fresh start; Append continues
                                // it.
                                using (FileStream o = new FileStream(part,
                                    have == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None))
                                {
                                    byte[] buffer = new byte[131072]; int count;
                                    while ((count = r.Body.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        cancel.ThrowIfCancellationRequested();
                                        // A body longer than declared is treated as bad data and
                                        // is not retried.
                                        if (count > f.size - have) throw new InvalidDataException("Game file exceeds its signed size.");
                                        o.Write(buffer, 0, count); have += count; progress(have);
                                    }
                                }
                                // A short body raises IOException, which counts as a network
                                // failure. The next pass resumes from the bytes already written.
                                if (have != f.size) throw new IOException("Download interrupted; it can resume.");
                            }
                        }
                    }
                    catch (ResumeProblem e)
                    {
                        // If the request started from zero, deleting the part cannot help, and a
                        // second bad resume also stops. Otherwise the part is deleted once and the
                        // loop starts again from zero.
                        if (kept == 0 || resetOnce) throw new InvalidDataException(e.Message);
                        resetOnce = true; if (File.Exists(part)) File.Delete(part); continue;
                    }
                    cancel.ThrowIfCancellationRequested();
                    // A checksum failure deletes the part and downloads the file from scratch, up
                    // to three times in all.
                    if (Sha1Hex(part) != f.sha1)
                    {
                        File.Delete(part);
                        if (++tries >= 3) throw new InvalidDataException(f.name + " failed its checksum " + tries + " times; nothing was installed. Try again later.");
                        continue;
                    }
                    IncrementalMods.ValidateAbsolutePath(real);
                    // File.Replace overwrites an existing file whose content was wrong; Move
                    // covers the case where no file exists yet.
                    if (File.Exists(real)) File.Replace(part, real, null); else File.Move(part, real);
                    return;
                }
                catch (InvalidDataException) { throw; }
                catch (WebException)
                {
                    if (++network >= 3) throw;
                }
                catch (IOException)
                {
                    if (++network >= 3) throw;
                }
            }
        }

        // Remove exactly the menu's selected games (and their partial files). Returns how many
        // installed files were kept because their checksum no longer matched.
        public static int Remove(string cache, GameConsole c)
        {
            IncrementalMods.EnsureGameClosed();
            int kept = 0;
            string folder = Folder(cache, c.system);
            if (!Directory.Exists(folder)) return 0;
            foreach (GameFile f in c.files)
            {
                string p = PathFor(cache, c.system, f.name);
                if (File.Exists(p))
                {
                    if (new FileInfo(p).Length == f.size && Sha1Hex(p) == f.sha1) File.Delete(p); else kept++;
                }
                string part = PathFor(cache, c.system, f.name + ".part");
                if (File.Exists(part)) File.Delete(part);
            }
            // A non-recursive delete fails while other files remain, including kept ones, and that
            // failure is swallowed.
            try { Directory.Delete(folder, false); } catch (IOException) { /* user files present */ }
            return kept;
        }
    }
}
