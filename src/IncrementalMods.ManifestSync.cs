using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace ElvaLio
{
    // Downloads only changed mod files. The server decides what a client needs.
    // Matching mods (by their own content hash) are never downloaded or copied:
    // the game loads the Steam Workshop copy through links in mods/.Steam, and
    // only the mods that genuinely differ travel.
    public static partial class IncrementalMods
    {
        /// <summary>
        /// Brings root/mods in line with the signed manifest: it verifies or skips each mod, serves
        /// matching mods from Steam, repairs or downloads the rest, moves aside extras and then
        /// writes the records. With trustUnchangedMods, a mod whose hash matches the previous
        /// record is not read again.
        /// </summary>
        private static void SyncFromManifestCore(string root, string manifest,
            Action<string, int> status, Action<string> log, bool trustUnchangedMods)
        {
            Stopwatch verifyClock; long lastReport; int checkedFiles; int totalFiles; int n; Pack pack; long hashedBytes;
            Action<long, bool> reportVerification;
            Dictionary<string, List<int>> wrongFiles;
            ValidateAbsolutePath(root);
            Directory.CreateDirectory(root);
            EnsureGameClosed();
            ReadSteamOwnership(root);
            // A tree wearing another install's verification record must meet
            // the disk once, so the drive inspection the no-op shortcut skips
            // can speak for it. Forgetting is safe; a wrong record is not.
            ForgetModsTree(root);
            // Never redirect the lock or work folder before that lock exists.
            foreach (string candidate in new[] { ".valtario-update.lock", ".valtario-cache", ".valtario-installed.json", ".valtario-installed.json.tmp" })
                SafePath(root, candidate);
            // FileShare.None makes a second run that opens this lock fail while this one holds it.
            // The lock is held until the end of the method, so two syncs never work on one tree at
            // the same time.
            using (FileStream gate = new FileStream(Path.Combine(root, ".valtario-update.lock"),
                                                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                string mods = Path.Combine(root, "mods");
                SafePath(root, "mods");
                Directory.CreateDirectory(mods);

                string temp = Path.Combine(root, ".valtario-cache");
                Directory.CreateDirectory(temp);
                // Reclaim space left by a crashed or superseded run before deciding what to download.
                foreach (string stale in Directory.GetDirectories(temp, "stage-*"))
                {
                    string folderName = Path.GetFileName(stale);
                    // Only folders carrying the exact stage name of an earlier run are removed.
                    if (!Regex.IsMatch(folderName, "^stage-[0-9a-f]{32}$"))
                        continue;
                    ManagedFiles(temp, folderName, null);
                    Directory.Delete(stale, true);
                }
                pack = Parse(manifest, mods);
                string installedPath = Path.Combine(root, ".valtario-installed.json");
                Pack previous = null;
                if (File.Exists(installedPath))
                {
                    // A damaged record is not a design violation. Treat it the same
                    // way as an absent record: preserve unknown bytes as extras and
                    // make this verified manifest the recovery baseline.
                    try { previous = Parse(ReadManifestFile(installedPath), mods); }
                    catch { log("Previous installation record is unreadable; preserving its untracked files."); }
                }

                // Files the game needs but that we will not take, by path.
                HashSet<string> steamProvided = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string[] roots = SteamWorkshopRoots();
                if (!HasSteamItems(pack, roots) && PreferFullPack(pack, mods, temp))
                {
                    log("Most of the collection is missing. Using the existing full ZIP, then applying the signed current update.");
                    steamProvided = BootstrapFullPack(pack, temp, mods, status, log);
                    // Full-pack extraction and post-checks occupy the final
                    // progress band until the incremental pass below starts.
                    Action<string, int> phase = status;
                    status = (message, percent) => phase(message, 90 + percent / 10);
                }
                var steamState = ReadSteamItems(roots);
                string account = SteamAccount();
                var ownership = ReadSteamOwnership(root);
                var steamServed = new Dictionary<string, SteamServed>(StringComparer.Ordinal);

                // Trust records are written only after the expensive verification.
                // Keep the previous record until the next verified install writes a
                // new one, so an interrupted Play run cannot leave it stale.
                Dictionary<string, Item> knownMods = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> modified = null;
                HashSet<string> affectedTops = null;
                int verifiedMods = 0;
                if (trustUnchangedMods && previous != null)
                {
                    foreach (Item previousMod in previous.items)
                        if (!knownMods.ContainsKey(previousMod.id)) knownMods.Add(previousMod.id, previousMod);
                    modified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    affectedTops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }

                HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                n = 0;
                totalFiles = 0;
                checkedFiles = 0;
                List<PendingDownload> pending = new List<PendingDownload>();
                // Path -> positions of its corrupt chunks, per mod. Those mods
                // go through the chunk repair after the ordinary install.
                wrongFiles = new Dictionary<string, List<int>>(StringComparer.Ordinal);

                foreach (Item item in pack.items) totalFiles += item.files.Length;
                byte[] buffer = new byte[128 * 1024];
                hashedBytes = 0;
                verifyClock = Stopwatch.StartNew();
                // Starting at -200 lets the first unforced report pass the 200 ms throttle at once
                // (0 - (-200) = 200, which is not below 200).
                lastReport = -200;
                reportVerification = (activeBytes, force) =>
                {
                    // Unforced reports come at most every 200 ms. Forced ones, at the start and
                    // end of each mod, always appear.
                    if (!force && verifyClock.ElapsedMilliseconds - lastReport < 200) return;
                    lastReport = verifyClock.ElapsedMilliseconds;
                    // The bar is capped at 95%, leaving the rest for finalisation. For example,
                    // 1,500 of 3,000 files checked gives 47.
                    status(string.Format(
                            "Checking files: {0:N0} / {1:N0} ({2:0.0}%)\nMod {3}/{4} | {5:N0} MB read | {6:0}:{7:00} elapsed",
                            checkedFiles, totalFiles, checkedFiles * 100.0 / totalFiles, n, pack.items.Length,
                            (hashedBytes + activeBytes) / 1048576.0,
                            Math.Floor(verifyClock.Elapsed.TotalMinutes), verifyClock.Elapsed.Seconds),
                        checkedFiles * 95 / totalFiles);
                };
                foreach (Item item in pack.items)
                {
                    n++;
                    if (modified != null)
                    {
                        Item confirmedMod;
                        SteamServed verifiedEarlier;
                        SteamItemState earlierState;
                        if (knownMods.TryGetValue(item.id, out confirmedMod)
                            && string.Equals(confirmedMod.sha256, item.sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            // A signed record is strong. Steam-owned mods are handled
                            // below; this shortcut stays for ordinary client-owned mods.
                            if (ownership == null || !ownership.items.ContainsKey(item.id))
                            {
                                if (ItemRootPresent(mods, item))
                                {
                                    verifiedMods++;
                                    // These paths count as used, so the stray-file passes keep
                                    // them. Their top folder is marked as confirmed.
                                    foreach (Entry entry in item.files) { used.Add(entry.path); modified.Add(TopFolder(entry.path)); }
                                    checkedFiles += item.files.Length;
                                    status(string.Format("Server hash matches {0} of {1} mods. Leaving those files in place.", verifiedMods, pack.items.Length),
                                        checkedFiles * 95 / totalFiles);
                                    continue;
                                }
                            }
                        }
                        // A Steam-owned mod is skipped only when the recorded hash matches, Steam
                        // still reports the item, and SteamStillServes accepts it for this
                        // account.
                        if (ownership != null && ownership.items.TryGetValue(item.id, out verifiedEarlier)
                            && string.Equals(verifiedEarlier.sha256, item.sha256, StringComparison.OrdinalIgnoreCase)
                            && steamState.TryGetValue(item.id, out earlierState)
                            && SteamStillServes(verifiedEarlier, earlierState, account))
                        {
                            verifiedMods++;
                            steamServed[item.id] = verifiedEarlier;
                            checkedFiles += item.files.Length;
                            status(string.Format("Server hash matches {0} of {1} mods. Leaving those files in place.",
                                verifiedMods, pack.items.Length), checkedFiles * 95 / totalFiles);
                            continue;
                        }
                    }
                    // Any chunk record for the mod counts as one, and null counts as zero.
                    int chunkRecords = ChunkSync.Records(item) == null ? 0 : 1;
                    // Corrupt chunk positions by file, relative to this archive.
                    List<int> wrong = new List<int>();
                    int global = -1;
                    // In the full check a mod matches until a file fails. In the targeted mode the
                    // mod is already known to differ, so its files are read only when chunk
                    // records allow a repair of single files.
                    bool matches = modified == null || chunkRecords > 0;
                    if (modified != null)
                    {
                        log("Mod " + item.id + " is new, missing, or its hash differs from the server. Checking Steam before downloading the server version.");
                        foreach (Entry knownEntry in item.files) affectedTops.Add(TopFolder(knownEntry.path));
                    }
                    if (modified == null) reportVerification(0, true);
                    foreach (Entry entry in item.files)
                    {
                        used.Add(entry.path);
                        global++;
                        if (matches || chunkRecords > 0)
                        {
                            string destination = VerifiedEntryPath(mods, entry);
                            bool ok = true;
                            // A missing file or a wrong length fails without any hashing, so the
                            // costly read is only spent on files of the right size.
                            if (!File.Exists(destination) || new FileInfo(destination).Length != entry.size) ok = false;
                            // A signed Steam copy binds the same bytes; trust it.
                            else if (!steamProvided.Contains(entry.path))
                            {
                                long readBytes = 0;
                                string actual = HashReading(destination, buffer, bytes => { readBytes = bytes; reportVerification(bytes, false); });
                                hashedBytes += readBytes;
                                if (actual != entry.sha256) ok = false;
                            }
                            // global is the file's position within this mod. Those positions are
                            // what the chunk repair receives.
                            if (!ok) { matches = false; wrong.Add(global); }
                        }
                        checkedFiles++;
                        // During the mostly-matching common case, disk inspection is enough UI feedback; hashing defines the bar.
                        if (modified == null) reportVerification(0, false);
                    }
                    if (modified == null) reportVerification(0, true);
                    int progress = checkedFiles * 95 / totalFiles;

                    // The game loads whatever its Steam home holds, signed or
                    // not: a modified copy there would override a friend's
                    // verified local mods. Only the server's signed hashes may
                    // declare that folder.
                    SteamItemState itemSteam = null;
                    bool steamBootstrap = false;
                    if (steamState.TryGetValue(item.id, out itemSteam) && SteamUsable(itemSteam, account))
                    {
                        // The cheap manifest-id match is only allowed when trustUnchangedMods is
                        // set and the server gave a Steam manifest.
                        if (SteamItemMatches(item, itemSteam.Folder, trustUnchangedMods && item.steamManifest != null
                                && item.steamManifest == itemSteam.Manifest, status, progress, out steamBootstrap))
                        {
                            // Declared for a sliver of disk: the game already
                            // loads this mod from there; nothing is copied.
                            foreach (Entry entry in item.files) used.Remove(entry.path);
                            steamServed[item.id] = new SteamServed { sha256 = item.sha256, manifest = itemSteam.Manifest,
                                folder = itemSteam.Folder, tops = ItemTops(item),
                                ids = ItemModIds(item, Path.Combine(itemSteam.Folder, "mods")) };
                            log("Mod " + item.id + ": the Steam copy matches the server, so the game loads it from Steam. Nothing copied.");
                            continue;
                        }
                    }
                    if (!matches)
                    {
                        // Whole-file repair protects against old partial installs, power loss, and manual edits.
                        if (chunkRecords > 0) log("Mod " + item.id + ": " + wrong.Count + " of " + item.files.Length + " files are missing or differ; only those are fetched.");
                        else if (modified == null) log("Mod " + item.id + " needs repair; skipped further content reads after the first mismatch.");
                        long archiveBytes = 0, largestFile = 0;
                        // checked makes an absurd manifest size throw OverflowException instead of
                        // wrapping to a small number.
                        foreach (Entry entry in item.files) { archiveBytes = checked(archiveBytes + entry.size); largestFile = Math.Max(largestFile, entry.size); }
                        // This needs room for the archive, all extracted files, one file being
                        // swapped, and 256 MiB of margin. For example, a 400 MB archive with 900
                        // MB of files, the largest 300 MB, needs 400 + 900 + 300 + 256 = 1,856 MB.
                        long workingSpace = checked(item.size + archiveBytes + largestFile + 256L * 1024 * 1024);
                        try
                        {
                            DriveInfo workDrive = new DriveInfo(Path.GetPathRoot(root));
                            if (workDrive.IsReady && workDrive.AvailableFreeSpace < workingSpace) throw new IOException("Not enough free space to safely update mod " + item.id + ". Free space and retry.");
                        }
                        catch (ArgumentException) { }

                        if (!steamBootstrap && TryReuseSteamItem(item, roots, temp, mods, status, progress))
                        {
                            log("Reused verified Steam files for mod " + item.id + " without downloading its archive.");
                        }
                        else
                        {
                            pending.Add(new PendingDownload { Item = item, N = n, Progress = progress,
                                Archive = SafePath(temp, item.id + "-" + item.sha256 + ".part") });
                            if (chunkRecords > 0) wrongFiles[item.id] = wrong;
                        }
                    }
                }

                long totalDownload = 0;
                List<string> sample = new List<string>();
                foreach (PendingDownload job in pending)
                {
                    totalDownload += job.Item.size;
                    // Only the first 200 ids go into the trace, so a large update keeps the line
                    // bounded.
                    if (sample.Count < 200) sample.Add(job.Item.id);
                }
                Trace(string.Format(CultureInfo.InvariantCulture,
                    "Release {0}: {1} mods; {2} loaded from Steam, {3} need the server download ({4:N0} MiB){5}",
                    pack.release.Substring(0, 12), pack.items.Length, steamServed.Count, pending.Count,
                    totalDownload / 1048576.0, sample.Count > 0 ? ": " + string.Join(", ", sample.ToArray()) : ""));

                // Mods with only some corrupt files go through the chunk repair;
                // those it could not finish stay in the download list.
                if (wrongFiles.Count > 0)
                {
                    List<Item> chunkItems = new List<Item>();
                    int firstProgress = -1;
                    foreach (PendingDownload job in pending)
                        if (wrongFiles.ContainsKey(job.Item.id)) { chunkItems.Add(job.Item); if (firstProgress < 0) firstProgress = job.Progress; }
                    HashSet<string> again = new HashSet<string>(StringComparer.Ordinal);
                    foreach (Item item in ChunkSync.Install(chunkItems, wrongFiles, root, temp, mods, status, firstProgress))
                        again.Add(item.id);
                    // Chunk-repaired mods leave the download list unless ChunkSync.Install
                    // returned them as unfinished. Mods without chunk records stay.
                    pending = pending.FindAll(job => !wrongFiles.ContainsKey(job.Item.id) || again.Contains(job.Item.id));
                }

                // Use server archive reconstruction only after cheaper local
                // reuse fails. Space is therefore checked after that planning.
                if (pending.Count > 0)
                {
                    // The estimate covers all archives, 256 MiB of margin and the largest single
                    // mod's extracted size, since mods are extracted one at a time. For example,
                    // archives of 1 GB and 2 GB whose largest mod unpacks to 3 GB need 1 + 2 + 3
                    // GB plus 256 MiB.
                    long space = 256L * 1024 * 1024;
                    long largestDestination = 0;
                    foreach (PendingDownload job in pending)
                    {
                        long destinationBytes = 0;
                        foreach (Entry entry in job.Item.files) destinationBytes += entry.size;
                        space += job.Item.size;
                        largestDestination = Math.Max(largestDestination, destinationBytes);
                    }
                    space += largestDestination;
                    bool together = true;
                    try
                    {
                        DriveInfo workDrive = new DriveInfo(Path.GetPathRoot(root));
                        // When that does not fit, each mod downloads and installs as its own
                        // batch, so only one archive is on disk at a time.
                        if (workDrive.IsReady && workDrive.AvailableFreeSpace < space) together = false;
                    }
                    catch (ArgumentException) { }

                    List<List<PendingDownload>> batches = new List<List<PendingDownload>>();
                    if (together) batches.Add(pending);
                    else foreach (PendingDownload job in pending) batches.Add(new List<PendingDownload> { job });

                    foreach (List<PendingDownload> batch in batches)
                    {
                        int batchFirst = batch[0].Progress;
                        DownloadTogether(batch, status, log, batchFirst);
                    foreach (PendingDownload download in batch)
                    {
                        Item item = download.Item;
                        n = download.N;
                        int itemProgress = download.Progress;
                        string partial = download.Archive;

                        Stopwatch phaseClock = Stopwatch.StartNew();
                        long phaseLast = -200;
                        // A GUID in "N" form is 32 lowercase hex digits, which is exactly the
                        // stage name the stale-folder sweep above accepts on a later run.
                        string stage = SafePath(temp, "stage-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(stage);
                        try
                        {
                            status("Extracting and checking mod " + n + "/" + pack.items.Length + "...", itemProgress);
                            Dictionary<string, Entry> expected = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
                            foreach (Entry entry in item.files) expected.Add(entry.path, entry);
                            HashSet<string> extracted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            Dictionary<string, string> staged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            using (ZipArchive archive = ZipFile.OpenRead(partial))
                            {
                                foreach (ZipArchiveEntry zipEntry in archive.Entries)
                                {
                                    string fullName = zipEntry.FullName;
                                    // Directory entries only pass the path check. Folders come
                                    // from the file paths at install time.
                                    if (fullName.EndsWith("/")) { ResolvePath(stage, fullName.TrimEnd('/'), false); continue; }
                                    Entry record;
                                    // Any unlisted, repeated or wrongly sized entry rejects the
                                    // whole archive before its bytes are written.
                                    if (!expected.TryGetValue(fullName, out record) || !extracted.Add(fullName) || zipEntry.Length != record.size) throw new IOException("Archive does not match its file manifest.");
                                    // Staged files get numbered names, so archive entry names are
                                    // never used as paths inside the stage folder.
                                    string temporary = SafePath(stage, extracted.Count.ToString("D8") + ".bin");
                                    string actual;
                                    using (Stream input = zipEntry.Open()) using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                        actual = CopyHashBounded(input, output, record.size, buffer, bytes =>
                                        {
                                            if (phaseClock.ElapsedMilliseconds - phaseLast >= 200)
                                            {
                                                phaseLast = phaseClock.ElapsedMilliseconds;
                                                status(string.Format("Extracting and checking mod {0}/{1}: file {2}/{3}\n{4:N1} / {5:N1} MB", n, pack.items.Length, extracted.Count, item.files.Length, bytes / 1048576.0, record.size / 1048576.0), itemProgress);
                                            }
                                        });
                                    // The staged file is recorded before the hash test. On
                                    // failure, the finally block removes the whole stage folder
                                    // anyway.
                                    staged.Add(fullName, temporary);
                                    if (actual != record.sha256) throw new IOException("Extracted file checksum failed: " + fullName);
                                    if (phaseClock.ElapsedMilliseconds - phaseLast >= 200)
                                    {
                                        phaseLast = phaseClock.ElapsedMilliseconds;
                                        status("Extracting mod " + n + "/" + pack.items.Length + ": file " + extracted.Count + "/" + item.files.Length, itemProgress);
                                    }
                                }
                            }
                            // Every listed file must have come out of the archive. A partial
                            // archive never reaches the install step.
                            if (extracted.Count != expected.Count) throw new IOException("Mod archive is missing files.");
                            // The game can write mod state while this runs;
                            // never replace a live managed file underneath it.
                            EnsureGameClosed();
                            // Swap each verified file independently. The game may have been closed after the previous item, and its state files can change while we run, so one tree-wide rename is neither safe nor required for crash recovery.
                            foreach (Entry entry in item.files)
                            {
                                string destination = VerifiedEntryPath(mods, entry);
                                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                                // The reserved name sits in the destination folder, so the Move
                                // and the Replace stay on one volume.
                                string reserved = Path.Combine(Path.GetDirectoryName(destination), ".ct-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp");
                                if (phaseClock.ElapsedMilliseconds - phaseLast >= 200) { phaseLast = phaseClock.ElapsedMilliseconds; status("Installing mod " + n + "/" + pack.items.Length + ": " + entry.path, itemProgress); }
                                try
                                {
                                    File.Move(staged[entry.path], reserved);
                                    // File.Replace needs an existing destination, so a new file is
                                    // moved into place instead.
                                    if (File.Exists(destination)) File.Replace(reserved, destination, null); else File.Move(reserved, destination);
                                }
                                finally { if (File.Exists(reserved)) File.Delete(reserved); }
                            }
                            // The archive is deleted only after every file is installed. After a
                            // failure it stays under its hash-named .part name.
                            File.Delete(partial);
                        }
                        finally { if (Directory.Exists(stage)) { ManagedFiles(temp, Path.GetFileName(stage), null); Directory.Delete(stage, true); } }
                    }
                    }
                }

                EnsureGameClosed();

                FinalizationProgress finish = new FinalizationProgress(status, log);
                // Stray-file passes below walk whole trees and take a moment;
                // the share line must not read as a stall while they run.
                finish.Phase("checking retired files");
                // These ids and top folders belong to mods the game loads from Steam, and the
                // duplicate-ID pass uses them.
                HashSet<string> served = new HashSet<string>(StringComparer.Ordinal);
                List<string> servedTops = new List<string>();
                foreach (SteamServed record in steamServed.Values)
                {
                    foreach (string id in record.ids) served.Add(id);
                    servedTops.AddRange(record.tops);
                }
                // Files of the previous release that this one no longer uses are
                // removed only while their top folder exists and they still hold
                // their recorded bytes.
                Dictionary<string, bool> topPresent = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                if (previous != null)
                {
                    foreach (Item oldItem in previous.items)
                    {
                        // Steam-owned mods from the previous record were never installed locally,
                        // so none of their paths are deleted here.
                        if (ownership != null && ownership.items.ContainsKey(oldItem.id)) continue;
                        foreach (Entry entry in oldItem.files)
                        {
                            finish.Tick();
                            if (used.Contains(entry.path)) continue;
                            string top = TopFolder(entry.path);
                            // Each top folder's existence is looked up once and then cached for
                            // its remaining files.
                            if (!topPresent.TryGetValue(top, out bool present)) topPresent[top] = present = Directory.Exists(SafePath(mods, top));
                            if (!present) continue;
                            string oldPath = SafePath(mods, entry.path);
                            // Only an unchanged retired file is deleted. A user-edited file fails
                            // the hash test and is left for the extras pass.
                            if (File.Exists(oldPath) && Hash(oldPath) == entry.sha256) File.Delete(oldPath);
                        }
                    }
                }
                finish.Phase("preserving extra files");
                // With targeted verification, the present mods/ tree cannot be
                // trusted merely because the tiny manifest contains its path.
                if (modified != null)
                {
                    // A changed mod's old top folder must survive this pass
                    // even if its display name left the manifest entirely.
                    foreach (string top in affectedTops) modified.Remove(top);
                    // Only top folders the trusted shortcut confirmed are skipped. Everything else
                    // is walked for files the manifest does not claim.
                    QuarantineExtras(root, mods, used, modified, log, finish.Tick);
                }
                else QuarantineExtras(root, mods, used, null, log, finish.Tick);
                finish.Phase("checking duplicate mod IDs");
                // The game refuses to load duplicate mod IDs, so stray mod.info
                // files that clash with the served IDs are moved aside.
                MoveStrayModInfoFiles(root, used, served, log, finish.Tick);
                // Empty version folders left behind by retired names have no
                // function and scan as the oldest version; only proven-empty
                // folders are ever removed.
                finish.Phase("checking version folders");
                RemoveEmptyVersionFoldersProgress(root, used, log, finish.Tick);
                finish.Phase("saving installation records");
                WriteSteamServed(root, new SteamServedRecord { release = pack.release, items = steamServed });
                // The record is written to a unique temporary file and then swapped in, so a crash
                // never leaves a half-written installation record.
                string state = SafePath(root, ".valtario-state-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    // UTF-8 is written without a BOM, so the stored bytes are exactly the manifest
                    // text.
                    using (FileStream output = new FileStream(state, FileMode.CreateNew, FileAccess.Write, FileShare.None)) using (StreamWriter text = new StreamWriter(output, new UTF8Encoding(false))) text.Write(manifest);
                    ValidateAbsolutePath(installedPath);
                    if (File.Exists(installedPath)) File.Replace(state, installedPath, null);
                    else File.Move(state, installedPath);
                }
                finally { if (File.Exists(state)) File.Delete(state); }
                finish.Phase("cleaning the download cache");
                // The full ZIP and its etag are removed only now, after every mod has been
                // verified and installed.
                ChunkSync.Prune(temp);
                foreach (string obsolete in new[] { FullPackCache, FullPackCache + ".etag" })
                {
                    string fullPackPath = SafePath(temp, obsolete);
                    if (File.Exists(fullPackPath)) File.Delete(fullPackPath);
                }
                finish.Phase("saving the Play check record");
                // Must be the last statement: the record attests that this
                // entire method, this manifest, this tree, completed.
                RecordModsTreeProgress(root, finish.Tick);
                finish.Finish();
                if (modified != null)
                {
                    // verifiedMods counts mods skipped by a hash match. Their files were never
                    // read in this run.
                    log("Server hash matched " + verifiedMods + " of " + pack.items.Length + " mods. Those files were not read.");
                    status("Changed mods are in place. Matching mods were left alone.", 100);
                }
                else status("Valtario mods verified and ready.", 100);
                if (steamServed.Count > 0)
                    log(steamServed.Count + " of " + pack.items.Length + " mods are loaded straight from your Steam Workshop folder (nothing copied).");
                log("Valtario release " + pack.release + " verified. Read " + (hashedBytes / 1048576.0).ToString("N0") + " MB of installed files in " + verifyClock.Elapsed.TotalSeconds.ToString("N1") + " seconds including repairs.");
            }
        }
    }
}
