/*
 * Checks a manifest of mod archives, then downloads each archive over HTTP, verifies its SHA-256
 * and repairs it when that fails. DownloadTogether gives archives to worker threads. For each
 * archive, a worker calls FetchSegments, which appends parallel range pieces to the part file,
 * then calls DownloadBytes on the same file, then hashes the result. A wrong hash goes to
 * RepairArchive, which uses DamagedRanges to find bad ZIP entries through the central directory
 * and rewrites only those byte ranges, with a full refetch as the fallback. Every archive request
 * goes through RequestBound, and setting the static RangesRefused flag makes FetchSegments return
 * at once while it stays set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace ElvaLio
{
    // Downloads, checks and repairs the mod archives named by the Chadtopia manifest.
    public static partial class IncrementalMods
    {
        // A manifest already on disk.
        static string ReadManifestFile(string path)
        {
            // The path is validated before it is opened, and the open stream is handed to
            // ReadBoundedManifest and disposed once that returns.
            ValidateAbsolutePath(path);
            using (FileStream stream = File.OpenRead(path))
                return ReadBoundedManifest(stream);
        }

        /// <summary>
        /// Deserializes the manifest and returns the Pack unchanged if every rule holds, otherwise
        /// throws IOException at the first rule broken. Checks run per item, then per file, then
        /// across all files: ids are unique digit strings, each archive URL is fixed by id and
        /// hash, each top-level folder belongs to one item, paths are unique regardless of letter
        /// case, and no path is also a directory of another path.
        /// </summary>
        public static Pack Parse(string text, string mods)
        {
            // The cap is 64 MiB of text (67108864 = 64 × 1024 × 1024); a null text is rejected
            // with the same size message.
            if (text == null || text.Length > 67108864) throw new IOException("Manifest exceeds permitted size.");
            Pack pack = Json().Deserialize<Pack>(text);
            // schemaVersion must be exactly 1, and the item count must lie between 1 and 4096.
            if (pack == null || pack.schemaVersion != 1 || !Digest(pack.release) || pack.items == null || pack.items.Length == 0 || pack.items.Length > 4096)
                throw new IOException("The Chadtopia manifest is invalid.");
            MenuModsList(pack.menuMods);
            // allPaths and folders ignore letter case, so Mod/A.txt and mod/a.txt count as the
            // same path; ids compare exactly, which is enough for digit strings.
            HashSet<string> allPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> ids = new HashSet<string>();
            Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // paths and bytes accumulate across every file of every item, so the limits bound the
            // whole manifest rather than one item.
            int paths = 0;
            long bytes = 0;
            foreach (Item item in pack.items)
            {
                // An id is only digits, like a Steam Workshop id.
                if (item == null || !Regex.IsMatch(item.id ?? "", "^[0-9]{1,20}\\z") || !ids.Add(item.id) || !Digest(item.sha256) || item.size <= 0
                    || item.size > 34359738368L || item.files == null || item.files.Length == 0 || item.files.Length > 500000)
                    throw new IOException("Invalid manifest item.");
                // The URL must equal this string built from the item's own id and sha256, so the
                // manifest cannot point an item at any other location.
                string expectedUrl = "https://mod-archives.example/chadtopia/items/" + item.id + "/" + item.sha256 + ".zip";
                if (item.url != expectedUrl) throw new IOException("Untrusted mod archive URL.");
                // steamManifest is optional; when present it must be 1 to 20 digits.
                if (item.steamManifest != null && !Regex.IsMatch(item.steamManifest, "^[0-9]{1,20}\\z"))
                    throw new IOException("Invalid Steam content id.");
                foreach (Entry entry in item.files)
                {
                    // Per file: size from 0 to 16 GiB, path non-empty and at most 220 characters
                    // with at most 32 slash-separated parts, and a sha256 that Digest accepts.
                    if (entry == null || entry.size < 0 || entry.size > 17179869184L || string.IsNullOrEmpty(entry.path) || entry.path.Length > 220
                        || entry.path.Split('/').Length > 32 || !Digest(entry.sha256))
                        throw new IOException("Invalid manifest file.");
                    // The total is tested as entry.size > limit - bytes rather than by adding
                    // first, so the sum is never formed past the limit. For example, with 250 GiB
                    // already counted, a 7 GiB entry fails because 7 > 256 - 250.
                    if (++paths > 1000000 || entry.size > 274877906944L - bytes)
                        throw new IOException("Manifest collection exceeds permitted size.");
                    bytes += entry.size;
                    // Only an exception from ResolvePath matters here; its return value is not
                    // used.
                    ResolvePath(mods, entry.path, false);
                    // The first segment is the mod folder. A path with no slash, or one that
                    // starts with a slash, gives slash < 1 and is rejected.
                    int slash = entry.path.IndexOf('/');
                    if (slash < 1) throw new IOException("Manifest files must be inside a mod folder.");
                    string folder = entry.path.Substring(0, slash);
                    string owner;
                    // A folder may repeat within one item but not across items. For example, item
                    // 111 listing ModA/x and item 222 listing ModA/y throws.
                    if (folders.TryGetValue(folder, out owner) && owner != item.id)
                        throw new IOException("Two Workshop items claim the same mod folder.");
                    folders[folder] = item.id;
                    // Because allPaths ignores case, Foo/a and foo/A collide here.
                    if (!allPaths.Add(entry.path)) throw new IOException("Duplicate mod path: " + entry.path);
                }
            }
            // A path of a and a path a/b cannot both exist on disk, so the manifest must not name both:
            // installing it would replace a mod's folder with a file and fail or corrupt the install.
            foreach (string path in allPaths)
            {
                // Walks each prefix ending before a slash, longest first: for a/b/c it tests a/b,
                // then a. LastIndexOf from slash - 1 finds the previous slash, and -1 ends the
                // loop.
                int slash = path.LastIndexOf('/');
                while (slash > 0)
                {
                    if (allPaths.Contains(path.Substring(0, slash))) throw new IOException("File/directory path collision.");
                    slash = path.LastIndexOf('/', slash - 1);
                }
            }
            return pack;
        }

        /// <summary>
        /// Sends no If-Match header; an offset of 0 asks for the whole body.
        /// </summary>
        static HttpWebResponse Request(string url, long offset) { return RequestBound(url, offset, null); }

        // .NET Framework keeps only two connections per host by default; parallel archive and piece
        // downloads need more.
        static void RaiseConnectionLimit(string url)
        {
            // Raises both the process default and this host's ServicePoint, because a ServicePoint
            // that already exists keeps the limit it was created with. Any exception here, such as
            // a malformed URL from new Uri, is swallowed and leaves the limits as they were.
            try {
                const int wanted = 16;
                // Only raises the limit; a higher value set elsewhere is kept.
                if (ServicePointManager.DefaultConnectionLimit < wanted) ServicePointManager.DefaultConnectionLimit = wanted;
                ServicePoint point = ServicePointManager.FindServicePoint(new Uri(url));
                if (point.ConnectionLimit < wanted) point.ConnectionLimit = wanted;
            } catch (Exception) { }
        }

        /// <summary>
        /// Recognizes a disk-full IOException by the low 16 bits of its HRESULT, which carry the
        /// Win32 error code. Any other exception type gives false.
        /// </summary>
        internal static bool IsDiskFull(Exception ex)
        {
            if (!(ex is IOException)) return false;
            int code = Marshal.GetHRForException(ex) & 0xffff;
            return code == 112 || code == 39; // ERROR_DISK_FULL, ERROR_HANDLE_DISK_FULL
        }

        // Every archive request; ArchiveUrlForTests may substitute the URL.
        static HttpWebResponse RequestBound(string url, long offset, string entityTag)
        {
            // The substitution happens before the limit is raised, so the limit applies to the
            // host that is actually contacted.
            if (ArchiveUrlForTests != null) url = ArchiveUrlForTests(url);
            RaiseConnectionLimit(url);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 60000;
            request.ReadWriteTimeout = 120000;
            // No redirect is followed, so any body comes only from the URL requested.
            request.AllowAutoRedirect = false;
            request.UserAgent = "Chadtopia/2";
            // AddRange(offset) sends an open-ended range from offset to the end. That is why
            // callers expect Content-Range to end at size - 1. Offset 0 sends no Range header, so
            // the answer should be 200.
            if (offset > 0) request.AddRange(offset);
            // Every call in this file passes null, so no If-Match header is sent from here.
            if (entityTag != null) request.Headers[HttpRequestHeader.IfMatch] = entityTag;
            // GetResponse throws WebException on timeouts and error statuses, and the retry loops
            // treat that as a dropped connection.
            return (HttpWebResponse)request.GetResponse();
        }

        // Several archives at the same time, over up to four connections.
        static void DownloadTogether(List<PendingDownload> jobs, Action<string, int> status, Action<string> log, int percent)
        {
            // Raises the default before any worker starts; RequestBound also raises it again for
            // each host.
            if (ServicePointManager.DefaultConnectionLimit < 16) ServicePointManager.DefaultConnectionLimit = 16;
            // The number of workers is bounded by the number of jobs, so no thread is left without
            // work at the start.
            int workers = Math.Min(ParallelDownloads, jobs.Count);
            long total = 0;
            foreach (PendingDownload job in jobs) total += job.Item.size;
            long[] got = new long[jobs.Count];
            // got starts from each archive's length on disk, capped at its size, so progress
            // counts bytes saved by earlier runs; saved sums these for the trace.
            for (int i = 0; i < jobs.Count; i++)
                got[i] = File.Exists(jobs[i].Archive) ? Math.Min(new FileInfo(jobs[i].Archive).Length, jobs[i].Item.size) : 0;
            long saved = 0;
            foreach (long g in got) saved += g;
            string label = jobs.Count == 1 ? "Downloading mod " + jobs[0].N : "Downloading " + jobs.Count + " mods, " + workers + " at a time";
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            // Starting at -500 ms means the throttle below can never hold back the first display.
            long last = -500;
            object gate = new object();
            // failure keeps only the first exception any worker raises. Workers read and write it
            // under gate, and it is read again only after every thread is joined.
            Exception failure = null;
            // next is the shared job cursor. Interlocked.Increment gives each index, starting at
            // 0, to exactly one worker.
            int next = -1;
            // Speed over roughly the last 30 seconds. samples is written and read only under gate.
            List<KeyValuePair<long, long>> samples = new List<KeyValuePair<long, long>>();
            // Rebuilds the progress line from got at most every 250 ms unless force is set, and
            // records a (time, bytes) sample for the speed window.
            Action<bool> show = delegate(bool force) {
                lock (gate) {
                    if (!force && clock.ElapsedMilliseconds - last < 250) return;
                    last = clock.ElapsedMilliseconds;
                    long done = 0;
                    foreach (long g in got) done += g;
                    samples.Add(new KeyValuePair<long, long>(last, done));
                    // Keep the FIRST sample older than the window, not everything newer than it: that
                    // sample is what lets the arithmetic below span from the start of the window.
                    while (samples.Count > 2 && last - samples[1].Key >= 30000) samples.RemoveAt(0);
                    // The rate is bytes gained since the oldest kept sample divided by the time
                    // since then, with the time floored at 0.1 s. For example, 60 MiB gained over
                    // 30 s shows 2.0 MB/s.
                    double mbps = Math.Max(0, done - samples[0].Value) / (1024.0 * 1024.0)
                        / Math.Max(0.1, (last - samples[0].Key) / 1000.0);
                    string eta = "";
                    if (mbps > 0) {
                        // No estimate in the first seconds, while the rate is still unsteady.
                        if (clock.Elapsed.TotalSeconds > 5 && done < total) {
                            // For example, 900 MiB left at 2 MB/s is 450 s; 450 / 60 = 7.5 rounds
                            // to 8, shown as about 8 min.
                            double left = (total - done) / (1024.0 * 1024.0) / mbps;
                            // Below a minute it says so in words.
                            eta = left < 60 ? " | under a minute left" : " | about " + Math.Round(left / 60.0) + " min left";
                        }
                    }
                    status(string.Format("{0}: {1:N0} / {2:N0} MB | {3:N1} MB/s{4}", label,
                        done / (1024.0 * 1024.0), total / (1024.0 * 1024.0), mbps, eta), percent);
                }
            };
            show(true);
            Trace(string.Format(CultureInfo.InvariantCulture, "{0}: {1:N0} MiB, {2:N0} MiB already saved from earlier attempts",
                label, total / (1024.0 * 1024.0), saved / (1024.0 * 1024.0)));
            List<Thread> threads = new List<Thread>();
            for (int t = 0; t < workers; t++) {
            // Each worker keeps taking the next job index until the jobs run out or a failure is
            // recorded. An error ends only this worker; the others stop before their next job.
            Thread thread = new Thread(delegate() {
                while (true) {
                    int index = Interlocked.Increment(ref next);
                    if (index >= jobs.Count) return;
                    // Checked after taking the index, so once any job fails no further job starts,
                    // while jobs already running finish.
                    lock (gate) { if (failure != null) break; }
                    PendingDownload job = jobs[index];
                    try
                    {
                        // A dropped connection resumes from the bytes already saved. Attempts that make
                        // no progress are counted, and eight in a row end the download; a complete archive
                        // with a wrong checksum is repaired in parts where possible.
                        int stalled = 0;
                        int badData = 0;
                        long before;
                        string present;
                        bool okay;
                        bool repaired;
                        while (true)
                        {
                            // before is the archive length at the start of this attempt. It
                            // decides whether a failed attempt made progress and whether the
                            // archive was already complete.
                            before = File.Exists(job.Archive) ? new FileInfo(job.Archive).Length : 0;
                            present = null;
                            okay = false;
                            repaired = false;
                            try {
                            // FetchSegments fills what it can in parallel pieces, then
                            // DownloadBytes runs on the same file. Both report the archive's
                            // current byte count through got[index].
                            FetchSegments(job.Item, job.Archive, delegate(long received) { got[index] = received; show(false); });
                            DownloadBytes(job.Item, job.Archive, delegate(long received) { got[index] = received; show(false); }, null);
                            present = Hash(job.Archive);
                            okay = present == job.Item.sha256;
                            // A hash mismatch first tries a part repair. repaired is set because
                            // RepairArchiveParts has already traced the outcome, which suppresses
                            // the success trace below.
                            if (!okay && RepairArchive(job.Item, job.Archive)) { okay = true; repaired = true; }
                            } catch (Exception fail) {
                                if (IsDiskFull(fail)) {
                                    // Retrying a full disk is pointless: keep the saved progress, stop,
                                    // and say plainly why.
                                    Trace("mod " + job.Item.id + ": " + DiskFullText);
                                    throw new FatalDownloadException(DiskFullText, fail);
                                }
                                // Errors other than IO and network errors are not retried: they
                                // are rethrown and end this worker through the outer catch.
                                if (!(fail is IOException) && !(fail is WebException)) { Trace("mod " + job.Item.id + ": stopped: " + fail.Message); throw; }
                                long now = File.Exists(job.Archive) ? new FileInfo(job.Archive).Length : 0;
                                // Any growth of the file resets the count of attempts without progress.
                                stalled = now > before ? 0 : stalled + 1;
                                Trace(string.Format(CultureInfo.InvariantCulture, "mod {0}: connection dropped at byte {1:N0} of {2:N0} ({3}: {4}); {5} attempt(s) in a row without progress",
                                    job.Item.id, now, job.Item.size, fail.GetType().Name, fail.Message, stalled));
                                if (stalled >= DownloadStalls)
                                    throw new IOException("Mod " + job.Item.id + ": the connection dropped " + stalled + " times without progress. Open Chadtopia again; downloaded parts are kept.", fail);
                                // The pause doubles with each attempt without progress, capped at
                                // 16 times the base and at 30 s. With a 1000 ms base, stalled 0 or
                                // 1 waits 1 s, 2 waits 2 s, and 5 or more waits 16 s.
                                int pause = Math.Min(30000, DownloadRetryPauseMs << Math.Min(4, Math.Max(0, stalled - 1)));
                                log("Connection dropped for mod " + job.Item.id + " (" + fail.Message + "); resuming in " + (pause / 1000) + " s, saved progress kept.");
                                Thread.Sleep(pause);
                                continue; // resume: DownloadBytes continues from the file's length.
                            }
                            if (okay) break;
                            // The checksum refused bytes that all arrived: delete and start again from 0.
                            // Three failures in a row end the download.
                            Trace(string.Format(CultureInfo.InvariantCulture, "mod {0}: all {1:N0} bytes arrived but the checksum is wrong ({2}/{3}): expected {4}, got {5}; deleting and downloading again from 0",
                                job.Item.id, job.Item.size, badData + 1, DownloadBadHashes, job.Item.sha256, present));
                            // After the delete, got is reset, so the shown progress drops back by
                            // this archive's bytes.
                            File.Delete(job.Archive);
                            got[index] = 0;
                            badData++;
                            // badData counts whole-archive checksum failures; unlike stalled, it
                            // is never reset by progress.
                            if (badData >= DownloadBadHashes) throw new IOException("Mod " + job.Item.id + ": the download failed its checksum " + badData + " times. Try again later.");
                            log("Mod " + job.Item.id + " arrived damaged; fetching it again (" + badData + "/" + (DownloadBadHashes - 1) + ").");
                        }
                        if (!repaired) Trace(string.Format(CultureInfo.InvariantCulture, "mod {0}: {1} and checksum verified ({2:N0} bytes)", job.Item.id,
                            before == job.Item.size ? "already complete on disk" : "downloaded",
                            job.Item.size));
                    }
                    catch (Exception error) { lock (gate) { if (failure == null) failure = error; } break; }
                }
            });
            thread.IsBackground = true;
            thread.Start();
            threads.Add(thread);
            }
            // Join waits for every worker, so got and failure are final before the last display
            // and the rethrow.
            foreach (Thread thread in threads) thread.Join();
            show(true);
            Trace(string.Format(CultureInfo.InvariantCulture, "Downloads ended after {0:N0} s{1}", clock.Elapsed.TotalSeconds, failure == null ? ", all complete" : "; first error: " + failure.Message));
            // Only the first failure is rethrown, after every worker has stopped; archives that
            // other workers completed stay on disk.
            if (failure != null) throw failure;
        }

        // The byte ranges of an archive that do not match the manifest, found through its central
        // directory: every entry that is damaged, unlisted or unreadable, up to where the next entry
        // starts, and the central directory itself. Null when the archive cannot be read that far.
        public static List<long[]> DamagedRanges(string archive, Item item)
        {
            // Any exception, including an index past a buffer when a header is malformed, ends in
            // the outer catch and returns null.
            try
            {
                Dictionary<string, long> offsets = new Dictionary<string, long>(StringComparer.Ordinal);
                long directoryStart;
                long length;
                using (FileStream stream = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    length = stream.Length;
                    // Reads up to the last 66000 bytes, which covers the 22-byte
                    // end-of-central-directory record plus a comment of up to 65535 bytes, and
                    // scans backward so the record nearest the end is used.
                    int tailLength = (int)Math.Min(length, 66000);
                    byte[] tail = new byte[tailLength];
                    stream.Seek(length - tailLength, SeekOrigin.Begin);
                    ReadFully(stream, tail);
                    int end = -1;
                    for (int at = tailLength - 22; at >= 0; at--)
                    {
                        if (BitConverter.ToUInt32(tail, at) == 0x06054b50) { end = at; break; }
                    }
                    if (end < 0) return null;
                    // In the end record, the entry count is at offset 10 and the directory start
                    // at 16. A value at its maximum means the real numbers are in the ZIP64
                    // records.
                    long count = BitConverter.ToUInt16(tail, end + 10);
                    directoryStart = BitConverter.ToUInt32(tail, end + 16);
                    if (directoryStart == 0xFFFFFFFFL || count == 0xFFFF)
                    {
                        // The ZIP64 locator is 20 bytes before the end record; the offset of the
                        // ZIP64 end record is 8 bytes into it, which is end - 12.
                        if (end < 20 || BitConverter.ToUInt32(tail, end - 20) != 0x07064b50) return null;
                        byte[] zip64 = new byte[56];
                        stream.Seek(BitConverter.ToInt64(tail, end - 12), SeekOrigin.Begin);
                        ReadFully(stream, zip64);
                        if (BitConverter.ToUInt32(zip64, 0) != 0x06064b50) return null;
                        // In the ZIP64 end record, the total entry count is at offset 32 and the
                        // directory offset at 48.
                        count = BitConverter.ToInt64(zip64, 32);
                        directoryStart = BitConverter.ToInt64(zip64, 48);
                    }
                    // These bounds limit the allocation below: the start must lie inside the file,
                    // and there can be at most a million entries. The buffer holds everything from
                    // the directory start to the end of the file.
                    if (directoryStart < 0 || directoryStart >= length || count > 1000000) return null;
                    byte[] directory = new byte[length - directoryStart];
                    stream.Seek(directoryStart, SeekOrigin.Begin);
                    ReadFully(stream, directory);
                    int position = 0;
                    // Each central directory header is 46 bytes plus its name, extra and comment.
                    // The sizes are at 20 and 24, the lengths at 28 to 32, and the local header
                    // offset at 42.
                    for (long n = 0; n < count; n++)
                    {
                        if (BitConverter.ToUInt32(directory, position) != 0x02014b50) return null;
                        uint compressed = BitConverter.ToUInt32(directory, position + 20);
                        uint uncompressed = BitConverter.ToUInt32(directory, position + 24);
                        int nameLength = BitConverter.ToUInt16(directory, position + 28);
                        int extraLength = BitConverter.ToUInt16(directory, position + 30);
                        int commentLength = BitConverter.ToUInt16(directory, position + 32);
                        long offset = BitConverter.ToUInt32(directory, position + 42);
                        string name = System.Text.Encoding.UTF8.GetString(directory, position + 46, nameLength);
                        if (offset == 0xFFFFFFFFL)
                        {
                            // ZIP64: the real offset is in the extra field with tag 1, after any
                            // 64-bit sizes it also holds.
                            int field = position + 46 + nameLength;
                            int fieldsEnd = field + extraLength;
                            offset = -1;
                            while (field + 4 <= fieldsEnd)
                            {
                                ushort tag = BitConverter.ToUInt16(directory, field);
                                int fieldLength = BitConverter.ToUInt16(directory, field + 2);
                                int value = field + 4;
                                if (tag == 1)
                                {
                                    // When both sizes are at their maximum, tag 1 holds 8 + 8
                                    // bytes of sizes before the offset, so value moves 16 bytes
                                    // into the field data.
                                    if (uncompressed == uint.MaxValue) value += 8;
                                    if (compressed == uint.MaxValue) value += 8;
                                    offset = BitConverter.ToInt64(directory, value);
                                    break;
                                }
                                field += 4 + fieldLength;
                            }
                            if (offset < 0) return null;
                        }
                        // offsets maps each name to where its local header starts; a repeated name
                        // keeps the later offset.
                        offsets[name] = offset;
                        position += 46 + nameLength + extraLength + commentLength;
                    }
                }
                // These are the sorted starts of every entry plus the directory start. An entry's
                // range runs to the next boundary, covering its header, its data and any gap after
                // it. For example, boundaries 0, 5000 and 9000 give the entry at 5000 the range
                // 5000 to 9000.
                List<long> bounds = new List<long>(offsets.Values);
                bounds.Add(directoryStart);
                bounds.Sort();
                // Every entry offset is in bounds, so BinarySearch finds it, and + 1 gives the
                // next boundary.
                Func<long, long> endOf = delegate(long start) { return bounds[bounds.BinarySearch(start) + 1]; };
                Dictionary<string, Entry> wanted = new Dictionary<string, Entry>(StringComparer.Ordinal);
                foreach (Entry entry in item.files) wanted[entry.path] = entry;
                List<long[]> ranges = new List<long[]>();
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                // The archive is opened again with ZipArchive so each entry's decompressed content
                // can be hashed. Every name ZipArchive lists must appear in the raw directory, or
                // the result is null.
                using (ZipArchive zip = ZipFile.OpenRead(archive))
                {
                    foreach (ZipArchiveEntry zipEntry in zip.Entries)
                    {
                        long offset;
                        if (!offsets.TryGetValue(zipEntry.FullName, out offset)) return null;
                        seen.Add(zipEntry.FullName);
                        // Directory entries carry no data and are never marked as damaged.
                        if (zipEntry.FullName.EndsWith("/")) continue;
                        Entry want;
                        bool healthy = false;
                        // An entry is healthy only when the manifest lists its name, its
                        // decompressed length matches, and its lowercase SHA-256 hex matches. An
                        // exception while inflating counts as damage.
                        if (wanted.TryGetValue(zipEntry.FullName, out want) && zipEntry.Length == want.size)
                        {
                            try { using (Stream stream = zipEntry.Open()) using (HashAlgorithm hash = NewSha256())
                                healthy = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() == want.sha256; }
                            catch (Exception) { healthy = false; }
                        }
                        if (!healthy) ranges.Add(new long[] { offset, endOf(offset) });
                    }
                }
                // Names in the raw directory that ZipArchive did not list are added as damaged as
                // well.
                foreach (KeyValuePair<string, long> declared in offsets)
                    if (!seen.Contains(declared.Key)) ranges.Add(new long[] { declared.Value, endOf(declared.Value) });
                // The span from the directory start to the end of the file is always included, so
                // a non-null result is never empty.
                ranges.Add(new long[] { directoryStart, length });
                ranges.Sort(delegate(long[] a, long[] b) { return a[0].CompareTo(b[0]); });
                List<long[]> merged = new List<long[]>();
                foreach (long[] range in ranges)
                {
                    // Sorted ranges that touch or overlap are folded together; for example,
                    // [100,500] and [500,900] become [100,900], so neighbouring damaged entries
                    // need one request.
                    if (merged.Count > 0 && range[0] <= merged[merged.Count - 1][1]) merged[merged.Count - 1][1] = Math.Max(merged[merged.Count - 1][1], range[1]);
                    else merged.Add(range);
                }
                return merged;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until the buffer is full
        /// and treats a zero read as a truncated file.
        /// </summary>
        static void ReadFully(Stream stream, byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int read = stream.Read(buffer, done, buffer.Length - done);
                if (read <= 0) throw new IOException("Archive ended early.");
                done += read;
            }
        }

        // Network and disk errors go to the caller's retry; any other failure of a part repair falls
        // back to fetching the whole archive.
        static bool RepairArchive(Item item, string archive)
        {
            // InvalidDataException is not an IOException, so a repair answer the host got wrong
            // lands in the last catch and leads to a whole download instead of a retry.
            try { return RepairArchiveParts(item, archive); }
            catch (WebException) { throw; }
            catch (IOException) { throw; }
            catch (Exception failure) {
                Trace("mod " + item.id + ": repair stopped (" + failure.Message + "); fetching it whole");
                return false;
            }
        }

        // Downloads only the damaged ranges into the archive already on disk; gives up when there are
        // more than 64 of them or they cover half the archive.
        static bool RepairArchiveParts(Item item, string archive)
        {
            List<long[]> ranges = DamagedRanges(archive, item);
            long damaged = 0;
            if (ranges != null) foreach (long[] range in ranges) damaged += range[1] - range[0];
            // For example, a 100 MB archive with three damaged ranges totalling 10 MB is repaired,
            // while 50 MB or more, or 65 ranges, gives up.
            if (ranges == null || ranges.Count > 64 || damaged >= item.size / 2)
            {
                Trace("mod " + item.id + ": checksum wrong and the archive cannot be repaired in parts");
                return false;
            }
            Trace(string.Format(CultureInfo.InvariantCulture, "mod {0}: checksum wrong; fetching {1} damaged part(s), {2:N0} bytes, instead of the whole {3:N0}",
                item.id, ranges.Count, damaged, item.size));
            // FileMode.Open does not truncate, so each range overwrites bytes in place; the
            // exclusive share keeps other writers out while ranges are written.
            using (FileStream stream = new FileStream(archive, FileMode.Open, FileAccess.Write, FileShare.None))
                foreach (long[] range in ranges)
                using (HttpWebResponse response = RequestBound(item.url, range[0], null))
                {
                    // A 200 to a nonzero offset would begin writing the whole archive at that offset.
                    // `Content-Range` is checked too because a 206 for the wrong range would satisfy
                    // the status alone.
                    bool answeredAsAsked = range[0] == 0
                        ? response.StatusCode == HttpStatusCode.OK
                        : response.StatusCode == HttpStatusCode.PartialContent
                            && response.Headers["Content-Range"] == "bytes " + range[0] + "-" + (item.size - 1) + "/" + item.size;
                    if (!answeredAsAsked)
                        throw new InvalidDataException("The host did not answer the repair request as asked.");
                    using (Stream network = response.GetResponseStream())
                    {
                        stream.Seek(range[0], SeekOrigin.Begin);
                        byte[] buffer = new byte[1024 * 1024];
                        long toWrite = range[1] - range[0];
                        while (toWrite > 0)
                        {
                            int read = network.Read(buffer, 0, (int)Math.Min(buffer.Length, toWrite));
                            // Zero bytes is not "all arrived": the rest of the range would stay damaged.
                            if (read <= 0) throw new IOException("Connection ended during repair.");
                            stream.Write(buffer, 0, read);
                            toWrite -= read;
                        }
                    }
                }
            // Success is decided by the hash of the whole file; on false, the caller deletes the
            // archive and fetches it again.
            bool okay = Hash(archive) == item.sha256;
            Trace("mod " + item.id + (okay ? ": repaired; checksum verified" : ": still wrong after the repair"));
            return okay;
        }

        // Fetches the rest of an archive in SegmentBytes pieces over up to eight connections and
        // appends them to the part file. Does nothing when the rest is small or the host has refused
        // range requests during this run.
        public static void FetchSegments(Item item, string part, Action<long> progress)
        {
            // part is replaced by the result of ValidateAbsolutePath, and every piece name below
            // is built from it.
            part = ValidateAbsolutePath(part);
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            long size = item.size;
            // At least two whole SegmentBytes must remain. For example, with 10 MiB segments and
            // 15 MiB left, it returns and leaves the rest to the single connection.
            if (RangesRefused || have >= size || size - have < 2 * SegmentBytes) return;
            List<long> starts = new List<long>();
            // Pieces start at have and step by SegmentBytes, and the last one may be shorter. For
            // example, have 0, size 25 and segment size 10 give starts 0, 10 and 20, with required
            // lengths 10, 10 and 5.
            for (long at = have; at < size; at += SegmentBytes) starts.Add(at);
            HashSet<string> pieceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (long start in starts) pieceNames.Add(Path.GetFileName(part) + ".seg" + start.ToString(CultureInfo.InvariantCulture));
            // Pieces of this part that no longer match a start are left over from an earlier attempt.
            foreach (string old in Directory.GetFiles(Path.GetDirectoryName(part), Path.GetFileName(part) + ".seg*"))
                if (!pieceNames.Contains(Path.GetFileName(old)))
                    try { File.Delete(old); } catch (IOException) { }
            long[] done = new long[starts.Count];
            object gate = new object();
            Exception failure = null;
            int next = -1;
            Func<int, string> seg = delegate(int k) { return ValidateAbsolutePath(part + ".seg" + starts[k].ToString(CultureInfo.InvariantCulture)); };
            // done starts from the piece lengths already on disk. Names carry absolute start
            // offsets, so pieces from an earlier attempt with the same starts resume.
            for (int i = 0; i < starts.Count; i++) done[i] = File.Exists(seg(i)) ? new FileInfo(seg(i)).Length : 0;
            Trace(string.Format(CultureInfo.InvariantCulture, "mod {0}: fetching the remaining {1:N0} bytes in {2} pieces over up to {3} connections",
                item.id, size - have, starts.Count, SegmentThreads));
            List<Thread> threads = new List<Thread>();
            // Threads are bounded by SegmentThreads and by the number of pieces; the cursor next
            // hands out piece indexes as in DownloadTogether.
            int count = Math.Min(SegmentThreads, starts.Count);
            for (int t = 0; t < count; t++) {
            Thread thread = new Thread(delegate() {
                while (true) {
                    int index = Interlocked.Increment(ref next);
                    if (index >= starts.Count) return;
                    lock (gate) { if (failure != null) break; }
                    long from = starts[index];
                    long required = Math.Min(SegmentBytes, size - from);
                    int stalled = 0;
                    try {
                        while (true) {
                            string piece = seg(index);
                            long pieceLength = File.Exists(piece) ? new FileInfo(piece).Length : 0;
                            // A piece longer than its share is deleted and started again; a piece
                            // of exactly the required length is finished.
                            if (pieceLength > required) { File.Delete(piece); pieceLength = 0; }
                            if (pieceLength == required) break;
                            long before = pieceLength;
                            try {
                                // segmentSlots bounds how many pieces download at the same time.
                                segmentSlots.WaitOne();
                                try {
                                // The request resumes at from + pieceLength and the response runs
                                // to the end of the archive. The copy loop stops at required, so
                                // the rest is left unread when the response closes.
                                using (HttpWebResponse response = RequestBound(item.url, from + pieceLength, null))
                                {
                                    // A Range request answered by 200 OK is the archive streamed from byte 0.
                                    // Checked before any byte of the body hits disk, so nothing needs undoing.
                                    if (!(from + pieceLength == 0
                                        ? response.StatusCode == HttpStatusCode.OK
                                        : response.StatusCode == HttpStatusCode.PartialContent
                                            && response.Headers["Content-Range"] == "bytes " + (from + pieceLength) + "-" + (size - 1) + "/" + size))
                                        throw new RangesRefusedException("The host answered a Range request with something else.");
                                    using (Stream network = response.GetResponseStream())
                                    using (FileStream output = new FileStream(piece, FileMode.Append, FileAccess.Write, FileShare.None))
                                    {
                                        byte[] buffer = new byte[1024 * 1024];
                                        while (pieceLength < required)
                                        {
                                            int read = network.Read(buffer, 0, (int)Math.Min(buffer.Length, required - pieceLength));
                                            // A short read ends the copy; the check after the
                                            // finally turns an incomplete piece into an
                                            // IOException for the retry path.
                                            if (read <= 0) break;
                                            output.Write(buffer, 0, read);
                                            pieceLength += read;
                                            // Progress sums have and all pieces under gate, so the
                                            // callback gets the bytes saved for the whole archive.
                                            // For example, have 0 with pieces at 10 and 4 reports
                                            // 14.
                                            lock (gate) {
                                                done[index] = pieceLength;
                                                long saved = have;
                                                foreach (long d in done) saved += d;
                                                progress(saved);
                                            }
                                        }
                                    }
                                }
                                } finally { segmentSlots.Release(); }
                                if (pieceLength < required) throw new IOException("Interrupted piece.");
                            } catch (Exception fail) {
                                if (IsDiskFull(fail)) throw new FatalDownloadException(DiskFullText, fail);
                                if (!(fail is IOException) && !(fail is WebException)) throw;
                                long now = File.Exists(piece) ? new FileInfo(piece).Length : 0;
                                stalled = now > before ? 0 : stalled + 1;
                                Trace(string.Format(CultureInfo.InvariantCulture, "mod {0}: piece at byte {1:N0} dropped ({2}: {3})",
                                    item.id, from + now, fail.GetType().Name, fail.Message));
                                if (stalled >= DownloadStalls)
                                    throw new IOException("Mod " + item.id + ": the connection dropped " + stalled + " times without progress. Open Chadtopia again; downloaded parts are kept.", fail);
                                // The pause doubles with each attempt without progress, capped at
                                // 16 times the base and at 30 s.
                                Thread.Sleep(Math.Min(30000, DownloadRetryPauseMs << Math.Min(4, stalled)));
                            }
                        }
                    } catch (Exception error) { lock (gate) { if (failure == null) failure = error; } break; }
                }
            });
            thread.IsBackground = true;
            thread.Start();
            threads.Add(thread);
            }
            foreach (Thread thread in threads) thread.Join();
            // RangesRefusedException is the only failure here that is not rethrown.
            if (failure is RangesRefusedException)
            {
                // The host does not serve ranges: remember it for the rest of the run, drop the pieces
                // and let the caller fetch over one connection.
                RangesRefused = true;
                Trace("mod " + item.id + ": pieces not possible (" + failure.Message + "); using one connection");
                for (int index = 0; index < starts.Count; index++)
                    try { File.Delete(seg(index)); } catch (IOException) { }
                return; // caller repairs or fetches whole; both exist.
            }
            if (failure != null) throw failure;
            // Pieces are appended in order of their start, so the part grows contiguously from
            // have, and each piece file is deleted only after it has been copied.
            for (int i = 0; i < starts.Count; i++)
            {
                try
                {
                    using (FileStream output = new FileStream(part, FileMode.Append, FileAccess.Write, FileShare.None))
                    using (FileStream source = File.OpenRead(seg(i))) source.CopyTo(output, 1024 * 1024);
                } catch (Exception linking) {
                    // Cut the part back to where this piece began, so a later attempt appends it again
                    // at the right offset.
                    try {
                        using (FileStream output = new FileStream(part, FileMode.Open, FileAccess.Write, FileShare.None))
                            output.SetLength(starts[i]);
                    } catch (Exception) { }
                    if (IsDiskFull(linking)) throw new FatalDownloadException(DiskFullText, linking);
                    throw;
                }
                File.Delete(seg(i));
            }
            Trace("mod " + item.id + ": all pieces arrived");
        }
    }
}
