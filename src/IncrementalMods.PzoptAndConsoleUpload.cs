/*
 * Downloads and installs a PZ Optimization class archive that matches the game's revision, and
 * sends Project Zomboid console and launcher logs to an upload endpoint. For the install,
 * InstallPzopt picks an asset, either a pinned build or the newest matching release chosen by
 * SelectPzoptAsset. DownloadChecked then streams it through OpenHttps, which enforces the host
 * allow lists, and checks its SHA-256 before PzoptInstaller runs. For uploads, ReadConsoleTail
 * builds a ConsoleRecord holding a hash and an HMAC over the log tail. UploadConsoleTo checks both
 * values, redacts the text, signs it again and posts it. Small state files in the Zomboid folder
 * hold the client id and the hashes already sent, so the same content is not uploaded twice.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Web.Script.Serialization;

namespace ElvaLio
{
    public static partial class IncrementalMods
    {
        /// <summary>
        /// Accepts only the fixed release-download prefix followed by exactly "tag/name". The tag
        /// must be non-empty, at most 80 characters, and made of letters, digits, '.', '-' or '_'.
        /// The file part must equal the expected asset name exactly, so extra path segments, a
        /// different file or an empty tag are all refused.
        /// </summary>
        private static bool PzoptZipUrlOk(string url, string name)
        {
            const string pfx = "https://github.com/xD3I/PZ_Optimization/releases/download/";
            if (String.IsNullOrEmpty(url) || String.IsNullOrEmpty(name) || !url.StartsWith(pfx, StringComparison.Ordinal)) return false;
            string rest = url.Substring(pfx.Length);
            int slash = rest.IndexOf('/');
            // A slash at index 0 means an empty tag. A second slash means extra path segments.
            if (slash <= 0 || slash != rest.LastIndexOf('/')) return false;
            string tag = rest.Substring(0, slash);
            if (rest.Substring(slash + 1) != name || tag.Length > 80) return false;
            for (int i = 0; i < tag.Length; i++) { char c = tag[i]; if (!Char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '_') return false; }
            return true;
        }
        /// <summary>
        /// Returns the lowercase 64-digit hex hash from a "sha256:&lt;hex&gt;" digest, or "" for
        /// anything else. Callers test the length of the result rather than checking for null.
        /// </summary>
        private static string PzoptDigestHex(string digest)
        {
            // The length must be 71: seven characters of "sha256:" plus 64 hex digits.
            if (String.IsNullOrEmpty(digest) || !digest.StartsWith("sha256:", StringComparison.Ordinal) || digest.Length != 71) return "";
            string hash = digest.Substring(7).ToLowerInvariant();
            return Regex.IsMatch(hash, "^[0-9a-f]{64}\\z") ? hash : "";
        }
        /// <summary>
        /// Finds the asset named "pzopt-&lt;revision&gt;-classes.zip" in the newest non-draft,
        /// non-prerelease release, judged by published_at. Only that newest match counts. If its
        /// URL or checksum is rejected, the method throws with that reason and does not fall back
        /// to an older valid release.
        /// </summary>
        public static PzoptAsset SelectPzoptAsset(string releasesJson, string revision)
        {
            // The revision must be exactly ten lowercase hex digits, the same form
            // GameRevisionFromJar must produce for InstallPzopt to get this far.
            if (revision == null || !Regex.IsMatch(revision, "^[0-9a-f]{10}\\z"))
                throw new IOException("Could not read the game revision.");
            if (String.IsNullOrEmpty(releasesJson) || releasesJson.Length > 8 * 1024 * 1024)
                throw new IOException("Unexpected PZ Optimization release list.");
            PzoptReleaseList[] releases;
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // The size and recursion limits match the 8 MiB check above, so an oversized or
                // deeply nested list fails here and becomes the same IOException.
                ser.MaxJsonLength = 8 * 1024 * 1024;
                ser.RecursionLimit = 16;
                releases = ser.Deserialize<PzoptReleaseList[]>(releasesJson);
            }
            catch (Exception)
            {
                throw new IOException("Unexpected PZ Optimization release list.");
            }
            if (releases == null) throw new IOException("Unexpected PZ Optimization release list.");
            string name = "pzopt-" + revision + "-classes.zip", latest = "";
            PzoptAsset best = null;
            bool found = false;
            string refusal = null;
            for (int r = 0; r < releases.Length; r++)
            {
                PzoptReleaseList rel = releases[r];
                if (rel == null || rel.draft || rel.prerelease || rel.assets == null) continue;
                // A missing published_at becomes "". Any dated match therefore compares greater
                // and replaces it.
                string when = rel.published_at ?? "";
                for (int i = 0; i < rel.assets.Length; i++)
                {
                    PzoptReleaseAsset a = rel.assets[i];
                    if (a == null || a.name != name) continue;
                    // The ordinal string comparison picks the later timestamp when both use the
                    // same fixed-width format. If two timestamps are equal, the first one seen
                    // stays, because only a strictly greater value replaces it.
                    if (!found || String.CompareOrdinal(when, latest) > 0)
                    {
                        found = true;
                        latest = when;
                        string hash = PzoptDigestHex(a.digest);
                        if (!PzoptZipUrlOk(a.browser_download_url, name))
                        {
                            // Clearing best means a newer but unusable asset hides any older valid
                            // one. The stored refusal text then becomes the exception message.
                            best = null;
                            refusal = "PZ Optimization download address was rejected.";
                        }
                        else if (hash.Length != 64)
                        {
                            best = null;
                            refusal = "PZ Optimization release has no checksum.";
                        }
                        else
                        {
                            // Clears a refusal left by an older rejected asset, so the final throw
                            // only happens when the newest match is bad.
                            refusal = null;
                            best = new PzoptAsset { Name = name, Url = a.browser_download_url, Sha256 = hash };
                        }
                    }
                }
            }
            if (best == null) throw new IOException(refusal ?? "No PZ Optimization release matches this game revision.");
            return best;
        }

        /// <summary>
        /// The host must match an allow-list entry exactly, ignoring case. Subdomains and other
        /// schemes fail, and so does any string that does not parse as an absolute URI.
        /// </summary>
        static bool HttpsHostOk(string url, string[] hosts)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps) return false;
            for (int i = 0; i < hosts.Length; i++)
                if (String.Equals(u.Host, hosts[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// Returns an open 200 response that the caller must dispose. The loop allows five
        /// requests, so a chain needing a sixth request ends in the throw after the loop.
        /// </summary>
        static HttpWebResponse OpenHttps(string url, string accept, string[] hosts)
        {
            // Follow only HTTPS hops on the allow list; recheck every Location.
            string cur = url;
            for (int hops = 0; hops < 5; hops++)
            {
                if (!HttpsHostOk(cur, hosts)) throw new IOException("Unexpected PZ Optimization address.");
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(cur);
                req.Method = "GET";
                req.Timeout = 60000;
                req.ReadWriteTimeout = 120000;
                // Automatic redirects would skip the host check, so each Location is handled by
                // the loop instead.
                req.AllowAutoRedirect = false;
                // Turning off decompression keeps the received bytes equal to the published file.
                // That keeps ContentLength and the SHA-256 check meaningful.
                req.AutomaticDecompression = DecompressionMethods.None;
                req.UserAgent = "Valtario/3";
                if (!String.IsNullOrEmpty(accept)) req.Accept = accept;
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException wex)
                {
                    // An error status such as 404 arrives as a WebException that carries the
                    // response. It is closed and reported with its code. Network failures carry no
                    // response and report the exception message.
                    HttpWebResponse hr = wex.Response as HttpWebResponse;
                    if (hr != null)
                    {
                        int code = (int)hr.StatusCode;
                        try { hr.Close(); } catch (Exception) { }
                        throw new IOException("PZ Optimization download failed (" + code.ToString(CultureInfo.InvariantCulture) + ").");
                    }
                    throw new IOException("PZ Optimization download failed. " + wex.Message);
                }
                int status = (int)resp.StatusCode;
                // 301, 302, 303, 307 and 308 are treated as redirects. Any other non-200 status
                // falls through to the failure below.
                if (status == (int)HttpStatusCode.MovedPermanently || status == (int)HttpStatusCode.Redirect ||
                    status == (int)HttpStatusCode.RedirectMethod || status == (int)HttpStatusCode.TemporaryRedirect ||
                    status == 308)
                {
                    string loc = resp.Headers["Location"];
                    resp.Close();
                    if (String.IsNullOrEmpty(loc)) throw new IOException("PZ Optimization download failed.");
                    // A root-relative Location is joined to the current scheme and host. Any other
                    // relative form fails HttpsHostOk on the next pass, because it does not parse
                    // as an absolute URI.
                    if (loc.StartsWith("/", StringComparison.Ordinal))
                        loc = new Uri(cur).GetLeftPart(UriPartial.Authority) + loc;
                    cur = loc;
                    continue;
                }
                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    resp.Close();
                    throw new IOException("PZ Optimization download failed (" + status.ToString(CultureInfo.InvariantCulture) + ").");
                }
                return resp;
            }
            throw new IOException("PZ Optimization download failed.");
        }

        /// <summary>
        /// Streams the response into dest, which must not exist yet because of CreateNew. It
        /// enforces maxBytes both from the header and while copying, then compares the file hash
        /// with expectedSha. On any failure it deletes dest and rethrows, so a retry to the same
        /// path can create it again.
        /// </summary>
        static void DownloadChecked(string url, string dest, long maxBytes, string accept, string[] hosts, string expectedSha, Action<string, int> status, string label)
        {
            try
            {
                using (HttpWebResponse resp = OpenHttps(url, accept, hosts))
                {
                    // A ContentLength of -1 (unknown) passes this check. The running count in the
                    // loop still enforces the limit.
                    if (resp.ContentLength > maxBytes) throw new IOException("PZ Optimization download is larger than expected.");
                    using (Stream input = resp.GetResponseStream())
                    using (FileStream output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buf = new byte[81920];
                        long copied = 0;
                        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
                        // Starting at -200 makes the first chunk report at once. After that,
                        // reports come at most every 200 ms.
                        long shown = -200;
                        int n;
                        // When the length is unknown, progress is measured against maxBytes. For
                        // example, 40 MiB copied out of a 100 MiB limit shows 40%.
                        long total = resp.ContentLength > 0 ? resp.ContentLength : maxBytes;
                        while ((n = input.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Written as a subtraction so copied + n cannot overflow. This rejects
                            // a chunk that would push the total past maxBytes.
                            if (copied > maxBytes - n) throw new IOException("PZ Optimization download is larger than expected.");
                            output.Write(buf, 0, n);
                            copied += n;
                            if (status != null && clock.ElapsedMilliseconds - shown >= 200)
                            {
                                shown = clock.ElapsedMilliseconds;
                                // Progress is capped at 99 so the bar does not show completion
                                // before the checksum and install steps.
                                status(String.Format(CultureInfo.InvariantCulture, "{0}: {1:0.0} / {2:0.0} MB", label, copied / 1048576.0, total / 1048576.0), (int)Math.Min(99, copied * 100 / total));
                            }
                        }
                        // A body under 32 bytes is treated as no download at all.
                        if (copied < 32) throw new IOException("PZ Optimization download was empty.");
                    }
                }
                // The hash is checked only after the streams close, so Hash reads the complete
                // file. An empty expectedSha skips this check.
                if (!String.IsNullOrEmpty(expectedSha) && !String.Equals(Hash(dest), expectedSha, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("PZ Optimization download checksum failed.");
            }
            catch
            {
                try { if (File.Exists(dest)) File.Delete(dest); } catch (Exception) { }
                throw;
            }
        }

        /// <summary>
        /// The order of steps matters. The game must not be running, the revision is read from the
        /// jar, and an existing install ends the call early. Only then is an asset chosen,
        /// downloaded to a private temp folder and verified. The running state and the revision are
        /// checked again just before PzoptInstaller touches the game folder.
        /// </summary>
        public static void InstallPzopt(string gameDir, Action<string, int> status, Action<string> log)
        {
            if (String.IsNullOrEmpty(gameDir) || status == null || log == null) throw new IOException("Missing game folder.");
            ValidateAbsolutePath(gameDir);
            if (PlayLock.GameRunningIn(gameDir)) throw new IOException("Project Zomboid is already running. Close it first.");
            string revision = GameRevisionFromJar(SafePath(gameDir, "projectzomboid.jar"));
            if (revision.Length != 10) throw new IOException("Could not read the game revision from projectzomboid.jar.");
            if (PzoptInstalled(gameDir)) { log("PZ Optimization is already installed for game revision " + revision + "."); return; }

            status("Finding the PZ Optimization release...", 5);
            // Sets TLS 1.2 for every later request in the process, including the release lookup
            // and the download.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            PzoptAsset asset;
            // For this one revision, a configured direct URL and hash skip the release lookup
            // entirely.
            if (revision == "4a0e9546ec" && !String.IsNullOrEmpty(PzoptDirectUrl) && !String.IsNullOrEmpty(PzoptDirectSha256))
            {
                // Keep direct-install users on the immutable build tested with this release.
                asset = new PzoptAsset { Name = "pzopt-" + revision + "-classes.zip", Url = PzoptDirectUrl, Sha256 = PzoptDirectSha256 };
            }
            else
            {
                try
                {
                    string releasesJson;
                    using (HttpWebResponse resp = OpenHttps(PzoptReleasesUrl, "application/vnd.github+json", PzoptApiHosts))
                    using (Stream input = resp.GetResponseStream())
                    using (MemoryStream mem = new MemoryStream())
                    {
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = input.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Caps the release list at 8 MiB while reading, the same limit
                            // SelectPzoptAsset enforces.
                            if (mem.Length > 8 * 1024 * 1024 - n) throw new IOException("Unexpected PZ Optimization release list.");
                            mem.Write(buf, 0, n);
                        }
                        // The UTF-8 decoder is strict, so invalid bytes throw. The catch below
                        // then handles them like any other lookup failure.
                        releasesJson = new UTF8Encoding(false, true).GetString(mem.ToArray());
                    }
                    asset = SelectPzoptAsset(releasesJson, revision);
                }
                catch (Exception e)
                {
                    // Any lookup or selection failure, including a checksum refusal, falls back to
                    // the pinned build for this revision. Other revisions rethrow the original
                    // error.
                    if (revision == "4a0e9546ec" && !String.IsNullOrEmpty(PzoptDirectUrl) && !String.IsNullOrEmpty(PzoptDirectSha256))
                    {
                        // API rate limit, timeout, or proxy failure: use the build pinned with this release.
                        log("GitHub API release check unavailable (" + e.Message + "); using pinned PZ Optimization release.");
                        asset = new PzoptAsset { Name = "pzopt-" + revision + "-classes.zip", Url = PzoptDirectUrl, Sha256 = PzoptDirectSha256 };
                    }
                    else throw;
                }
            }

            // A fresh folder per run keeps CreateNew in DownloadChecked from colliding with
            // earlier files. The finally block deletes it whatever the outcome.
            string work = Path.Combine(Path.GetTempPath(), "LandaVel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                string zipPath = Path.Combine(work, asset.Name);
                try
                {
                    DownloadChecked(asset.Url, zipPath, PzoptZipMaxBytes, null, PzoptZipHosts, asset.Sha256, status, "Downloading PZ Optimization");
                }
                catch (Exception de)
                {
                    // The fallback is used only for the pinned revision, and only when the first
                    // URL was not already the fallback. It reuses the same zipPath, which works
                    // because the failed attempt deleted its partial file. The expected hash stays
                    // asset.Sha256.
                    if (revision == "4a0e9546ec" && asset.Url != PzoptDirectFallbackUrl && !String.IsNullOrEmpty(PzoptDirectFallbackUrl))
                    {
                        // Primary direct CDN failed (DNS, TLS, etc.).
                        log("Primary CDN download failed (" + de.Message + "); using R2 fallback...");
                        DownloadChecked(PzoptDirectFallbackUrl, zipPath, PzoptZipMaxBytes, null, PzoptZipHosts, asset.Sha256, status, "Downloading PZ Optimization (fallback)");
                    }
                    else throw;
                }

                status("Installing PZ Optimization...", 85);
                // PZ writes into projectzomboid.jar while running; never replace its classes underneath a player.
                if (PlayLock.GameRunningIn(gameDir)) throw new IOException("Project Zomboid is already running. Close it first.");
                // If the jar's revision changed while downloading, the zip no longer matches the
                // game, so the install stops.
                if (GameRevisionFromJar(SafePath(gameDir, "projectzomboid.jar")) != revision)
                    throw new IOException("The game changed during the download. Retry optimization.");
                PzoptInstaller.Install(gameDir, zipPath, revision);
                // Confirms the install through the same check that makes a later call return
                // early.
                if (!PzoptInstalled(gameDir)) throw new IOException("PZ Optimization install did not finish.");
                log("PZ Optimization is installed for game revision " + revision + ".");
            }
            finally
            {
                try { if (Directory.Exists(work)) Directory.Delete(work, true); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Characters are filtered first and the cap is checked after each one, so the result holds
        /// at most 40 kept characters before trimming. For example, "  Bob's PC!" becomes "  Bobs
        /// PC" and then "Bobs PC". Null or empty input gives "".
        /// </summary>
        public static string ConsoleIdentityLabel(string value)
        {
            // Keeps only letters, digits and a few separators, at most 40 characters.
            if (String.IsNullOrEmpty(value)) return "";
            StringBuilder clean = new StringBuilder();
            foreach (char ch in value)
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '.' || ch == '-' || ch == '_' || ch == ' ') clean.Append(ch);
                if (clean.Length >= 40) break;
            }
            return clean.ToString().Trim();
        }

        /// <summary>
        /// Requires exactly 32 lowercase hex digits, the form LoadOrCreateClientIdFile writes. An
        /// id of only zeros is refused.
        /// </summary>
        public static bool ClientIdOk(string id)
        {
            return id != null && Regex.IsMatch(id, "^[0-9a-f]{32}\\z") && id != new string('0', 32);
        }

        public static string Sha256Hex(byte[] data)
        {
            // Returns 64 lowercase hex digits. This lowercase form is what ConsoleMac and the
            // state files compare against.
            if (data == null) throw new IOException("Missing console.");
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Keeps the last maxBytes bytes, since the newest log lines are at the end. An input that
        /// already fits is returned as the same array. For example, 100 bytes with a limit of 40
        /// gives bytes 60 through 99.
        /// </summary>
        public static byte[] ConsoleTail(byte[] data, int maxBytes)
        {
            if (data == null || maxBytes < 32) throw new IOException("Invalid console size.");
            if (data.Length <= maxBytes) return data;
            byte[] tail = new byte[maxBytes];
            Buffer.BlockCopy(data, data.Length - maxBytes, tail, 0, maxBytes);
            return tail;
        }

        /// <summary>
        /// Checks the size range first. It then rejects data where more than 1% of the bytes are
        /// zero, for example 101 zeros in 10,000 bytes. Finally it looks for log-level markers, or
        /// version details, in the first 64 KiB decoded as UTF-8.
        /// </summary>
        public static bool LooksLikeConsole(byte[] data)
        {
            if (data == null || data.Length < 32 || data.Length > ConsoleUploadMaxBytes) return false;
            int controls = 0;
            for (int i = 0; i < data.Length; i++) if (data[i] == 0) controls++;
            if (controls * 100 > data.Length) return false;
            int probeLength = Math.Min(data.Length, 65536);
            string probe = Encoding.UTF8.GetString(data, 0, probeLength);
            return probe.IndexOf("LOG  :", StringComparison.Ordinal) >= 0 || probe.IndexOf("WARN  :", StringComparison.Ordinal) >= 0 || probe.IndexOf("ERROR:", StringComparison.Ordinal) >= 0 || (probe.IndexOf("version=", StringComparison.Ordinal) >= 0 && (probe.IndexOf("demo=", StringComparison.Ordinal) >= 0 || probe.IndexOf("cachedir", StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>
        /// Parses the 64-character hex constant into 32 key bytes two digits at a time. A malformed
        /// digit makes Convert.ToByte throw.
        /// </summary>
        private static byte[] ConsoleMacKey()
        {
            if (ConsoleMacKeyHex.Length != 64) throw new IOException("Invalid console key.");
            byte[] key = new byte[32];
            for (int i = 0; i < key.Length; i++) key[i] = Convert.ToByte(ConsoleMacKeyHex.Substring(i * 2, 2), 16);
            return key;
        }

        /// <summary>
        /// Signs the client id, the body hash, the original size and the body length, joined by
        /// newlines, with HMAC-SHA256. The result is lowercase hex, so a change to any field
        /// changes the MAC. The guard requires originalSize to be at least bodyLength, which is why
        /// callers raise originalSize to cover the body.
        /// </summary>
        public static string ConsoleMac(string clientId, string sha256, long originalSize, int bodyLength)
        {
            if (!ClientIdOk(clientId) || !Digest(sha256) || originalSize < bodyLength || bodyLength < 0) throw new IOException("Invalid console record.");
            string input = clientId + "\n" + sha256 + "\n" + originalSize.ToString(CultureInfo.InvariantCulture) + "\n" + bodyLength.ToString(CultureInfo.InvariantCulture);
            using (System.Security.Cryptography.HMACSHA256 hmac = new System.Security.Cryptography.HMACSHA256(ConsoleMacKey()))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.ASCII.GetBytes(input))).Replace("-", "").ToLowerInvariant();
        }

        public static void WriteLauncherLog(string zomboidDir, string text)
        {
            // All whitespace, including newlines, is collapsed to single spaces, so each call adds
            // exactly one line. The "LOG  :" prefix matches a marker LooksLikeConsole looks for.
            string line = "LOG  : Launcher " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + Regex.Replace(text ?? "", "\\s+", " ").Trim() + "\r\n";
            // The same lock guards the read in UploadLauncherLog, so a rotation or append cannot
            // interleave with that read.
            lock (launcherLogGate)
            {
                try
                {
                    Directory.CreateDirectory(zomboidDir);
                    string path = SafePath(zomboidDir, "valtario-launcher.log");
                    // Once the log passes LauncherLogLimit, it replaces the previous .old file and
                    // a new log starts. Errors are swallowed, so logging never breaks the caller.
                    if (File.Exists(path) && new FileInfo(path).Length > LauncherLogLimit)
                    {
                        string old = SafePath(zomboidDir, "valtario-launcher.log.old");
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                    File.AppendAllText(path, line, new UTF8Encoding(false));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Returns DiagnosticPrivacy.Disabled when uploads are off. It returns 0 when there is no
        /// file, the tail is not console-like, or the tail matches the one last sent. Otherwise it
        /// returns the HTTP status.
        /// </summary>
        public static int UploadLauncherLog(string zomboidDir, string windowsUser, string machine)
        {
            if (!DiagnosticPrivacy.Allowed(zomboidDir)) return DiagnosticPrivacy.Disabled;
            string path = SafePath(zomboidDir, "valtario-launcher.log");
            if (!File.Exists(path)) return 0;
            ConsoleRecord record;
            lock (launcherLogGate) record = ReadConsoleTail(path, LoadOrCreateConsoleClientId(zomboidDir));
            if (record == null) return 0;
            string statePath = SafePath(zomboidDir, ".valtario-launcher-log-state");
            // The state file holds the hash of the last tail uploaded successfully. It is written
            // only after a 200 or 204 response, so a failed upload is tried again next time.
            if (File.Exists(statePath) && File.ReadAllText(statePath).Trim() == record.Sha256) return 0;
            record.WindowsUser = ConsoleIdentityLabel(windowsUser);
            record.Machine = ConsoleIdentityLabel(machine);
            record.When = "check";
            int code = UploadConsole(record);
            if (code == 200 || code == 204) File.WriteAllText(statePath, record.Sha256, new UTF8Encoding(false));
            return code;
        }

        public static string LoadOrCreateConsoleClientId(string zomboidDir)
        {
            return LoadOrCreateClientIdFile(zomboidDir, ".valtario-console-id");
        }

        /// <summary>
        /// Returns the stored id if it is valid. Otherwise it writes a new random id through a
        /// uniquely named staging file and moves it into place only when no file exists yet. It
        /// then reads the file back. An existing invalid file is never overwritten, so in that case
        /// the method throws.
        /// </summary>
        public static string LoadOrCreateClientIdFile(string zomboidDir, string idFile)
        {
            ValidateAbsolutePath(zomboidDir);
            Directory.CreateDirectory(zomboidDir);
            string path = SafePath(zomboidDir, idFile);
            if (File.Exists(path))
            {
                // ReadWrite sharing lets another process that is writing or holding the file open
                // not block this read.
                using (FileStream existing = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(existing, Encoding.UTF8, false))
                {
                    string cur = reader.ReadToEnd().Trim().ToLowerInvariant();
                    if (ClientIdOk(cur)) return cur;
                }
            }
            // 16 random bytes give exactly the 32 hex digits ClientIdOk requires.
            byte[] raw = new byte[16];
            using (System.Security.Cryptography.RNGCryptoServiceProvider rnd = new System.Security.Cryptography.RNGCryptoServiceProvider()) rnd.GetBytes(raw);
            string id = BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
            if (!ClientIdOk(id)) throw new IOException("Could not create a console client id.");
            string staged = SafePath(zomboidDir, idFile + "-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (FileStream fs = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false))) sw.Write(id);
            // A file already here is either invalid or was written by another caller in the
            // meantime. Either way the staged id is discarded, and the re-read below decides the
            // outcome.
            if (File.Exists(path))
            {
                try { File.Delete(staged); }
                catch (Exception) { }
            }
            else
            {
                File.Move(staged, path);
            }
            if (File.Exists(path))
            {
                string cur = File.ReadAllText(path).Trim().ToLowerInvariant();
                if (ClientIdOk(cur)) return cur;
            }
            throw new IOException("Stored support ID is invalid; contact an admin before replacing it.");
        }

        /// <summary>
        /// Returns "" when there is no state file or it holds no valid hash, so callers can compare
        /// the result directly with a new hash.
        /// </summary>
        public static string RememberedConsoleSha(string zomboidDir)
        {
            string path = SafePath(zomboidDir, ".valtario-console-state");
            if (!File.Exists(path)) return "";
            string value = File.ReadAllText(path).Trim().ToLowerInvariant();
            return Digest(value) ? value : "";
        }

        /// <summary>
        /// Writes to a staging file first, then swaps it in with File.Replace or moves it into
        /// place. The state file always holds a complete hash.
        /// </summary>
        public static void RememberConsoleSha(string zomboidDir, string sha256)
        {
            if (!Digest(sha256)) throw new IOException("Invalid console checksum.");
            string path = SafePath(zomboidDir, ".valtario-console-state");
            string staged = SafePath(zomboidDir, ".valtario-console-state-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (FileStream fs = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false))) sw.Write(sha256);
            if (File.Exists(path)) File.Replace(staged, path, null);
            else File.Move(staged, path);
        }

        /// <summary>
        /// Reads the end of the file, limited first by ConsoleOriginalMaxBytes and then by
        /// ConsoleUploadMaxBytes. For example, with a 5 MB file and a 1 MB upload cap, it reads the
        /// last 1 MB. It returns null for files under 32 bytes, short reads or data that does not
        /// look like a console log.
        /// </summary>
        public static ConsoleRecord ReadConsoleTail(string path, string clientId)
        {
            if (!ClientIdOk(clientId)) throw new IOException("Invalid console client id.");
            ValidateAbsolutePath(path);
            // ReadWrite sharing lets the game keep writing its console log while the tail is read.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long length = fs.Length;
                if (length < 32) return null;
                long originalSize = length > ConsoleOriginalMaxBytes ? ConsoleOriginalMaxBytes : length;
                int readLength = (int)Math.Min(originalSize, ConsoleUploadMaxBytes);
                long start = length - readLength;
                if (start < 0) start = 0;
                fs.Seek(start, SeekOrigin.Begin);
                byte[] tail = new byte[readLength];
                int filled = 0;
                while (filled < readLength)
                {
                    int read = fs.Read(tail, filled, readLength - filled);
                    // If the file shrinks while being read, the method gives up rather than
                    // returning a partial buffer.
                    if (read <= 0) return null;
                    filled += read;
                }
                if (!LooksLikeConsole(tail)) return null;
                ConsoleRecord record = new ConsoleRecord();
                record.ZomboidDir = Path.GetDirectoryName(path);
                record.ClientId = clientId;
                record.Body = tail;
                record.OriginalSize = originalSize;
                record.Sha256 = Sha256Hex(tail);
                record.Truncated = length > readLength;
                // The MAC covers the raw tail. UploadConsoleTo checks it against these same fields
                // before redacting and signing again.
                record.Mac = ConsoleMac(clientId, record.Sha256, record.OriginalSize, tail.Length);
                return record;
            }
        }

        public static int UploadConsole(ConsoleRecord record)
        {
            return UploadConsoleTo(ConsoleUploadUrl, record);
        }

        /// <summary>
        /// Returns Disabled when privacy blocks the upload, and otherwise the HTTP status code,
        /// including error codes. It throws only for a bad record or when no response arrives. The
        /// record's own hash and MAC must match its fields, and the sent body is then redacted and
        /// signed again with the stored client id.
        /// </summary>
        public static int UploadConsoleTo(string url, ConsoleRecord record)
        {
            if (record == null || !DiagnosticPrivacy.Allowed(record.ZomboidDir)) return DiagnosticPrivacy.Disabled;
            if (record.Body == null || String.IsNullOrEmpty(url)) throw new IOException("Missing console record.");
            if (!LooksLikeConsole(record.Body)) throw new IOException("The console record does not look like a Project Zomboid log.");
            if (Sha256Hex(record.Body) != record.Sha256 || ConsoleMac(record.ClientId, record.Sha256, record.OriginalSize, record.Body.Length) != record.Mac)
                throw new IOException("Console record checksum did not match.");
            string clientId = LoadOrCreateConsoleClientId(record.ZomboidDir);
            // Redaction can make the text longer, so the result is cut back to the upload limit
            // before it is hashed.
            byte[] body = ConsoleTail(Encoding.UTF8.GetBytes(DiagnosticPrivacy.Redact(Encoding.UTF8.GetString(record.Body))), ConsoleUploadMaxBytes);
            // Raising originalSize to at least the body length keeps the size rule in ConsoleMac
            // valid after redaction.
            long originalSize = Math.Max(record.OriginalSize, body.Length);
            string sha = Sha256Hex(body);
            string mac = ConsoleMac(clientId, sha, originalSize, body.Length);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            // Redirects are not followed, so a 3xx status is returned to the caller as-is.
            req.AllowAutoRedirect = false;
            req.UserAgent = "Valtario/3";
            req.ContentType = "text/plain";
            req.ContentLength = body.Length;
            req.ServicePoint.Expect100Continue = false;
            req.Headers["X-Valtario-Client"] = clientId;
            req.Headers["X-Valtario-Sha256"] = sha;
            req.Headers["X-Valtario-Original-Size"] = originalSize.ToString(CultureInfo.InvariantCulture);
            req.Headers["X-Valtario-Mac"] = mac;
            if (!String.IsNullOrEmpty(record.When)) req.Headers["X-Valtario-When"] = DiagnosticPrivacy.Redact(record.When);
            if (!String.IsNullOrEmpty(record.Request)) req.Headers["X-Valtario-Request"] = record.Request;
            if (!String.IsNullOrEmpty(record.NoteB64)) req.Headers["X-Valtario-Note-B64"] = DiagnosticPrivacy.RedactBase64(record.NoteB64);
            if (!String.IsNullOrEmpty(record.ReasonB64)) req.Headers["X-Valtario-Reason-B64"] = DiagnosticPrivacy.RedactBase64(record.ReasonB64);
            // Checks privacy again just before the body is written, so a setting changed during
            // preparation still stops the upload.
            if (!DiagnosticPrivacy.Allowed(record.ZomboidDir)) return DiagnosticPrivacy.Disabled;
            using (Stream input = req.GetRequestStream()) input.Write(body, 0, body.Length);
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) return (int)resp.StatusCode;
            }
            catch (WebException wex)
            {
                HttpWebResponse hr = wex.Response as HttpWebResponse;
                if (hr != null) { int code = (int)hr.StatusCode; try { hr.Close(); } catch (Exception) { } return code; }
                throw new IOException("Console record was not saved. " + wex.Message);
            }
        }

        /// <summary>
        /// Copies a crash report no larger than HsErrCopyMax into zomboidDir under a name with the
        /// "valtario-" prefix, going through a temp file that the finally block removes if the move
        /// fails. It then prunes older kept copies. Any error makes it return null instead of
        /// throwing.
        /// </summary>
        public static string KeepFullCrashReport(string report, string zomboidDir)
        {
            try
            {
                if (new FileInfo(report).Length > HsErrCopyMax) return null;
                string keepName = "valtario-" + Path.GetFileName(report);
                string keep = SafePath(zomboidDir, keepName);
                string tempKeep = keep + ".valtario-" + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.Copy(report, tempKeep, true);
                    if (File.Exists(keep)) File.Delete(keep);
                    File.Move(tempKeep, keep);
                }
                finally
                {
                    if (File.Exists(tempKeep)) File.Delete(tempKeep);
                }
                List<string> old = new List<string>();
                foreach (string f in Directory.GetFiles(zomboidDir, "valtario-hs_err_pid*.log"))
                    if (!String.Equals(f, keep, StringComparison.OrdinalIgnoreCase)) old.Add(f);
                // Sorts newest first by write time. Equal times are broken by descending name so
                // the order is always the same.
                old.Sort((a, b) => { int x = File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)); return x == 0 ? String.CompareOrdinal(b, a) : x; });
                // Deletion starts at index HsErrKeep - 1, so the new copy plus the HsErrKeep - 1
                // newest older ones remain. For example, with HsErrKeep = 3, the two newest older
                // copies are kept.
                for (int i = HsErrKeep - 1; i < old.Count; i++)
                {
                    try { File.Delete(old[i]); }
                    catch (Exception) { }
                }
                return keep;
            }
            catch (Exception) { return null; }
        }
    }
}
