/*
 * Validates a mod item's chunk list, downloads the chunks that overlap chosen files from a list of
 * mirrors into a cache directory, and rebuilds those files from slices of the cached chunks.
 * Install splits items into batches that fit the free disk space and passes each batch to Batch.
 * Batch calls Fetch once for all of the batch's distinct chunks, then calls Assemble for each mod
 * in turn. Fetch runs a pool of worker threads that share a mirror order, a progress total and a
 * stop flag, and it rethrows the first unexpected error. Mods with an unusable chunk list, chunks
 * found on no mirror, or rebuilt files whose checksum does not match go back to the caller as
 * fallback items rather than raising errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ElvaLio {
    public static class ChunkSync {
        /// <summary>
        /// Base URLs tried in this order; a chunk's URL is the base plus its lowercase hex SHA-256.
        /// Fetch copies the array into a shared list and may rotate that list while it runs.
        /// </summary>
        public static string[] Mirrors = new string[] {
            "https://mods.mirror-one.example/modpack/chunks/",
            "https://files.mirror-two.example/modpack/chunks/"
        };
        /// <summary>
        /// Upper bound on Fetch worker threads; RaiseLimits also uses it, allowing Threads + 4
        /// connections.
        /// </summary>
        public static int Threads = 16;
        /// <summary>
        /// Attempts per mirror for one chunk before moving to the next mirror.
        /// </summary>
        public const int Tries = 3;
        /// <summary>
        /// Random extra wait, as a fraction of one backoff step, added so that workers do not retry
        /// in lockstep.
        /// </summary>
        private const double Jitter = 0.5;
        /// <summary>
        /// Cap in seconds on a server's Retry-After value.
        /// </summary>
        public const double RetryAfterMax = 4.0;
        /// <summary>
        /// Backoff multipliers by attempt number; attempts past the end reuse the last one.
        /// </summary>
        private static readonly double[] Backoff = new double[] { 1.0, 2.0, 4.0 };
        /// <summary>
        /// Shared by all workers; Wait locks it because Random is not thread-safe.
        /// </summary>
        private static readonly Random random = new Random();
        /// <summary>
        /// Exactly 64 lowercase hex digits; \z rather than $ so that a trailing newline does not
        /// match.
        /// </summary>
        private static readonly Regex Hex = new Regex("^[0-9a-f]{64}\\z");
        /// <summary>
        /// Largest single Read on a response stream, 256 KiB.
        /// </summary>
        private const int ReadBlock = 262144;
        /// <summary>
        /// Upper bound, 8 MiB, on both the unpacked and the stored size of one chunk.
        /// </summary>
        private const long Largest = 8388608;
        private const int MaxChunks = 500000;
        private const long MiB = 1048576;
        // Called with a file's path just before it is written; lets tests interfere with the write.
        private static Action<string> BeforeWriteForTests = null;
        /// <summary>
        /// Accepts only a boxed int or long, so a chunk size stored as a double or a string is
        /// rejected.
        /// </summary>
        private static bool Integer(object value, out long result) {
            result = 0;
            if (value is int) { result = (int)value; return true; }
            if (value is long) { result = (long)value; return true; }
            return false;
        }
        /// <summary>
        /// Each chunk entry must be a four-element list of [sha, plain size, stored size, flag],
        /// where flag 1 means deflated. Any malformed entry, a stored size that differs from the
        /// plain size when not deflated, a null file entry, any exception, or a plain total that
        /// differs from the files' total size gives null, which callers treat as "cannot use
        /// chunks".
        /// </summary>
        public static ChunkRecord[] Records(IncrementalMods.Item item) {
            try {
            if (item == null || item.files == null) return null;
            System.Collections.IList chunks = item.chunks as System.Collections.IList;
            // Rejecting oversized lists before allocating keeps a huge chunk count from allocating
            // a huge array.
            if (chunks == null || chunks.Count > MaxChunks) return null;
            ChunkRecord[] records = new ChunkRecord[chunks.Count];
            long plainTotal = 0;
            long filesTotal = 0;
            for (int i = 0; i < chunks.Count; i++) {
                System.Collections.IList one = chunks[i] as System.Collections.IList;
                if (one == null || one.Count != 4) return null;
                string sha = one[0] as string;
                long plain, stored, flag;
                if (sha == null || !Hex.IsMatch(sha) || !Integer(one[1], out plain) || !Integer(one[2], out stored) || !Integer(one[3], out flag)) return null;
                if (flag != 0 && flag != 1 || plain <= 0 || plain > Largest || stored <= 0 || stored > Largest || (flag == 0 && stored != plain)) return null;
                records[i] = new ChunkRecord { Sha = sha, Plain = plain, Stored = stored, Deflated = flag == 1 };
                plainTotal += plain;
            }
            foreach (IncrementalMods.Entry entry in item.files) {
                if (entry == null) return null;
                filesTotal += entry.size;
            }
            // The chunks form one contiguous stream of all files laid end to end, so their lengths
            // must add up to the same total.
            return plainTotal == filesTotal ? records : null;
            } catch (Exception) { return null; }
        }
        /// <summary>
        /// Prefix sums: lengths [100, 150, 80] give starts [0, 100, 250]. Chunk lengths are always
        /// positive, so chunk starts rise strictly, which Covering's binary search relies on.
        /// </summary>
        private static long[] Starts(IList<long> lengths) {
            long[] starts = new long[lengths.Count];
            long at = 0;
            for (int i = 0; i < lengths.Count; i++) { starts[i] = at; at += lengths[i]; }
            return starts;
        }
        private static long[] ChunkStarts(ChunkRecord[] records) {
            List<long> lengths = new List<long>();
            foreach (ChunkRecord record in records) lengths.Add(record.Plain);
            return Starts(lengths);
        }
        private static long[] FileStarts(IncrementalMods.Item item) {
            List<long> lengths = new List<long>();
            foreach (IncrementalMods.Entry entry in item.files) lengths.Add(entry.size);
            return Starts(lengths);
        }
        /// <summary>
        /// Returns the indexes of chunks that overlap the byte range [begin, begin + size). With
        /// starts [0, 100, 250], begin 120 and size 200, BinarySearch misses and gives ~2, so i
        /// becomes 1 (the chunk holding byte 120), and the loop adds 1 and 2 because both start
        /// before 320. A zero-size file covers no chunk.
        /// </summary>
        private static List<int> Covering(long[] starts, ChunkRecord[] records, long begin, long size) {
            List<int> hit = new List<int>();
            if (size <= 0) return hit;
            int i = Array.BinarySearch(starts, begin);
            if (i < 0) i = ~i - 1;
            for (long stop = begin + size; i < records.Length && starts[i] < stop; i++) hit.Add(i);
            return hit;
        }
        /// <summary>
        /// Recomputes the records from the item; Install and Assemble call the private overload
        /// with records they already hold.
        /// </summary>
        public static List<int> ChunksFor(IncrementalMods.Item item, List<int> fileIndexes) {
            return ChunksFor(item, fileIndexes, Records(item));
        }
        private static List<int> ChunksFor(IncrementalMods.Item item, List<int> fileIndexes, ChunkRecord[] records) {
            long[] cs = ChunkStarts(records), fs = FileStarts(item);
            SortedSet<int> ids = new SortedSet<int>();
            // The SortedSet merges chunks shared by neighbouring files and yields the indexes in
            // ascending order.
            foreach (int f in fileIndexes)
                foreach (int c in Covering(cs, records, fs[f], item.files[f].size)) ids.Add(c);
            return new List<int>(ids);
        }
        /// <summary>
        /// Only the delay-in-seconds form of Retry-After is read; a date or unparsable value gives
        /// 0. The result is clamped to [0, RetryAfterMax].
        /// </summary>
        private static double RetryAfter(string header) {
            double seconds;
            if (header == null || !Double.TryParse(header.Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) return 0;
            return Math.Min(RetryAfterMax, Math.Max(0, seconds));
        }
        /// <summary>
        /// Returns seconds. One step is DownloadRetryPauseMs / 2000; for 2000 ms, attempt 0 waits
        /// 1.0 to 1.5 s and attempt 1 waits 2.0 to 2.5 s, unless the server's Retry-After asks for
        /// longer.
        /// </summary>
        private static double Wait(int attempt, double retryAfter) {
            double steps = IncrementalMods.DownloadRetryPauseMs / 2000.0;
            double spread;
            lock (random) spread = random.NextDouble();
            return Math.Max(steps * (Backoff[Math.Min(attempt, Backoff.Length - 1)] + spread * Jitter), retryAfter);
        }
        /// <summary>
        /// Short error text for logs: the HTTP status if the server answered, the bare message for
        /// chunk checks, otherwise type name and message.
        /// </summary>
        private static string Reason(Exception error) {
            WebException we = error as WebException;
            if (we != null && we.Response is HttpWebResponse) return "HTTP " + (int)((HttpWebResponse)we.Response).StatusCode;
            if (error is BadChunkException) return error.Message;
            return String.IsNullOrEmpty(error.Message) ? error.GetType().Name : error.GetType().Name + ": " + error.Message;
        }
        private static string Hex64(byte[] hash) { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); }
        private static string Capital(string text) {
            return text.Length == 0 ? text : Char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
        private static void Fatal(Exception ex) {
            if (IncrementalMods.IsDiskFull(ex)) throw new IncrementalMods.FatalDownloadException(IncrementalMods.DiskFullText, ex);
        }
        /// <summary>
        /// Fetches one chunk and returns its unpacked bytes, verified by size and SHA-256. A
        /// rejected response, a short or long body, bad deflate data or a hash mismatch throws
        /// BadChunkException. tick gets each read's byte count for progress, and stop is polled
        /// between reads.
        /// </summary>
        private static byte[] Download(string url, ChunkRecord record, Action<int> tick, Func<bool> stop) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 30000;
            request.ReadWriteTimeout = 60000;
            // Redirects are not followed, so any redirect reaches the 200 check below and is
            // rejected as a bad chunk.
            request.AllowAutoRedirect = false;
            request.UserAgent = "Valtario/2";
            // One byte beyond the expected size lets the loop detect a body that is too long
            // instead of silently truncating it.
            byte[] bytes = new byte[record.Stored + 1];
            int length = 0;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                if (response.StatusCode != HttpStatusCode.OK) throw new BadChunkException("HTTP " + (int)response.StatusCode + " instead of 200");
                // ContentLength is -1 when the server announces no length; the body is then
                // checked only after reading.
                if (response.ContentLength >= 0 && response.ContentLength != record.Stored) throw new BadChunkException("wrong length: " + response.ContentLength + " bytes announced, " + record.Stored + " expected");
                using (Stream stream = response.GetResponseStream()) {
                    while (length <= record.Stored) {
                        if (stop()) throw new StoppedException();
                        int read = stream.Read(bytes, length, Math.Min(ReadBlock, bytes.Length - length));
                        if (read <= 0) break;
                        length += read;
                        tick(read);
                    }
                }
            }
            if (length != record.Stored) throw new BadChunkException("wrong length: " + length + " bytes, " + record.Stored + " expected");
            byte[] plain;
            if (record.Deflated) {
                // The same one-byte surplus as above: if inflating yields more than Plain bytes,
                // put ends above Plain and the length check fails.
                plain = new byte[record.Plain + 1];
                int put = 0;
                try {
                    using (DeflateStream inflater = new DeflateStream(new MemoryStream(bytes, 0, length), CompressionMode.Decompress)) {
                        while (put < plain.Length) {
                            int read = inflater.Read(plain, put, plain.Length - put);
                            if (read <= 0) break;
                            put += read;
                        }
                    }
                } catch (Exception error) {
                    throw new BadChunkException("cannot be unpacked (" + error.Message + ")");
                }
                if (put != record.Plain) throw new BadChunkException("wrong unpacked length: " + put + " bytes, " + record.Plain + " expected");
                Array.Resize(ref plain, put);
            } else {
                plain = bytes;
                Array.Resize(ref plain, length);
            }
            // The hash covers the unpacked bytes, so the cache file named by the SHA can be
            // verified without knowing whether it travelled deflated.
            using (HashAlgorithm hasher = IncrementalMods.NewSha256()) {
                if (Hex64(hasher.ComputeHash(plain)) != record.Sha) throw new BadChunkException("checksum does not match");
            }
            return plain;
        }
        /// <summary>
        /// Writes to target.tmp and moves it over the target, so a partly written chunk never
        /// carries the chunk's name. A disk-full IOException becomes a fatal download error. The
        /// finally block removes the temp file whatever happened.
        /// </summary>
        private static void Save(string target, byte[] data) {
            string temp = IncrementalMods.ValidateAbsolutePath(target + ".tmp");
            try {
                if (BeforeWriteForTests != null) BeforeWriteForTests(temp);
                using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) stream.Write(data, 0, data.Length);
                IncrementalMods.ValidateAbsolutePath(target);
                if (File.Exists(target)) File.Delete(target);
                File.Move(temp, target);
            } catch (IOException exc) {
                Fatal(exc); throw;
            } finally {
                try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) {}
            }
        }
        /// <summary>
        /// Full check of a cached chunk by size and SHA-256. A file that fails the check is
        /// deleted, so the caller downloads the chunk again.
        /// </summary>
        private static bool Saved(string target, ChunkRecord record) {
            IncrementalMods.ValidateAbsolutePath(target);
            if (!File.Exists(target)) return false;
            if (new FileInfo(target).Length == record.Plain && IncrementalMods.Hash(target) == record.Sha) return true;
            File.Delete(target);
            return false;
        }
        /// <summary>
        /// Cheap check by size only, used to credit already cached chunks to the initial progress;
        /// symlinks and other reparse points do not count. Saved later re-verifies each one by
        /// hash.
        /// </summary>
        private static bool Sized(string target, long plain) {
            try { return File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) == 0 && new FileInfo(target).Length == plain; }
            catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }
        /// <summary>
        /// The .NET default of two connections per host would throttle parallel workers, so the
        /// global and per-mirror limits are raised to Threads + 4. Failures here are ignored and
        /// downloads continue at the existing limits.
        /// </summary>
        private static void RaiseLimits(IEnumerable<string> mirrors) {
            int needed = Threads + 4;
            try {
                if (ServicePointManager.DefaultConnectionLimit < needed) ServicePointManager.DefaultConnectionLimit = needed;
                foreach (string mirror in mirrors) {
                    ServicePoint server = ServicePointManager.FindServicePoint(new Uri(mirror));
                    if (server.ConnectionLimit < needed) server.ConnectionLimit = needed;
                }
            } catch (Exception) {}
        }
        /// <summary>
        /// Overload without chunk names for messages and without a retry notice.
        /// </summary>
        public static HashSet<string> Fetch(ChunkRecord[] needed, string cacheDir, Action<long> progress) {
            return Fetch(needed, cacheDir, progress, null, null);
        }
        /// <summary>
        /// Downloads every distinct chunk in needed into cacheDir and returns the SHAs that every
        /// mirror answered with 404. Invalid records throw ArgumentException before any work.
        /// progress gets running totals in stored bytes, and the first other failure is rethrown
        /// after all workers end.
        /// </summary>
        public static HashSet<string> Fetch(ChunkRecord[] needed, string cacheDir, Action<long> progress, Dictionary<string, string> names, Action<string> retrying) {
            List<ChunkRecord> todo = new List<ChunkRecord>();
            HashSet<string> queued = new HashSet<string>(StringComparer.Ordinal);
            foreach (ChunkRecord record in needed) {
                if (record == null || record.Sha == null || !Hex.IsMatch(record.Sha) || record.Plain <= 0 || record.Plain > Largest || record.Stored <= 0 || record.Stored > Largest || (!record.Deflated && record.Stored != record.Plain)) throw new ArgumentException("Invalid chunk record");
                if (queued.Add(record.Sha)) todo.Add(record);
            }
            if (names == null) names = new Dictionary<string, string>();
            if (retrying == null) retrying = delegate(string text) {};
            string cache = IncrementalMods.ValidateAbsolutePath(cacheDir);
            try { Directory.CreateDirectory(cache); } catch (IOException exc) { Fatal(exc); throw; }
            List<string> order = new List<string>(Mirrors);
            RaiseLimits(order);
            object gate = new object();
            Exception failure = null;
            bool failed = false;
            HashSet<string> missing = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> ready = new HashSet<string>(StringComparer.Ordinal);
            long done = 0;
            foreach (ChunkRecord record in todo) {
                // Cached chunks are credited up front at their stored size, so progress counts the
                // same unit as network bytes and can reach the batch total.
                if (Sized(Path.Combine(cache, record.Sha), record.Plain)) { ready.Add(record.Sha); done += record.Stored; }
            }
            progress(done);
            // With nothing to fetch, returns the still empty set before starting any threads.
            if (todo.Count == 0) return missing;
            // Workers set failed under the gate; every other worker polls it through stop and ends
            // with StoppedException.
            Func<bool> stop = delegate { return failed; };
            // Deltas may be negative when a failed attempt's bytes are taken back; the gate keeps
            // done and the order of progress calls consistent across threads.
            Action<long> moved = delegate(long delta) { lock (gate) { done += delta; progress(done); } };
            // Gets one chunk: it returns if the cache already holds it intact, otherwise tries
            // each mirror up to Tries times. It ends by saving, by MissingException when every
            // mirror gave 404, or by IOException otherwise.
            Action<ChunkRecord> one = delegate(ChunkRecord record) {
                string name;
                if (!names.TryGetValue(record.Sha, out name)) name = "mod ?";
                string sha = record.Sha, target = Path.Combine(cache, sha), piece = sha.Substring(0, 12);
                if (stop()) throw new StoppedException();
                if (Saved(target, record)) return;
                // This chunk was credited up front as cached, but the hash check failed, so its
                // credit is withdrawn before downloading it again.
                if (ready.Contains(sha)) { IncrementalMods.Trace(name + ": saved chunk " + piece + " was damaged; fetching it again"); moved(-record.Stored); }
                Exception last = null;
                int refused = 0;
                // Snapshot under the gate, because other workers may rotate the shared order while
                // this chunk is in progress.
                string[] mirrors; lock (gate) mirrors = order.ToArray();
                foreach (string raw in mirrors) {
                    string server = new Uri(raw).Authority;
                    bool absent = false;
                    for (int attempt = 0; attempt < Tries; attempt++) {
                        if (stop()) throw new StoppedException();
                        double pause = 0;
                        long counted = 0;
                        byte[] data = null;
                        try {
                            // counted tracks this attempt's bytes, so they can be taken back from
                            // progress if the attempt fails or is stopped.
                            data = Download(raw + sha, record, delegate(int n) { counted += n; moved(n); }, stop);
                        } catch (StoppedException) { moved(-counted); throw;
                        } catch (WebException problem) {
                            last = problem;
                            HttpWebResponse response = problem.Response as HttpWebResponse;
                            // A 404 means this mirror lacks the chunk, so the attempts on it end.
                            // A Retry-After value lengthens the next wait. Closing the response
                            // frees its connection.
                            if (response != null) { pause = RetryAfter(response.Headers["Retry-After"]); absent = response.StatusCode == HttpStatusCode.NotFound; response.Close(); }
                        } catch (BadChunkException problem) { last = problem;
                        } catch (IOException problem) { last = problem;
                        } catch (ProtocolViolationException problem) { last = problem;
                        }
                        // On success counted equals record.Stored, so the chunk's total credit
                        // becomes exactly its stored size. An IOException from Save is not caught
                        // here and ends the whole fetch.
                        if (data != null) { Save(target, data); moved(record.Stored - counted); return; }
                        moved(-counted);
                        IncrementalMods.Trace(String.Format(CultureInfo.InvariantCulture, "{0}: chunk {1} from {2} failed (try {3} of {4}): {5}", name, piece, server, attempt + 1, Tries, Reason(last)));
                        // refused counts mirrors that answered 404; a mirror that gives 404 is not
                        // retried.
                        if (absent) { refused++; break; }
                        if (attempt + 1 < Tries) {
                            double wait = Wait(attempt, pause);
                            retrying(Capital(name) + ": connection trouble; trying again" + (wait >= 1 ? " in " + Math.Round(wait).ToString(CultureInfo.InvariantCulture) + " s" : "") + " (saved progress kept)");
                            Stopwatch late = Stopwatch.StartNew();
                            // Sleeps in slices of at most 100 ms so that a failure in another
                            // worker stops this one quickly.
                            while (late.Elapsed.TotalSeconds < wait) { if (stop()) throw new StoppedException(); Thread.Sleep((int)Math.Max(1, Math.Min(100, (wait - late.Elapsed.TotalSeconds) * 1000))); }
                        }
                    }
                    // A mirror that failed all its tries without a 404 moves to the back, but only
                    // if it is still first, so two workers cannot rotate past a mirror that still
                    // works. Later chunks then start on the next mirror.
                    if (!absent) lock (gate) if (order.Count > 1 && order[0] == raw) { order.RemoveAt(0); order.Add(raw); IncrementalMods.Trace(String.Format(CultureInfo.InvariantCulture, "Chunk downloads: {0} failed {1} tries in a row; trying {2} first from now on", server, Tries, new Uri(order[0]).Authority)); }
                }
                // Only when every mirror said 404 is the chunk reported as missing rather than as
                // an error; the worker records it and goes on.
                if (refused == mirrors.Length) { IncrementalMods.Trace(name + ": chunk " + piece + " is on no mirror (404 everywhere)"); throw new MissingException(sha); }
                throw new IOException(Capital(name) + ": download piece " + piece + " failed on every mirror (last error: " + (last == null ? "none" : Reason(last)) + "). Press Play again to retry; finished pieces are kept.", last);
            };
            int next = -1;
            List<Thread> pool = new List<Thread>();
            for (int i = 0; i < Math.Max(1, Math.Min(Threads, todo.Count)); i++) {
                Thread worker = new Thread(delegate() {
                    while (true) {
                        int slot = Interlocked.Increment(ref next);
                        if (slot >= todo.Count) break;
                        // A missing chunk does not stop the pool; a StoppedException only ends
                        // this thread; any other error is stored once, sets failed and ends this
                        // thread.
                        try { one(todo[slot]); } catch (MissingException absent) { lock (gate) missing.Add(absent.Sha); }
                        catch (StoppedException) { break; }
                        catch (Exception problem) { lock (gate) { if (failure == null) failure = problem; failed = true; } break; }
                    }
                });
                worker.IsBackground = true;
                worker.Start();
                pool.Add(worker);
            }
            foreach (Thread worker in pool) worker.Join();
            // Only the first failure is rethrown; the others are dropped.
            if (failure != null) throw failure;
            return missing;
        }
        /// <summary>
        /// Matches the staging names that Stage creates, both the suffixed form and the hashed
        /// short form.
        /// </summary>
        public static bool StagingLeftover(string name) {
            return name.EndsWith(".chadtmp", StringComparison.OrdinalIgnoreCase) || name.StartsWith(".chadtmp-", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Staging path beside the destination. When the file name plus suffix exceeds 255
        /// characters, or the full path reaches the classic 260-character Windows limit, it uses
        /// ".chadtmp-" plus the first 16 hex digits of the SHA-256 of the file's UTF-8 name.
        /// </summary>
        private static string Stage(string dest) {
            string name = Path.GetFileName(dest) + ".chadtmp";
            string result = dest + ".chadtmp";
            if (name.Length > 255 || result.Length >= 260) {
                using (HashAlgorithm hasher = IncrementalMods.NewSha256())
                    result = Path.Combine(Path.GetDirectoryName(dest), ".chadtmp-" + Hex64(hasher.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFileName(dest)))).Substring(0, 16));
            }
            return IncrementalMods.ValidateAbsolutePath(result);
        }
        /// <summary>
        /// Overload that keeps no chunks, so every chunk used by these files is deleted afterwards.
        /// </summary>
        public static void Assemble(IncrementalMods.Item item, List<int> fileIndexes, ChunkRecord[] records, string cacheDir, string mods) {
            Assemble(item, fileIndexes, records, cacheDir, mods, null);
        }
        /// <summary>
        /// Rebuilds each listed file from slices of the cached chunks, checks it against
        /// entry.sha256 and swaps it into place. Chunks used here and not in keep are deleted after
        /// success and after a ChunkMismatchException. Other errors leave them cached for a retry.
        /// </summary>
        public static void Assemble(IncrementalMods.Item item, List<int> fileIndexes, ChunkRecord[] records, string cacheDir, string mods, HashSet<string> keep) {
            string cache = IncrementalMods.ValidateAbsolutePath(cacheDir);
            long[] csAll = ChunkStarts(records), fs = FileStarts(item);
            HashSet<string> claimed = new HashSet<string>(StringComparer.Ordinal);
            foreach (int c in ChunksFor(item, fileIndexes, records)) if (keep == null || !keep.Contains(records[c].Sha)) claimed.Add(records[c].Sha);
            // Writes each file once, in index order, even if fileIndexes holds duplicates.
            SortedSet<int> ordered = new SortedSet<int>(fileIndexes);
            Stopwatch lifeline = Stopwatch.StartNew();
            // Starts 10 s in the past, so the first file always calls EnsureGameClosed; after that
            // it runs at most once every 2 s.
            long lastStopped = -10000;
            // One reusable buffer that grows to the largest slice needed; each slice is at most
            // one chunk, so at most 8 MiB.
            byte[] storedBuffer = new byte[0];
            try {
                foreach (int f in ordered) {
                    IncrementalMods.Entry entry = item.files[f];
                    string destination = IncrementalMods.VerifiedEntryPath(mods, entry);
                    string stage = null;
                    long begin = fs[f], end = begin + entry.size;
                    try {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    stage = Stage(destination);
                    if (BeforeWriteForTests != null) BeforeWriteForTests(stage);
                    string hex;
                    using (FileStream output = new FileStream(stage, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        using (HashAlgorithm hasher = IncrementalMods.NewSha256()) {
                            foreach (int c in Covering(csAll, records, begin, entry.size)) {
                                // Slice of chunk c inside the file. A chunk spanning bytes 100 to
                                // 250 and a file spanning 120 to 170 give from = 20 and need = 170
                                // - 100 - 20 = 50.
                                long from = Math.Max(begin, csAll[c]) - csAll[c];
                                int need = (int)(Math.Min(end, csAll[c] + records[c].Plain) - csAll[c] - from);
                                if (storedBuffer.Length < need) storedBuffer = new byte[need];
                                int at = 0;
                                using (FileStream read = new FileStream(IncrementalMods.ValidateAbsolutePath(Path.Combine(cache, records[c].Sha)), FileMode.Open, FileAccess.Read, FileShare.Read)) {
                                    read.Seek(from, SeekOrigin.Begin);
                                    while (at < need) {
                                        int n = read.Read(storedBuffer, at, need - at);
                                        if (n <= 0) break;
                                        at += n;
                                    }
                                }
                                // A cache file shorter than its record means the cache cannot
                                // rebuild this mod; the mismatch path makes the mod fall back to
                                // its archive.
                                if (at != need) throw new ChunkMismatchException("saved chunk " + records[c].Sha.Substring(0, 12) + " is shorter than its length");
                                output.Write(storedBuffer, 0, need);
                                // The file is hashed while it is written, so it never has to be
                                // read back.
                                hasher.TransformBlock(storedBuffer, 0, need, storedBuffer, 0);
                            }
                            hasher.TransformFinalBlock(new byte[0], 0, 0);
                            hex = Hex64(hasher.Hash);
                        }
                    }
                    if (hex != entry.sha256) throw new ChunkMismatchException(entry.path + " does not match its signed checksum when put together from chunks");
                    if (lifeline.ElapsedMilliseconds - lastStopped >= 2000) { IncrementalMods.EnsureGameClosed(); lastStopped = lifeline.ElapsedMilliseconds; }
                    IncrementalMods.ValidateAbsolutePath(destination);
                    // File.Replace swaps an existing file in one step; File.Move handles a
                    // destination that does not exist yet.
                    if (File.Exists(destination)) File.Replace(stage, destination, null); else File.Move(stage, destination);
                    } catch (PathTooLongException refused) { throw new ChunkMismatchException(entry.path + ": the path is too long to write (" + refused.Message + ")");
                    } catch (IOException exc) { Fatal(exc); throw;
                    } finally { try { if (stage != null && File.Exists(stage)) File.Delete(stage); } catch (IOException) {} }
                }
            } catch (ChunkMismatchException) { Forget(cache, claimed); throw; }
            Forget(cache, claimed);
        }
        /// <summary>
        /// Best-effort deletion; a locked or missing chunk file is skipped.
        /// </summary>
        private static void Forget(string cache, IEnumerable<string> shas) {
            foreach (string sha in shas) {
                try { File.Delete(Path.Combine(cache, sha)); } catch (IOException) {} catch (UnauthorizedAccessException) {}
            }
        }
        /// <summary>
        /// Empties the chunks folder under cacheRoot; subfolders and files that cannot be deleted
        /// are left.
        /// </summary>
        public static void Prune(string cacheRoot) {
            string cache = IncrementalMods.ValidateAbsolutePath(Path.Combine(cacheRoot, "chunks"));
            if (!Directory.Exists(cache)) return;
            foreach (string path in Directory.GetFiles(cache)) {
                try { File.Delete(path); } catch (IOException) {} catch (UnauthorizedAccessException) {}
            }
        }
        /// <summary>
        /// Returns Int64.MaxValue when the drive cannot be queried, which puts all remaining jobs
        /// into one batch.
        /// </summary>
        private static long FreeSpace(string root) {
            try { DriveInfo drive = new DriveInfo(Path.GetPathRoot(root)); if (drive.IsReady) return drive.AvailableFreeSpace; }
            catch (ArgumentException) {} catch (IOException) {}
            return Int64.MaxValue;
        }
        // Mods go in batches whose downloaded pieces and largest unpacked size fit
        // into the free disk space.
        internal static List<IncrementalMods.Item> Install(List<IncrementalMods.Item> items, Dictionary<string, List<int>> wrong, string root, string cache, string mods, Action<string, int> status, int percent) {
            // Returns the items that must be installed from their archives. wrong maps each item
            // id to the indexes of the files to rewrite.
            string store = IncrementalMods.SafePath(cache, "chunks");
            List<IncrementalMods.Item> fallback = new List<IncrementalMods.Item>();
            List<Job> queue = new List<Job>();
            foreach (IncrementalMods.Item item in items) {
                ChunkRecord[] records = Records(item);
                if (records == null) { fallback.Add(item); continue; }
                // Bytes is the cache space the needed chunks take (they are stored unpacked), and
                // Expanded is the total size of the files to write.
                Job job = new Job { Item = item, All = records, Files = wrong[item.id], Needed = new List<ChunkRecord>() };
                foreach (int c in ChunksFor(item, job.Files, records)) { job.Needed.Add(records[c]); job.Bytes += records[c].Plain; }
                foreach (int f in job.Files) job.Expanded += item.files[f].size;
                queue.Add(job);
            }
            while (queue.Count > 0) {
                long free = FreeSpace(root);
                long bytes = 0, expanded = 0;
                List<Job> batch = new List<Job>();
                while (queue.Count > 0) {
                    Job job = queue[0];
                    // The first job always joins, so every batch makes progress. A later job joins
                    // only if all chunks so far, plus its own, plus the largest single mod's
                    // files, plus 256 MiB margin fit. With 2048 MiB free and a batch of 500 + 600
                    // MiB, a job of 700 + 800 MiB needs 500 + 700 + 800 + 256 = 2256 MiB and waits
                    // for the next batch.
                    if (batch.Count > 0 && bytes + job.Bytes + Math.Max(expanded, job.Expanded) + 268435456L > free) break;
                    batch.Add(job);
                    queue.RemoveAt(0);
                    bytes += job.Bytes;
                    expanded = Math.Max(expanded, job.Expanded);
                }
                fallback.AddRange(Batch(batch, store, mods, status, percent));
            }
            return fallback;
        }
        /// <summary>
        /// Downloads the batch's distinct chunks in one Fetch, then assembles each mod in order.
        /// Returns mods that had a chunk on no mirror or failed assembly with a
        /// ChunkMismatchException.
        /// </summary>
        private static List<IncrementalMods.Item> Batch(List<Job> batch, string store, string mods, Action<string, int> status, int percent) {
            List<ChunkRecord> shared = new List<ChunkRecord>();
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
            // A chunk shared by several mods is fetched once and named after the first mod that
            // needs it.
            foreach (Job job in batch) foreach (ChunkRecord record in job.Needed) if (!names.ContainsKey(record.Sha)) { names[record.Sha] = "mod " + job.Item.id; shared.Add(record); }
            long total = 0;
            foreach (ChunkRecord record in shared) total += record.Stored;
            string label = "Downloading " + batch.Count + " mod" + (batch.Count == 1 ? "" : "s");
            Stopwatch clock = Stopwatch.StartNew();
            long last = -500, first = -1, got = 0;
            object gate = new object();
            List<KeyValuePair<long, long>> samples = new List<KeyValuePair<long, long>>();
            string format = total < 10 * MiB ? "N1" : "N0";
            // Throttled status line: updates at most every 250 ms unless forced. Speed is measured
            // from the oldest kept sample, and samples drop while more than two remain and the
            // second one is at least 30 s old. The estimate of time left appears only after 5 s.
            Action<long, bool> show = delegate(long done, bool force) {
                lock (gate) {
                    got = done;
                    if (first < 0) first = done;
                    if (!force && clock.ElapsedMilliseconds - last < 250) return;
                    last = clock.ElapsedMilliseconds;
                    samples.Add(new KeyValuePair<long, long>(last, done));
                    while (samples.Count > 2 && last - samples[1].Key >= 30000) samples.RemoveAt(0);
                    double speed = Math.Max(0, done - samples[0].Value) / 1048576.0 / Math.Max(0.1, (last - samples[0].Key) / 1000.0);
                    string eta = "";
                    if (speed > 0 && clock.Elapsed.TotalSeconds > 5 && done < total) {
                        double seconds = (total - done) / 1048576.0 / speed;
                        eta = seconds < 60 ? " | under a minute left" : " | about " + Math.Round(seconds / 60) + " min left";
                    }
                    status(String.Format(CultureInfo.InvariantCulture, "{0}: {1} / {2} MiB | {3:N1} MiB/s{4}", label, (done / 1048576.0).ToString(format, CultureInfo.InvariantCulture), (total / 1048576.0).ToString(format, CultureInfo.InvariantCulture), speed, eta), percent);
                }
            };
            List<string> ids = new List<string>();
            foreach (Job job in batch) if (ids.Count < 200) ids.Add(job.Item.id);
            IncrementalMods.Trace(String.Format(CultureInfo.InvariantCulture, "{0} from chunks: {1} chunks, {2:N0} MiB: {3}", label, shared.Count, total / 1048576.0, String.Join(", ", ids.ToArray())));
            HashSet<string> missing;
            try {
                // The first progress call is forced, so the status shows the cached total at once;
                // first records that value for the closing log line.
                missing = Fetch(shared.ToArray(), store, (long done) => { show(done, samples.Count == 0); }, names, (string text) => { status(text, percent); });
            } finally { IncrementalMods.Trace(String.Format(CultureInfo.InvariantCulture, "Chunk downloads ended after {0:N0} s: {1:N0} of {2:N0} MiB on disk ({3:N0} MiB were already saved)", clock.Elapsed.TotalSeconds, got / 1048576.0, total / 1048576.0, Math.Max(0, first) / 1048576.0)); }
            // A forced update shows the full total once downloading has ended.
            show(total, true);
            IncrementalMods.EnsureGameClosed();
            List<IncrementalMods.Item> fallback = new List<IncrementalMods.Item>();
            List<Job> installing = new List<Job>();
            foreach (Job job in batch) {
                bool blocked = false;
                // A mod with any chunk missing from every mirror cannot be rebuilt, so the whole
                // mod falls back.
                foreach (ChunkRecord record in job.Needed) if (missing.Contains(record.Sha)) blocked = true;
                if (blocked) { IncrementalMods.Trace("mod " + job.Item.id + ": some chunks are not on the mirrors yet; installing it from its archive instead"); fallback.Add(job.Item);
                } else installing.Add(job);
            }
            for (int at = 0; at < installing.Count; at++) {
                Job job = installing[at];
                status("Installing downloaded mods (" + (at + 1) + " of " + installing.Count + ")...", percent);
                HashSet<string> keep = new HashSet<string>(StringComparer.Ordinal);
                // Chunks that later mods in this batch still need are kept, so Assemble does not
                // delete them early.
                for (int later = at + 1; later < installing.Count; later++) foreach (ChunkRecord record in installing[later].Needed) keep.Add(record.Sha);
                try { Assemble(job.Item, job.Files, job.All, store, mods, keep); }
                catch (ChunkMismatchException problem) { IncrementalMods.Trace("mod " + job.Item.id + ": " + problem.Message + "; installing it from its archive instead"); fallback.Add(job.Item); continue; }
                // After a successful rebuild, the mod's .part file, named after the id and sha256,
                // is removed from the directory above the chunk store; errors are ignored.
                try { File.Delete(IncrementalMods.SafePath(Path.GetDirectoryName(store), job.Item.id + "-" + job.Item.sha256 + ".part")); } catch (IOException) {} catch (UnauthorizedAccessException) {}
                { long plain = 0; foreach (ChunkRecord record in job.Needed) plain += record.Plain; IncrementalMods.Trace(String.Format(CultureInfo.InvariantCulture, "mod {0}: installed from chunks ({1} of {2} files written, {3} chunks, {4:N0} bytes)", job.Item.id, job.Files.Count, job.Item.files.Length, job.Needed.Count, plain)); }
            }
            return fallback;
        }
        /// <summary>
        /// Rejected response or chunk content; Reason logs its message as it stands.
        /// </summary>
        private sealed class BadChunkException : Exception {
            public BadChunkException(string message) : base(message) {}
        }
        /// <summary>
        /// Every mirror answered 404; carries the chunk's SHA for the missing set.
        /// </summary>
        private sealed class MissingException : Exception {
            public readonly string Sha;
            public MissingException(string sha) : base("on no mirror") { Sha = sha; }
        }
        /// <summary>
        /// Thrown by a worker that sees the shared stop flag; it ends that worker without becoming
        /// the reported failure.
        /// </summary>
        private sealed class StoppedException : Exception {
            public StoppedException() : base("Stopped") {}
        }
        /// <summary>
        /// One mod's work in Install: All is its full chunk list, Files the file indexes to
        /// rewrite, Needed the chunks covering them, Bytes their plain total, and Expanded the size
        /// of those files.
        /// </summary>
        private sealed class Job {
            public IncrementalMods.Item Item;
            public ChunkRecord[] All;
            public List<int> Files;
            public List<ChunkRecord> Needed;
            public long Bytes;
            public long Expanded;
        }
    }
}
