using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ElvaLio
{
    public static partial class IncrementalMods
    {
        public static byte[] FetchMetadata(string[] urls, string label, Action<string, int> status,
            Func<System.Net.HttpWebResponse, System.Net.HttpWebRequest, byte[]> read)
        {
            // Ordinary connection drops and CDN stalls happen. Every candidate is tried up to three times, and the
            // status callback reports each retry so a silent pause does not look like a hang.
            Exception last = null;
            for (int attempt = 1; attempt <= MetadataAttempts; attempt++)
            {
                // The pause comes before retries only, never before the first attempt, and every
                // URL is tried again on each round.
                if (attempt > 1)
                {
                    status(label + ": retrying (" + attempt + "/" + MetadataAttempts + ")", 0);
                    if (MetadataRetryPauseMs > 0) Thread.Sleep(MetadataRetryPauseMs);
                }
                foreach (string url in urls)
                {
                    System.Net.HttpWebRequest request = null;
                    try
                    {
                        RaiseConnectionLimit(url);
                        request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                        request.Timeout = MetadataStallMs;
                        request.ReadWriteTimeout = MetadataStallMs;
                        // Redirects are refused, so only the listed candidate hosts are ever
                        // contacted.
                        request.AllowAutoRedirect = false;
                        request.KeepAlive = false;
                        request.UserAgent = "Valtario/2";
                        request.AutomaticDecompression = System.Net.DecompressionMethods.GZip
                            | System.Net.DecompressionMethods.Deflate;
                        // Overall ceiling: a drop past the stall timeout can recover, but never longer than the cap.
                        using (var cap = new Timer(pending => { try { ((System.Net.HttpWebRequest)pending).Abort(); } catch { } }, request, MetadataCapMs, Timeout.Infinite))
                        using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                            return read(response, request);
                    }
                    catch (Exception error) { last = error; if (request != null) { try { request.Abort(); } catch { } } }
                }
            }
            // Only the last error is reported, even when earlier candidates failed for other
            // reasons.
            throw new System.IO.IOException(label + " could not be downloaded after " + MetadataAttempts + " attempts: " + (last == null ? "unknown error" : last.Message), last);
        }

        private static byte[] FetchBounded(string url, long limit, bool exact)
        {
            // A declared Content-Length above the limit is refused before reading; CopyBounded bounds the body itself.
            return FetchMetadata(MetadataCandidates(url), "Verifying the Valtario release signature",
                delegate(string m, int p) { }, delegate(System.Net.HttpWebResponse response, System.Net.HttpWebRequest req)
            {
                // A declared length of -1, meaning unknown, passes this check, and CopyBounded
                // still limits the body.
                if (response.StatusCode != System.Net.HttpStatusCode.OK || response.ContentLength > limit)
                    throw new IOException("Unexpected Valtario release response.");
                using (Stream responseStream = response.GetResponseStream())
                using (MemoryStream stream = new MemoryStream())
                {
                    CopyBounded(responseStream, stream, limit, exact);
                    return stream.ToArray();
                }
            });
        }

        private static byte[] FetchManifest(string url, long size, Action<string, int> status)
        {
            return FetchManifestFrom(MetadataCandidates(url), size, status);
        }

        public static byte[] FetchManifestFrom(string[] urls, long size, Action<string, int> status)
        {
            // Signed sizes are an operator claim, not a trusted limit: a broken publish or compromised key
            // must not turn one release check into unbounded memory and disk use.
            if (size < 1 || size > 67108864L) throw new IOException("Unexpected Valtario release response.");
            return FetchMetadata(urls, "Checking the authenticated mod manifest", status,
                delegate(System.Net.HttpWebResponse response, System.Net.HttpWebRequest req)
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK || response.ContentLength > size)
                    throw new IOException("Unexpected Valtario release response.");
                using (Stream responseStream = response.GetResponseStream())
                using (MemoryStream stream = new MemoryStream())
                {
                    // The body is read in steps so progress can be reported and the size and time limits enforced.
                    byte[] buffer = new byte[81920];
                    long total = 0;
                    int count;
                    System.Diagnostics.Stopwatch stuck = System.Diagnostics.Stopwatch.StartNew();
                    // Starting at -200 makes the first chunk report progress at once, because
                    // elapsed minus -200 is already at least 200.
                    long lastProgress = -200;
                    while ((count = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The stopwatch is only checked after each read returns, so a read that
                        // blocks is bounded by the request's stall timeout and the abort timer,
                        // not by this line.
                        if (stuck.ElapsedMilliseconds > MetadataCapMs) throw new TimeoutException("The download took longer than " + (MetadataCapMs / 1000) + " seconds.");
                        // The check is made before the write, so a body one byte over the signed
                        // size fails without being buffered. With size 1000 and total 990, a
                        // 20-byte read stops here.
                        if (count > size - total) throw new IOException("Content exceeds its permitted size.");
                        stream.Write(buffer, 0, count);
                        total += count;
                        // At most four progress updates a second.
                        if (stuck.ElapsedMilliseconds - lastProgress >= 200) { lastProgress = stuck.ElapsedMilliseconds; status(string.Format("Checking the authenticated mod manifest: {0:0.0} / {1:0.0} MB", total / 1048576.0, size / 1048576.0), (int)(total * 100 / size)); }
                    }
                    // A body that ends early is refused even with a 200 status, because the signed
                    // size must be matched exactly and not just bounded.
                    if (total != size) throw new IOException("Content is shorter than its declared size.");
                    return stream.ToArray();
                }
            });
        }
        private static void SaveReleaseCheckpoint(string root, string state, string text)
        {
            // A fresh GUID name together with CreateNew means the temp file can never overwrite an
            // existing file.
            string temp = SafePath(root, ".valtario-trust-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { var bytes = new UTF8Encoding(false, true).GetBytes(text); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                ValidateAbsolutePath(state);
                if (File.Exists(state)) File.Replace(temp, state, null); else File.Move(temp, state);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Steam installs: verifies the signed manifest, has Steam prepare every declared Workshop item,
        /// and records the Workshop ownership file for the release.
        /// </summary>
        public static void SyncNative(string root, string game, Action<string, int> status, Action<string> log)
        {
            // The game must be closed first, because Workshop items cannot be prepared while it
            // holds them open.
            EnsureGameClosed();
            WithVerifiedManifest(root, status, delegate(string manifest)
            {
                Pack pack = Parse(manifest, Path.Combine(root, "mods"));
                var ids = new List<string>();
                foreach (var item in pack.items) ids.Add(item.id);
                Action<string, int> showTop = delegate(string message, int percent)
                {
                    // Show each item's top folder beside its id.
                    foreach (var item in pack.items)
                        if (item.files.Length > 0) message = message.Replace("| " + item.id + " |",
                            "| " + TopFolder(item.files[0].path) + " (" + item.id + ") |");
                    status(message, percent);
                };
                var progress = SteamWorkshopNative.Prepare(game, ids, showTop);
                // Every declared item must come back ready; anything else stops the launch.
                if (progress.Count != ids.Count) throw new IOException("Steam Workshop readiness changed. Try again before launching.");
                foreach (string id in ids)
                    if (!progress.ContainsKey(id) || string.IsNullOrEmpty(progress[id])) throw new IOException("Steam Workshop readiness changed. Try again before launching.");
                string ownerFile = SafePath(root, ".valtario-native-workshop.json"), ownerTemp = SafePath(root, ".valtario-native-workshop.tmp");
                File.WriteAllText(ownerTemp, Json().Serialize(new { manifest = 1, release = pack.release, workshopIds = ids.ToArray(), transfer = "Steam Workshop" }), new UTF8Encoding(false));
                // Replace is the atomic write here, Move is the first-install case with nothing to shadow.
                if (File.Exists(ownerFile))
                    File.Replace(ownerTemp, ownerFile, null);
                else
                    File.Move(ownerTemp, ownerFile);
                status("Steam Workshop mods are installed. Ready to launch.", 100);
                log("Steam manages Workshop delivery and the game's normal version checks remain active.");
            });
        }

        public static void Sync(string root, Action<string, int> status, Action<string> log)
        {
            WithVerifiedManifest(root, status, delegate(string manifest) { SyncFromManifest(root, manifest, status, log); });
        }

        public static void SyncChanged(string root, Action<string, int> status, Action<string> log)
        {
            WithVerifiedManifest(root, status, delegate(string manifest) { SyncChangedFromManifest(root, manifest, status, log); });
        }

        /// <summary>
        /// True only when the installed receipt is byte-for-byte the current authenticated manifest, so every
        /// declared mod is already on disk and a start may skip synchronization entirely. A wrong size or checksum,
        /// an unreadable receipt, a foreign release id, a stale Steam record, or a recorded top folder that no
        /// longer exists answers false and the caller falls through to the normal synchronization.
        /// </summary>
        public static bool ReceiptIsCurrent(string root, ReleaseDescriptor release)
        {
            if (release == null || release.manifestSize < 1 || release.manifestSize > 67108864L
                || !Digest(release.manifestSha256) || !Digest(release.release)) return false;
            string file = SafePath(root, ".valtario-installed.json");
            if (!File.Exists(file)) return false;
            // No JSON is parsed here: a streamed digest and a bounded byte scan instead.
            if (new FileInfo(file).Length != release.manifestSize) return false;
            string digest;
            using (HashAlgorithm sha = NewSha256())
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan))
                digest = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            if (digest != release.manifestSha256) return false;
            byte[] receipt;
            // The digest matched, but the file can still change or shrink before this second read.
            // A short read then answers false rather than throwing.
            try { receipt = ReadReceiptBytes(file); } catch (IOException) { return false; }
            if (!HasReleaseId(receipt, release.release)) return false;
            var folders = TopFolders(receipt);
            // A receipt with no recognisable top folder is never treated as current, even when its
            // digest matches.
            if (folders.Count == 0) return false;
            // Folders Steam serves are covered by the Steam record for this release, as long as every recorded
            // item is still subscribed and still serves what was recorded. A record for another release, or an
            // unreadable record file, answers false.
            SteamServedRecord served = ReadSteamServed(root);
            // A missing record file counts as no Steam items. A record file that exists but cannot
            // be read answers false, and so does a record for another release.
            if (served == null ? File.Exists(SafePath(root, SteamServedFile)) : served.release != release.release) return false;
            if (served != null && served.items.Count > 0)
            {
                var current = ReadSteamItems(SteamWorkshopRoots());
                string account = SteamAccount();
                foreach (var item in served.items)
                {
                    SteamItemState state;
                    if (!current.TryGetValue(item.Key, out state) || !SteamStillServes(item.Value, state, account)) return false;
                    // Folders Steam serves for this release are dropped from the on-disk check, so
                    // only folders the launcher wrote itself must exist under mods.
                    foreach (string top in item.Value.tops) folders.Remove(top);
                }
            }
            string mods = SafePath(root, "mods");
            foreach (string folder in folders)
                if (!Directory.Exists(SafePath(mods, folder))) return false;
            return true;
        }

        // The receipt is at most 64 MiB, so reading it whole is safe; the byte scans below then pick out the
        // release id and each "path" value without building any multi-megabyte string or object tree.
        private static byte[] ReadReceiptBytes(string path)
        {
            ValidateAbsolutePath(path);
            long length = new FileInfo(path).Length;
            // Anything under two bytes cannot be a JSON object, so it is refused along with
            // anything over the ceiling.
            if (length < 2 || length > 67108864L) throw new IOException("Manifest exceeds permitted size.");
            byte[] data = new byte[length];
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan))
            { int filled = 0; while (filled < data.Length) { int count = stream.Read(data, filled, data.Length - filled); if (count <= 0) throw new IOException("Manifest is shorter than its size."); filled += count; } }
            return data;
        }
        private static int FindAscii(byte[] data, byte[] token, int start)
        {
            // When the token is longer than the data, last is negative and the loop does not run,
            // so the method returns -1.
            int last = data.Length - token.Length;
            for (int index = start; index <= last; index++)
                if (data[index] == token[0])
                {
                    bool same = true;
                    for (int i = 1; i < token.Length; i++) if (data[index + i] != token[i]) { same = false; break; }
                    if (same) return index;
                }
            return -1;
        }
        private static int SkipJsonSpace(byte[] data, int i)
        {
            while (i < data.Length)
            {
                byte b = data[i];
                // These are the four JSON whitespace bytes: space, tab, carriage return and line
                // feed.
                if (b != 0x20 && b != 0x09 && b != 0x0D && b != 0x0A) break;
                i++;
            }
            return i;
        }
        // True when some "release" field's string value is byte-for-byte the expected id.
        private static bool HasReleaseId(byte[] data, string releaseId)
        {
            // The id must pass the Digest check before it is embedded in the search bytes, so it
            // cannot contain quotes or other characters that would change the token.
            if (data == null || !Digest(releaseId)) return false;
            byte[] name = Encoding.ASCII.GetBytes("\"release\"");
            byte[] exact = Encoding.ASCII.GetBytes("\"" + releaseId + "\"");
            int at = 0;
            while ((at = FindAscii(data, name, at)) >= 0)
            {
                int colon = SkipJsonSpace(data, at + name.Length);
                if (colon < data.Length && data[colon] == 0x3A)
                {
                    int p = SkipJsonSpace(data, colon + 1);
                    // The expected value is matched only when it starts right after the colon and
                    // optional whitespace. A match elsewhere in the file does not count.
                    if (p + exact.Length <= data.Length)
                    {
                        bool same = true;
                        for (int i = 0; i < exact.Length; i++) if (data[p + i] != exact[i]) { same = false; break; }
                        if (same) return true;
                    }
                }
                // Skipping only the token length lets overlapping or later "release" fields still
                // be examined.
                at += name.Length;
            }
            return false;
        }
        // Every top-level folder a downloaded file may write: the segment before the first '/' in each
        // "path" value of the signed manifest. A value with a quote or an escape before its first '/' is skipped.
        private static HashSet<string> TopFolders(byte[] data)
        {
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (data == null) return folders;
            byte[] name = Encoding.ASCII.GetBytes("\"path\"");
            int at = 0;
            while ((at = FindAscii(data, name, at)) >= 0)
            {
                int colon = SkipJsonSpace(data, at + name.Length);
                if (colon >= data.Length || data[colon] != 0x3A) { at += name.Length; continue; }
                int quote = SkipJsonSpace(data, colon + 1);
                if (quote >= data.Length || data[quote] != 0x22) { at += name.Length; continue; }
                int start = quote + 1, end = start;
                while (end < data.Length && data[end] != 0x2F && data[end] != 0x22 && data[end] != 0x5C) end++;
                if (end < data.Length && data[end] == 0x2F && end > start)
                {
                    string top = Encoding.ASCII.GetString(data, start, end - start);
                    // Segments such as "." and "..", and any segment holding a drive colon, are
                    // left out so the existence check never looks outside mods.
                    if (top != "." && top != ".." && top.IndexOf(':') < 0) folders.Add(top);
                }
                // When end stops at a quote or backslash inside the value, the scan resumes there
                // instead of re-reading the same "path" token. Since end is greater than at, the
                // loop always makes progress.
                at = end > at ? end : at + name.Length;
            }
            return folders;
        }
        public static bool MatchesCurrentRelease(string root, Action<string, int> status, Action<string> log)
        {
            bool matched = false;
            WithAuthenticatedRelease(root, status, delegate(ReleaseDescriptor release)
            {
                // Runs under the trust lock, so the receipt check sees the release checkpoint just
                // saved.
                matched = ReceiptIsCurrent(root, release);
                if (matched)
                {
                    status("Installed release matches. Starting without another file check.", 100);
                    log("Installed receipt matches signed release " + release.release + ". File contents were not read again.");
                }
                else log("Installed receipt is missing or is not the current signed release. Comparing mod hashes.");
            });
            return matched;
        }

        // Downloads and verifies the signed release, checks it against the stored one, stores it, and runs
        // the action while holding the trust lock.
        private static void WithAuthenticatedRelease(string root, Action<string, int> status, Action<ReleaseDescriptor> then)
        {
            // TLS 1.2 for every request this class makes.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            status("Verifying the Valtario release signature...", 0);
            string text = new UTF8Encoding(false, true).GetString(FetchBounded(ReleaseUrl, 16384, false));
            ReleaseDescriptor release = VerifyRelease(text, DateTime.UtcNow);
            ValidateAbsolutePath(root);
            Directory.CreateDirectory(root);
            // The lock file is opened with FileShare.None, so a second launcher instance fails
            // here. The stored release is never read and replaced by two processes at once.
            using (new FileStream(SafePath(root, ".valtario-trust.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                string state = SafePath(root, ".valtario-release.json");
                if (File.Exists(state))
                {
                    string previous;
                    using (var read = File.OpenRead(state)) using (var memory = new MemoryStream()) { CopyBounded(read, memory, 16384, false); previous = new UTF8Encoding(false, true).GetString(memory.ToArray()); }
                    // The stored release is checked against the new one before it is replaced.
                    CheckReleaseOrder(release, VerifyReleaseCore(previous, ReleasePublicKey, DateTime.UtcNow, false));
                }
                // The checkpoint is saved only after the ordering check passes, so a refused
                // release never overwrites the stored one.
                SaveReleaseCheckpoint(root, state, text);
                then(release);
            }
        }

        private static void WithVerifiedManifest(string root, Action<string, int> status, Action<string> useManifest)
        {
            WithAuthenticatedRelease(root, status, delegate(ReleaseDescriptor release)
            {
                // A cached manifest is reused when its size and SHA-256 match the signed release.
                status("Checking the authenticated mod manifest...", 0);
                byte[] manifestBytes = null;
                string manifestFile = SafePath(root, ".valtario-native-manifest.json");
                // A cached file of the wrong length is never read. It is simply downloaded again.
                if (File.Exists(manifestFile) && new FileInfo(manifestFile).Length == release.manifestSize)
                {
                    byte[] existing = File.ReadAllBytes(manifestFile);
                    using (HashAlgorithm sha256 = NewSha256())
                        if (BitConverter.ToString(sha256.ComputeHash(existing)).Replace("-", "").ToLowerInvariant() == release.manifestSha256) manifestBytes = existing;
                }
                if (manifestBytes == null) manifestBytes = FetchManifest(release.manifestUrl, release.manifestSize, status);
                // The hash is checked again on every path, covering both the cached copy and the
                // freshly downloaded one.
                using (HashAlgorithm sha256 = NewSha256())
                    if (BitConverter.ToString(sha256.ComputeHash(manifestBytes)).Replace("-", "").ToLowerInvariant() != release.manifestSha256)
                        throw new IOException("Signed manifest checksum failed. Installation stopped.");
                string manifestText = new UTF8Encoding(false, true).GetString(manifestBytes);
                // The signed release and the manifest must name the same release id. This stops a
                // valid manifest from a different release being paired with this notice.
                if (!HasReleaseId(manifestBytes, release.release)) throw new IOException("Signed release does not match its manifest.");
                string temp = SafePath(root, ".valtario-native-manifest.tmp");
                // The manifest is cached only after it passes both checks, so the cache never
                // holds bytes that failed verification.
                File.WriteAllBytes(temp, manifestBytes);
                if (File.Exists(manifestFile)) File.Replace(temp, manifestFile, null); else File.Move(temp, manifestFile);
                useManifest(manifestText);
            });
        }
        public static void SyncFromManifest(string root, string manifest, Action<string, int> status, Action<string> log)
        {
            SyncFromManifestCore(root, manifest, status, log, false);
        }

        public static void SyncChangedFromManifest(string root, string manifest, Action<string, int> status, Action<string> log)
        {
            SyncFromManifestCore(root, manifest, status, log, true);
        }
    }
}
