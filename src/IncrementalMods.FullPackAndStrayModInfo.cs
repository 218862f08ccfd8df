/*
 * Brings a mods folder up to a signed pack from one large ZIP download, and moves conflicting
 * mod.info files out of the folders it manages. BootstrapFullPack runs the whole path. It checks
 * the remote object with a HEAD request and ties the local cache to its ETag and size. It then
 * resumes the download until done, checks the ZIP directory before opening it with ZipArchive, and
 * streams each wanted entry into a staging file that only replaces its target when the hash
 * matches. FullPackSpace is shared by the download and extraction steps to estimate disk needs,
 * and the stray mod.info pass works separately over the installed tree.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.Collections.Generic;

namespace ElvaLio
{
    // Applies a signed, file-level update plan over ordinary HTTPS downloads.
    public static partial class IncrementalMods
    {
        /// <summary>
        /// Estimates the disk bytes an extraction needs. It adds only the missing part of each
        /// signed file, plus room for the largest file that already exists locally. For example, a
        /// 10 MB entry with a 4 MB local copy adds 6 MB, and a 12 MB local copy adds 0 through
        /// Math.Max. Every entry path must contain a '/', or Substring throws.
        /// </summary>
        static long FullPackSpace(Pack pack, string mods, Action<int, int> progress = null)
        {
            long downloads = 0, replacements = 0;
            // Caches, per top-level folder, whether it exists on disk, so each root is checked
            // only once. When a root is absent, none of its files count as present.
            var sized = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            int items = 0, done = 0;
            foreach (var item in pack.items) items += item.files.Length;
            var clock = progress == null ? null : Stopwatch.StartNew();
            // Starting at -200 makes the first progress call fire right away; after that, calls
            // are throttled to one every 200 ms.
            long last = -200;
            foreach (var item in pack.items) foreach (var entry in item.files)
            {
                string root = entry.path.Substring(0, entry.path.IndexOf('/'));
                bool current;
                if (!sized.TryGetValue(root, out current))
                {
                    current = Directory.Exists(SafePath(mods, root));
                    sized[root] = current;
                }
                string final = current ? VerifiedEntryPath(mods, entry) : null;
                long local = final != null && File.Exists(final) ? new FileInfo(final).Length : 0;
                // checked turns an overflowing total into an OverflowException instead of letting
                // it wrap into a small or negative space figure.
                downloads = checked(downloads + Math.Max(0L, entry.size - local));
                if (local > 0) replacements = Math.Max(replacements, entry.size);
                done++;
                if (clock != null && clock.ElapsedMilliseconds - last >= 200)
                {
                    last = clock.ElapsedMilliseconds;
                    progress(done, items);
                }
            }
            // Downloaded + expanded bytes are temporarily retained beside each
            // other: the compressed ZIP, extracted transaction, and backup of
            // any replaced file. Also keep a fixed filesystem margin.
            return checked(downloads + replacements + 256L * 1024L * 1024L);
        }

        /// <summary>
        /// Sends a HEAD request for the full pack and returns its ETag and length. It throws
        /// IOException for anything that cannot support a resumable, identity-checked download: a
        /// status other than 200, a length that is not positive or is over 32 GiB (32L &lt;&lt;
        /// 30), or an ETag that is missing, longer than 256 characters, or weak ("W/").
        /// </summary>
        static FullPackInfo InspectFullPack()
        {
            var request = (HttpWebRequest)WebRequest.Create(FullPackUrl);
            request.Method = "HEAD";
            // With redirects off, a 3xx answer reaches the status check below and is rejected
            // there.
            request.AllowAutoRedirect = false;
            request.Timeout = 60000;
            request.UserAgent = "Chadtopia/3";
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                string tag = response.Headers["ETag"];
                // ZIP offsets and this SHA-verifying sequential HTTP client
                // require an identity-stable, non-partial whole-object download.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength <= 0 || response.ContentLength > 32L << 30
                    || string.IsNullOrEmpty(tag) || tag.Length > 256 || tag.StartsWith("W/", StringComparison.Ordinal))
                    throw new IOException("The full pack download metadata is unavailable or invalid.");
                return new FullPackInfo { tag = tag, size = response.ContentLength };
            }
        }

        /// <summary>
        /// Keeps a cached partial archive only when the tag text stored beside it matches the
        /// current tag; otherwise the archive is deleted so the next download starts fresh.
        /// BootstrapFullPack passes the ETag and size joined by a newline, so a change in either
        /// one discards the cache. A tag file over 1024 bytes is treated as absent.
        /// </summary>
        static void BindFullPackCache(string archive, string tagFile, string tag)
        {
            ValidateAbsolutePath(archive);
            ValidateAbsolutePath(tagFile);
            string existing = null;
            if (File.Exists(tagFile) && new FileInfo(tagFile).Length <= 1024)
                existing = File.ReadAllText(tagFile);
            if (File.Exists(archive) && existing != tag)
                File.Delete(archive);
            // Never publish the replacement tag through File.Write*; a revalidated
            // ValidateAbsolutePath of the exact path immediately precedes the
            // atomic replacement below.
            string temporary = ValidateAbsolutePath(tagFile + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(tag);
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the rename, so the published tag
                    // file is never left empty or half written.
                    stream.Flush(true);
                }
                ValidateAbsolutePath(tagFile);
                if (File.Exists(tagFile))
                    File.Replace(temporary, tagFile, null);
                else
                    File.Move(temporary, tagFile);
            }
            finally
            {
                // Clears the staging file if writing or renaming failed; after a successful
                // Replace or Move it no longer exists.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Reads exactly count bytes at position, or throws InvalidDataException. The bounds test
        /// is written as position &gt; Length - count so that position + count cannot overflow. The
        /// loop handles streams that return fewer bytes than asked.
        /// </summary>
        static byte[] ZipReadAt(Stream file, long position, int count)
        {
            if (position < 0 || position > file.Length - count)
                throw new InvalidDataException("Invalid full-pack ZIP directory.");
            file.Position = position;
            var bytes = new byte[count];
            int done = 0;
            while (done < count)
            {
                int step = file.Read(bytes, done, count - done);
                if (step <= 0) break;
                done += step;
            }
            if (done != count) throw new InvalidDataException("Short full-pack ZIP directory.");
            return bytes;
        }

        // The signed ZIP is random access, so bound its tail central directory
        // instead of enumerating an attacker-sized index. BitConverter follows
        // this platform's little-endian ZIP layout.
        static void CheckFullPackDirectory(Stream file, int signedFiles)
        {
            // 65557 is the 22-byte end-of-central-directory record plus the largest 65535-byte ZIP
            // comment, so the record must lie inside this tail.
            int tailSize = (int)Math.Min(file.Length, 65557L);
            byte[] tail = ZipReadAt(file, file.Length - tailSize, tailSize);
            int end = -1;
            // Scans backwards for the end-record signature. A match counts only if its
            // comment-length field makes the record end exactly at the end of the file, which
            // rejects signature bytes that happen to appear inside data.
            for (int index = tailSize - 22; index >= 0; index--)
                if (BitConverter.ToUInt32(tail, index) == 0x06054b50u && index + 22 + BitConverter.ToUInt16(tail, index + 20) == tailSize)
                { end = index; break; }
            // Only single-disk archives are accepted: both disk numbers must be 0, and the entries
            // on this disk must equal the total entries.
            if (end < 0 || BitConverter.ToUInt16(tail, end + 4) != 0 || BitConverter.ToUInt16(tail, end + 6) != 0
                || BitConverter.ToUInt16(tail, end + 8) != BitConverter.ToUInt16(tail, end + 10))
                throw new InvalidDataException("Invalid full-pack ZIP footer.");
            ulong entryCount = BitConverter.ToUInt16(tail, end + 10);
            ulong directorySize = BitConverter.ToUInt32(tail, end + 12);
            ulong directoryOffset = BitConverter.ToUInt32(tail, end + 16);
            long end64 = file.Length - tailSize + end;
            // A field saturated at its 16- or 32-bit maximum means the real value is in the ZIP64
            // records. These are reached through the 20-byte locator that sits just before the end
            // record.
            if (entryCount == ushort.MaxValue || directorySize == uint.MaxValue || directoryOffset == uint.MaxValue)
            {
                byte[] locator = ZipReadAt(file, end64 - 20, 20);
                if (BitConverter.ToUInt32(locator, 0) != 0x07064b50u || BitConverter.ToUInt32(locator, 4) != 0
                    || BitConverter.ToUInt32(locator, 16) != 1) throw new InvalidDataException("Invalid ZIP64 locator.");
                ulong zip64End = BitConverter.ToUInt64(locator, 8);
                if (zip64End > (ulong)file.Length) throw new InvalidDataException("Invalid ZIP64 offset.");
                byte[] z = ZipReadAt(file, (long)zip64End, 56);
                // The ZIP64 end record's size field must lie between 44 and 1024. Its disk fields
                // must be zero, its two entry counts must agree, and the record must end before
                // the locator.
                if (BitConverter.ToUInt32(z, 0) != 0x06064b50u || BitConverter.ToUInt64(z, 4) < 44 || BitConverter.ToUInt64(z, 4) > 1024
                    || BitConverter.ToUInt32(z, 16) != 0 || BitConverter.ToUInt32(z, 20) != 0
                    || BitConverter.ToUInt64(z, 24) != BitConverter.ToUInt64(z, 32) || zip64End + 12 + BitConverter.ToUInt64(z, 4) > (ulong)(end64 - 20))
                    throw new InvalidDataException("Invalid ZIP64 directory.");
                entryCount = BitConverter.ToUInt64(z, 32);
                directorySize = BitConverter.ToUInt64(z, 40);
                directoryOffset = BitConverter.ToUInt64(z, 48);
                // From here on, the central directory must end at or before the ZIP64 end record
                // instead of the classic one.
                end64 = (long)zip64End;
            }
            // Caps the directory entry count near the signed file count. For example, 5,000 signed
            // files allow 20,000 entries, and the cap never goes above 1,000,000.
            ulong entryLimit = (ulong)Math.Min(1000000, checked(signedFiles * 2 + 10000));
            // Each central record takes at least 46 bytes, so a count above directorySize / 46
            // cannot be genuine. The 128 MiB size cap also keeps the (int) cast below valid.
            if (entryCount > entryLimit || directorySize > 128UL << 20 || entryCount > directorySize / 46
                || directoryOffset > (ulong)end64 || directorySize > (ulong)(end64 - (long)directoryOffset))
                throw new InvalidDataException("Full-pack ZIP directory exceeds permitted limits.");
            byte[] directory = ZipReadAt(file, (long)directoryOffset, (int)directorySize);
            int offset = 0;
            ulong found = 0;
            while (offset < directory.Length)
            {
                // Walks every central record: it checks the signature, requires a start disk of 0,
                // and stops once the count goes past the limit.
                if (directory.Length - offset < 46 || BitConverter.ToUInt32(directory, offset) != 0x02014b50u
                    || BitConverter.ToUInt16(directory, offset + 34) != 0 || ++found > entryLimit)
                    throw new InvalidDataException("Invalid full-pack central directory.");
                // Record length is 46 plus the name, extra and comment lengths. For example, a
                // 20-byte name with no extra field or comment makes 66 bytes.
                int record = 46 + BitConverter.ToUInt16(directory, offset + 28)
                    + BitConverter.ToUInt16(directory, offset + 30) + BitConverter.ToUInt16(directory, offset + 32);
                if (record > directory.Length - offset) throw new InvalidDataException("Invalid full-pack central record length.");
                offset += record;
            }
            if (found != entryCount) throw new InvalidDataException("Full-pack ZIP directory count does not match its footer.");
        }

        // Files already present at the signed size and hash are never copied.
        // Missing and stale files stream from the ZIP straight into the staging
        // file: the full pack is large and must never be held in memory.
        static HashSet<string> ExtractFullPack(Pack pack, string archive, string mods,
            Action<string, int> status, Action<string> log)
        {
            // Builds a case-insensitive map from signed path to entry. Add throws
            // ArgumentException if the pack lists the same path twice under this comparison.
            var wanted = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in pack.items) foreach (var entry in item.files) wanted.Add(entry.path, entry);
            var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            ValidateAbsolutePath(archive);
            EnsureGameClosed();
            status("Checking full-pack ZIP structure before extraction...", 65);
            using (var file = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Bound the central directory before ZipArchive reads it; entry
                // contents are hashed while streaming below.
                CheckFullPackDirectory(file, wanted.Count);
                // Rewinds after the directory check so ZipArchive reads the stream from the
                // beginning.
                file.Position = 0;
                using (var zip = new ZipArchive(file, ZipArchiveMode.Read, false))
                {
                    var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var seenDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var candidates = new List<KeyValuePair<ZipArchiveEntry, Entry>>();
                    long expanded = 0;
                    int examined = 0;
                    var serialClock = Stopwatch.StartNew();
                    long serialLast = -200;
                    foreach (var member in zip.Entries)
                    {
                        examined++;
                        if (serialClock.ElapsedMilliseconds - serialLast >= 200)
                        {
                            serialLast = serialClock.ElapsedMilliseconds;
                            status("Preparing extraction: checked " + examined.ToString("N0") + " ZIP entries...", 65);
                        }
                        // Only members under "mods/" are considered, and the five-character prefix
                        // is stripped. Anything else in the archive is skipped.
                        if (!member.FullName.StartsWith("mods/", StringComparison.OrdinalIgnoreCase)) continue;
                        string relative = member.FullName.Substring(5);
                        bool directory = relative.EndsWith("/", StringComparison.Ordinal);
                        string wantedPath = relative.TrimEnd('/');
                        if (wantedPath.Length == 0) continue;
                        // A path ResolvePath rejects is rethrown as InvalidDataException, so
                        // BootstrapFullPack treats the archive as unusable rather than retrying
                        // the download.
                        try { ResolvePath(mods, wantedPath, false); }
                        catch (IOException error) { throw new InvalidDataException("Unsafe path in full-pack ZIP.", error); }
                        if (directory)
                        {
                            if (!seenDirectories.Add(wantedPath)) throw new InvalidDataException("Duplicate full-pack directory.");
                        }
                        else
                        {
                            if (!seenFiles.Add(wantedPath)) throw new InvalidDataException("Duplicate full-pack file.");
                            Entry entry;
                            // A member becomes a candidate only if its path is signed and its
                            // uncompressed length equals the signed size. Extra or resized members
                            // are never written.
                            if (wanted.TryGetValue(wantedPath, out entry) && member.Length == entry.size)
                            {
                                candidates.Add(new KeyValuePair<ZipArchiveEntry, Entry>(member, entry));
                                expanded = checked(expanded + entry.size);
                            }
                        }
                    }
                    // Rejects layouts that cannot exist on disk. One case is a name used both as a
                    // file and as a directory. Another is a file that is also an ancestor of
                    // another file, such as "a/b" next to "a/b/c". The loop walks each ancestor by
                    // moving back to the previous slash.
                    foreach (string path in seenFiles)
                    {
                        if (seenDirectories.Contains(path)) throw new InvalidDataException("Full-pack file/directory collision.");
                        int slash = path.LastIndexOf('/');
                        while (slash > 0)
                        {
                            if (seenFiles.Contains(path.Substring(0, slash))) throw new InvalidDataException("Full-pack parent is a file.");
                            slash = path.LastIndexOf('/', slash - 1);
                        }
                    }
                    try
                    {
                        var drive = new DriveInfo(Path.GetPathRoot(mods));
                        if (drive.IsReady)
                        {
                            long requiredSpace = FullPackSpace(pack, mods, delegate(int checkedCount, int totalCount) {
                                status(string.Format("Checking extraction space: file {0:N0} / {1:N0}", checkedCount, totalCount), 65);
                            });
                            if (drive.AvailableFreeSpace < requiredSpace)
                                throw new IOException("Not enough free space to extract the full pack. Free space, then retry; the download is saved.");
                        }
                    }
                    catch (ArgumentException) { }

                    var buffer = new byte[128 * 1024];
                    int done = 0;
                    int invalidArchiveEntries = 0;
                    long written = 0, lastReport = -200, lastStopCheck = 0;
                    var clock = Stopwatch.StartNew();
                    // Progress covers 65 to 90 percent. For example, half of the expected bytes
                    // gives 65 + 12 = 77. Math.Max(1, expanded) avoids dividing by zero when there
                    // are no candidates.
                    Action<long, bool> report = delegate(long active, bool force)
                    {
                        if (!force && clock.ElapsedMilliseconds - lastReport < 200) return;
                        lastReport = clock.ElapsedMilliseconds;
                        status(string.Format("Extracting full pack: {0:N0} / {1:N0} files\n{2:N0} / {3:N0} MB | {4:0}:{5:00} elapsed",
                            done, candidates.Count, (written + active) / 1048576.0, expanded / 1048576.0, Math.Floor(clock.Elapsed.TotalMinutes), clock.Elapsed.Seconds),
                            65 + (int)((written + active) * 25L / Math.Max(1L, expanded)));
                    };
                    report(0, true);
                    foreach (var pair in candidates)
                    {
                        Entry entry = pair.Value;
                        string output = VerifiedEntryPath(mods, entry);
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        // A target that already has the signed size and hash is counted as live
                        // without being rewritten.
                        if (File.Exists(output) && new FileInfo(output).Length == entry.size
                            && HashReading(output, buffer, delegate(long bytes) { report(Math.Min(bytes, entry.size), false); }) == entry.sha256)
                        { live.Add(entry.path); written += entry.size; done++; report(0, false); continue; }
                        // The staging file sits in the target's own directory, so File.Replace and
                        // File.Move below stay on one volume.
                        string temporary = ValidateAbsolutePath(Path.Combine(Path.GetDirectoryName(output),
                            ".ct-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp"));
                        try
                        {
                            string actual = null;
                            try
                            {
                                using (var source = pair.Key.Open())
                                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                    actual = CopyHashBounded(source, stream, entry.size, buffer, delegate(long bytes) { report(bytes, false); });
                            }
                            catch (InvalidDataException) { invalidArchiveEntries++; }
                            if (actual == entry.sha256)
                            {
                                // Checks that the game is closed before replacing, at most once
                                // every 200 ms.
                                if (clock.ElapsedMilliseconds - lastStopCheck >= 200) { EnsureGameClosed(); lastStopCheck = clock.ElapsedMilliseconds; }
                                VerifiedEntryPath(mods, entry);
                                ValidateAbsolutePath(temporary);
                                // Only a staging file whose hash matches is moved into place. On a
                                // mismatch the existing target stays untouched and the finally
                                // block deletes the staging file.
                                if (File.Exists(output)) File.Replace(temporary, output, null);
                                else File.Move(temporary, output);
                                live.Add(entry.path);
                            }
                            else if (actual != null)
                                invalidArchiveEntries++;
                        }
                        finally { if (File.Exists(temporary)) File.Delete(temporary); }
                        // Failed entries still add their size, so the byte counter reaches the
                        // total. The returned set holds only the paths verified or written here.
                        written += entry.size; done++; report(0, false);
                    }
                    report(0, true);
                    EnsureGameClosed();
                    log("Full pack authenticated " + live.Count + " current files; " + invalidArchiveEntries + " older/damaged entries will be checked or updated from signed item archives. Old launchers and scripts were ignored.");
                }
            }
            return live;
        }

        // One authenticated ZIP replaces thousands of per-file requests.
        static HashSet<string> BootstrapFullPack(Pack pack, string cache, string mods, Action<string, int> status, Action<string> log)
        {
            string archive = SafePath(cache, FullPackCache);
            string tagFile = SafePath(cache, FullPackCache + ".etag");
            int idle = 0;
            // Loops until the download completes. Network and I/O failures are retried, and any
            // other exception, a lack of free space included, propagates.
            while (true)
            {
                // Notes the archive length before each attempt, so the catch block can tell
                // whether that attempt made any progress.
                long before = File.Exists(archive) ? new FileInfo(archive).Length : 0;
                try
                {
                    status("Preparing the full-pack download...", 0);
                    FullPackInfo info = InspectFullPack();
                    BindFullPackCache(archive, tagFile, info.tag + "\n" + info.size.ToString());
                    long initial = File.Exists(archive) ? new FileInfo(archive).Length : 0;
                    var clock = Stopwatch.StartNew();
                    // A cache larger than the remote object does not reduce the space estimate; in
                    // that case the whole size is counted as still to download.
                    if (initial > info.size) initial = 0;
                    try
                    {
                        var drive = new DriveInfo(Path.GetPathRoot(cache));
                        long required = checked((info.size - initial) + FullPackSpace(pack, mods, delegate(int done, int total) {
                            status(string.Format("Checking download space: file {0:N0} / {1:N0}", done, total), 0);
                        }));
                        if (drive.IsReady && drive.AvailableFreeSpace < required)
                            throw new FatalDownloadException("Not enough free space for the full pack download and extraction. Free " +
                                (required / 1073741824.0).ToString("N1") + " GB, then retry. Any partial download is saved.", null);
                    }
                    catch (ArgumentException) { }
                    DownloadBytes(new Item { id = "full", size = info.size, url = FullPackUrl }, archive, delegate(long bytes) {
                        double mb = (bytes - initial) / 1048576.0 / Math.Max(0.1, clock.Elapsed.TotalSeconds);
                        status(string.Format("Downloading full pack: {0:N2} / {1:N2} GB\n{2:0.0}% | {3:N1} MB/s | resumes if interrupted",
                            bytes / 1073741824.0, info.size / 1073741824.0, bytes * 100.0 / info.size, mb), (int)(bytes * 65L / info.size));
                    }, info.tag);
                    break;
                }
                catch (Exception dropped)
                {
                    // Connection drops are the normal failure for a download
                    // this large: keep the partial file, resume autonomously.
                    if (!(dropped is IOException || dropped is WebException)) throw;
                    long after = File.Exists(archive) ? new FileInfo(archive).Length : 0;
                    // The stall counter resets whenever the archive grew, so only consecutive
                    // attempts with no progress count toward DownloadStalls.
                    idle = after > before ? 0 : idle + 1;
                    if (idle >= DownloadStalls) throw new IOException("The full-pack download dropped " + idle
                        + " times without progress. Open Chadtopia again; the downloaded part is kept.", dropped);
                    // Backoff doubles with each stall: 1, 2, 4, 8, then 16 times
                    // DownloadRetryPauseMs, and never more than 30 seconds.
                    int wait = Math.Min(30000, DownloadRetryPauseMs << Math.Min(4, Math.Max(0, idle - 1)));
                    log("Full-pack connection dropped (" + dropped.Message + "); resuming in " + (wait / 1000) + " s.");
                    System.Threading.Thread.Sleep(wait);
                }
            }
            try
            {
                // Exceptions other than InvalidDataException, such as the free-space IOException,
                // propagate here and leave the downloaded archive in place.
                HashSet<string> replaced = ExtractFullPack(pack, archive, mods, status, log);
                // Extraction has finished; only now is the archive reclaimed.
                ValidateAbsolutePath(archive); ValidateAbsolutePath(tagFile);
                File.Delete(archive); File.Delete(tagFile);
                return replaced;
            }
            catch (InvalidDataException error)
            {
                // A corrupt archive is discarded rather than resumed.
                log("Full-pack ZIP is unusable; retaining only authenticated files and using signed item archives: " + error.Message);
                ValidateAbsolutePath(archive); File.Delete(archive);
                // The tag file is left behind. Returning an empty set means no file was vouched
                // for by the full pack.
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Lists the files under top as '/'-joined paths relative to mods, walking the tree
        /// depth-first with an explicit stack. Within each directory, files are recorded before
        /// subdirectories are queued. The order is not sorted.
        /// </summary>
        static List<string> ManagedFiles(string mods, string top, Action progress = null)
        {
            var files = new List<string>();
            var pending = new Stack<string>();
            pending.Push(top);
            while (pending.Count > 0)
            {
                string relative = pending.Pop();
                string path = SafePath(mods, relative);
                if (!Directory.Exists(path)) continue;
                foreach (string file in Directory.GetFiles(path))
                {
                    string child = relative + "/" + Path.GetFileName(file);
                    // SafePath is applied to each child before it is recorded or queued; its
                    // return value is not used here.
                    SafePath(mods, child); files.Add(child);
                    if (progress != null) progress();
                }
                foreach (string directory in Directory.GetDirectories(path))
                {
                    string child = relative + "/" + Path.GetFileName(directory);
                    SafePath(mods, child); pending.Push(child);
                    if (progress != null) progress();
                }
            }
            return files;
        }

        // Child-first deletion removes directories emptied by a replaced nest.
        static void PruneEmpty(string mods, string top, Action progress = null)
        {
            string path = SafePath(mods, top);
            if (progress != null) progress();
            if (!Directory.Exists(path)) return;
            foreach (string child in Directory.GetDirectories(path))
                PruneEmpty(mods, top + "/" + Path.GetFileName(child), progress);
            // Runs after the children are pruned, so a directory that held only empty
            // subdirectories is also removed, top included.
            if (Directory.GetFileSystemEntries(path).Length == 0) Directory.Delete(path);
        }

        /// <summary>
        /// Returns the text before the first '/'. For example, "a/b/c" gives "a". A path with no
        /// slash, or one starting with '/', is returned unchanged.
        /// </summary>
        static string TopFolder(string path)
        {
            int slash = path.IndexOf('/');
            return slash > 0 ? path.Substring(0, slash) : path;
        }

        // True only once every top-level folder of the item is in place.
        static bool ItemRootPresent(string mods, Item item)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in item.files)
            {
                int slash = entry.path.IndexOf('/');
                // An entry with no folder, or one starting with '/', makes the item count as
                // absent.
                if (slash <= 0) return false;
                string root = entry.path.Substring(0, slash);
                if (!seen.Add(root)) continue;
                if (!Directory.Exists(SafePath(mods, root))) return false;
            }
            // An item that has no files never counts as present.
            return item.files.Length != 0;
        }

        /// <summary>
        /// Passes a null id set, so the ownership record is read from root, and reports no
        /// progress.
        /// </summary>
        public static int MoveStrayModInfos(string root, HashSet<string> owned, Action<string> log)
        {
            return MoveStrayModInfoFiles(root, owned, null, log);
        }

        // Reports progress for each directory visited and each subdirectory found.
        static IEnumerable<string> ModInfoFiles(string mods, Action progress)
        {
            // Lazily yields the full path of every mod.info under mods, walking with a stack.
            // Enumeration order follows stack pops, not sorted order.
            var pending = new Stack<string>();
            pending.Push(mods);
            while (pending.Count != 0)
            {
                string dir = ValidateAbsolutePath(pending.Pop());
                if (progress != null) progress();
                string file = Path.Combine(dir, "mod.info");
                if (File.Exists(file))
                    yield return ValidateAbsolutePath(file);
                foreach (string child in Directory.EnumerateDirectories(dir))
                {
                    ValidateAbsolutePath(child);
                    pending.Push(child);
                    if (progress != null) progress();
                }
            }
        }

        static int MoveStrayModInfoFiles(string root, HashSet<string> owned, HashSet<string> steamIds, Action<string> log)
        {
            return MoveStrayModInfoFiles(root, owned, steamIds, log, null);
        }

        // Moves mod.info files that claim the id of a managed mod, inside one of
        // its managed top-level folders, out of the mods folder.
        static int MoveStrayModInfoFiles(string root, HashSet<string> owned, HashSet<string> steamIds, Action<string> log, Action progress)
        {
            string mods = SafePath(root, "mods");
            if (!Directory.Exists(mods)) return 0;
            if (steamIds == null)
            {
                SteamServedRecord steamRecord = ReadSteamOwnership(root);
                steamIds = new HashSet<string>(StringComparer.Ordinal);
                if (steamRecord != null)
                    foreach (SteamServed served in steamRecord.items.Values)
                        foreach (string id in served.ids) steamIds.Add(id);
            }
            // Maps each mod id to every mod.info that declares it, using paths relative to mods
            // with forward slashes.
            var localIds = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string file in ModInfoFiles(mods, progress))
            {
                if (progress != null) progress();
                string rel = file.Substring(mods.Length).TrimStart('\\', '/').Replace('\\', '/');
                foreach (string id in ModInfoIds(file))
                {
                    List<string> paths;
                    if (!localIds.TryGetValue(id, out paths))
                        localIds[id] = paths = new List<string>();
                    paths.Add(rel);
                }
            }
            // A conflict exists when an id is declared by more than one mod.info, or when it is
            // also in the served id set.
            bool duplicated = false;
            foreach (var pair in localIds)
            {
                if (pair.Value.Count > 1 || steamIds.Contains(pair.Key))
                {
                    duplicated = true;
                    break;
                }
            }
            // With no owned set and no conflict, nothing is read and nothing is moved.
            if (owned == null)
            {
                if (!duplicated) return 0;
                // Without an owned set, fall back to the installed manifest,
                // leaving out items served by Steam.
                string manifestPath = SafePath(root, ".valtario-installed.json");
                if (!File.Exists(manifestPath)) return 0;
                owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                SteamServedRecord steamOwnership = ReadSteamOwnership(root);
                foreach (Item item in Parse(ReadManifestFile(manifestPath), mods).items)
                {
                    if (steamOwnership == null || !steamOwnership.items.ContainsKey(item.id))
                        foreach (Entry entry in item.files) owned.Add(entry.path);
                }
            }
            var ownedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in owned) ownedRoots.Add(TopFolder(path));
            // Ids are treated as managed when they are in the served set or when they are declared
            // by a mod.info that is itself an owned file.
            var servedIds = new HashSet<string>(steamIds, StringComparer.Ordinal);
            foreach (var pair in localIds)
                foreach (string rel in pair.Value)
                    if (owned.Contains(rel)) { servedIds.Add(pair.Key); break; }
            var moved = new List<string>();
            // Picks the mod.info files that claim a managed id, sit inside an owned top folder,
            // and are not owned themselves. For example, if owned "Foo/mod.info" declares X, then
            // "Foo/old/mod.info" declaring X is moved, while "Bar/mod.info" declaring X stays
            // unless Bar is an owned root. A file listed under several ids is added only once.
            foreach (var pair in localIds)
            {
                if (!servedIds.Contains(pair.Key)) continue;
                foreach (string rel in pair.Value)
                    if (ownedRoots.Contains(TopFolder(rel)) && !owned.Contains(rel) && !moved.Contains(rel))
                        moved.Add(rel);
            }
            if (moved.Count == 0) return 0;
            EnsureGameClosed();
            // A new GUID-named folder under root receives the moved files, and their relative
            // layout is kept.
            string preserved = SafePath(root, ".chadtopia-preserved-" + Guid.NewGuid().ToString("N"));
            foreach (var rel in moved)
            {
                string from = SafePath(mods, rel);
                string dest = SafePath(preserved, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Move(from, dest);
                log("Moved a stray mod.info that claimed a server mod's id out of the mods folder: " + rel + " (kept in " + preserved + ")");
            }
            return moved.Count;
        }

        /// <summary>
        /// Runs the version-folder removal with no progress callback.
        /// </summary>
        public static int RemoveEmptyVersionFolders(string root, HashSet<string> owned, Action<string> log)
        {
            return RemoveEmptyVersionFoldersProgress(root, owned, log, null);
        }
    }
}
