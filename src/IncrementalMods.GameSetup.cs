/*
 * Restores the game's Lua login screen and helper scripts from a launcher-applied patch. It also
 * prepares the game's launch environment, swaps the player's single-player mod list for a server
 * list and back, and reconciles the texture-cache and uncapped-frame-rate options.
 * RestoreVanillaLua reads every candidate file first and checks it against known content. It
 * archives each one into the recovery folder under a name keyed by its content hash, and re-reads
 * each file's bytes before every replace or delete. PrepareCleanDefaultMods and
 * RestorePlayerDefaultMods work as a pair: the first keeps a one-time backup of default.txt plus a
 * hash sidecar of what it wrote, and the second puts the backup back only while default.txt is
 * still launcher-owned. The jar revision read by GameRevisionFromJar decides whether the pzopt
 * manifest counts as installed. KeepTexCache and KeepUncapped edit ini line lists and write them
 * back with WriteIniAtomic only when the wanted state differs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ElvaLio
{
    public static partial class IncrementalMods
    {
        /// <summary>
        /// A null on either side counts as a mismatch, so two nulls are not equal; the lengths are
        /// compared before any byte.
        /// </summary>
        static bool SameLuaBytes(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Returns the digest as lowercase hex with the dashes removed, so it can be compared
        /// directly with stored hex strings such as the helper history lists and the fixed V2 hash.
        /// </summary>
        static string LuaSha(byte[] bytes)
        {
            using (HashAlgorithm sha = NewSha256()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Files over 2097152 bytes (2 MiB) raise a repair error instead of being read into memory;
        /// the path is validated before its size is read.
        /// </summary>
        static byte[] ReadRecoveryLua(string path)
        {
            ValidateAbsolutePath(path);
            if (new FileInfo(path).Length > 2097152L) throw LuaRepairError(path, "The file is unexpectedly large.");
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// The decoder is built with throwOnInvalidBytes set to true, so bad UTF-8 raises
        /// DecoderFallbackException, which callers catch to treat the file as unrecognised. A
        /// leading BOM stays in the string as U+FEFF.
        /// </summary>
        static string LuaText(byte[] bytes)
        {
            return new UTF8Encoding(false, true).GetString(bytes);
        }

        /// <summary>
        /// StreamReader drops any BOM and the CRLF-to-LF replacement gives a canonical text.
        /// Callers must normalise file contents the same way before comparing. A missing resource
        /// throws IOException.
        /// </summary>
        static string EmbeddedLua(string name)
        {
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) throw new IOException("The launcher is missing its recovery data: " + name);
                using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd().Replace("\r\n", "\n");
            }
        }

        /// <summary>
        /// Any one of the three marker names is enough to treat the text as already patched.
        /// </summary>
        static bool HasLoginPatch(string text)
        {
            return text.Contains("ValtarioRememberAccount") || text.Contains("ValtarioFillLogin")
                || text.Contains("ValtarioConnectLogin");
        }

        /// <summary>
        /// A file that isn't valid UTF-8 is never recognised. The text is LF-normalised before both
        /// checks, so a CRLF copy of the embedded helper or of any version whose hash is in history
        /// still matches.
        /// </summary>
        static bool KnownHelper(byte[] bytes, string name, string[] history)
        {
            string text;
            try { text = LuaText(bytes).Replace("\r\n", "\n"); } catch (DecoderFallbackException) { return false; }
            if (text == EmbeddedLua(name)) return true;
            return Array.IndexOf(history, LuaSha(new UTF8Encoding(false).GetBytes(text))) >= 0;
        }

        /// <summary>
        /// Returns true only when current is exactly what patching original would produce. Original
        /// must be unpatched valid UTF-8 holding both oldFill and oldConnect, and the installed
        /// helper block must be a known one; the expected text is then rebuilt and compared
        /// byte-for-byte as a string.
        /// </summary>
        static bool LoginPatchMatches(byte[] original, byte[] current)
        {
            string source, installed;
            try { source = LuaText(original); installed = LuaText(current); } catch (DecoderFallbackException) { return false; }
            if (HasLoginPatch(source)) return false;
            string old = source.Replace("\r\n", "\n");
            if (!old.Contains(oldFill) || !old.Contains(oldConnect)) return false;
            string helper = null;
            string normalized = installed.Replace("\r\n", "\n");
            // The helper is taken from its marker to the end of the file, so it must be the tail;
            // a V3 tail must equal the embedded JoinMemory.lua exactly.
            int helperAt = normalized.IndexOf("-- ValtarioRememberAccountV3.", StringComparison.Ordinal);
            if (helperAt >= 0)
            {
                helper = normalized.Substring(helperAt);
                if (helper != EmbeddedLua("JoinMemory.lua")) return false;
            }
            else
            {
                // A V2 tail is accepted only when its hash equals the one fixed digest; with
                // neither marker, helper stays null and the legacy form is tried.
                helperAt = normalized.IndexOf("-- ValtarioRememberAccountV2.", StringComparison.Ordinal);
                if (helperAt >= 0)
                {
                    helper = normalized.Substring(helperAt);
                    if (LuaSha(new UTF8Encoding(false).GetBytes(helper)) != "27c439ac003efda24d5836a78f087b33d5b8ef3da4291e8af8ed1d4fb9f6c122")
                        return false;
                }
            }
            // old keeps a leading U+FEFF from decoding, so each rebuild is tried both with it and
            // without it.
            foreach (string baseOld in new string[] { old, old.TrimStart('\uFEFF') })
            {
                string rebuilt;
                if (helper == null)
                {
                    // The legacy form swaps in the legacy snippets and appends legacyHelper
                    // directly, with no separator added.
                    rebuilt = baseOld.Replace(oldFill, legacyFill).Replace(oldConnect, legacyConnect) + legacyHelper;
                    // When the original used CRLF anywhere, the whole rebuilt text is converted to
                    // CRLF before comparing.
                    if (installed == (source.Contains("\r\n") ? rebuilt.Replace("\n", "\r\n") : rebuilt)) return true;
                    continue;
                }
                // Newer forms replace the two original snippets with calls into the helper block
                // that follows.
                string helperCall = baseOld.Replace(oldFill, "    ValtarioFillLogin(self)")
                    .Replace(oldConnect, "            ValtarioConnectLogin(self, localIP, useSteamRelay)");
                string trimmed = helperCall;
                // withHelper ensures one newline and then a blank line: "end" and "end\n" both
                // become "end\n\n" plus the helper. alternate first strips every trailing newline,
                // so "end\n\n" yields "end\n\n" plus the helper rather than "end\n\n\n".
                string withHelper = trimmed + (trimmed.EndsWith("\n") ? "" : "\n") + "\n" + helper;
                string alternate = helperCall.TrimEnd('\n') + "\n\n" + helper;
                foreach (string candidate in new string[] { withHelper, alternate })
                {
                    // The CRLF conversion covers the appended helper too, since the installer
                    // wrote the whole file with the original's line endings.
                    rebuilt = source.Contains("\r\n") ? candidate.Replace("\n", "\r\n") : candidate;
                    if (installed == rebuilt) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the file name appears in the message; the text tells the player that nothing was
        /// removed and what to do next.
        /// </summary>
        static IOException LuaRepairError(string path, string detail)
        {
            return new IOException("Valtario could not safely restore " + Path.GetFileName(path)
                + ". " + detail + " Your files were kept. Close Project Zomboid, then use Steam > Project Zomboid"
                + " > Properties > Installed Files > Verify integrity. For an edited Valtario helper,"
                + " move that file out of the game's media folder first. Reopen this launcher before playing.");
        }

        /// <summary>
        /// The three fixed names are compared exactly and are case-sensitive; only the hashed form
        /// is matched case-insensitively and needs exactly 32 hex digits before ".bak".
        /// </summary>
        static bool LoginBackupName(string name)
        {
            return name == "ServerConnectPopup.lua.valtario-orig"
                || name == "ServerConnectPopup.lua.valtario-v1"
                || name == "ServerConnectPopup.lua.valtario-v2"
                || Regex.IsMatch(name,
                    @"^ServerConnectPopup\.lua\.valtario-login-[0-9a-f]{32}\.bak$",
                    RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The archive name is the file name plus the content hash plus ".bak", so archiving the
        /// same bytes twice reuses one archive. An existing archive with different bytes throws
        /// instead of being overwritten.
        /// </summary>
        static string ArchiveLua(string game, RetiredLuaFile file)
        {
            string folder = SafePath(game, LuaRecoveryFolder);
            string archive = SafePath(folder, Path.GetFileName(file.Path) + "." + LuaSha(file.Bytes) + ".bak");
            Directory.CreateDirectory(folder);
            ValidateAbsolutePath(archive);
            if (File.Exists(archive))
            {
                if (!SameLuaBytes(ReadRecoveryLua(archive), file.Bytes))
                    throw LuaRepairError(file.Path, "Its recovery archive has changed.");
            }
            else
            {
                // CreateNew fails if the archive appears between the check and the write, so an
                // existing archive is never replaced; Flush(true) pushes the bytes to disk before
                // the caller goes on to delete the source.
                using (FileStream output = new FileStream(archive, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    output.Write(file.Bytes, 0, file.Bytes.Length);
                    output.Flush(true);
                }
            }
            return archive;
        }

        /// <summary>
        /// Runs right before each destructive step: the file must still exist with exactly the
        /// bytes read at the start, otherwise the whole restore stops with the remaining files
        /// untouched.
        /// </summary>
        static void RecheckLua(RetiredLuaFile file)
        {
            EnsureGameClosed();
            if (!File.Exists(ValidateAbsolutePath(file.Path)) || !SameLuaBytes(ReadRecoveryLua(file.Path), file.Bytes))
                throw LuaRepairError(file.Path, "The file changed during recovery; please retry.");
        }

        /// <summary>
        /// Returns how many files were replaced or deleted, for example a patched login, two
        /// helpers and one backup gives 4. All validation happens before the first archive, and all
        /// archiving before the first change.
        /// </summary>
        public static int RestoreVanillaLua(string game, Action<string> log)
        {
            // The lock serialises concurrent restores so two runs cannot archive and delete the
            // same files at once.
            lock (VanillaLuaGate)
            {
            if (String.IsNullOrEmpty(game)) throw new IOException("Missing game folder.");
            game = ValidateAbsolutePath(game);
            EnsureGameClosed();
            List<RetiredLuaFile> helpers = new List<RetiredLuaFile>();
            // Each helper that exists must be recognised, either as the embedded copy or through
            // its own history list; an unknown copy aborts before anything is written.
            foreach (string helperName in new string[] { "ValtarioRejoin.lua", "ValtarioLeanJoin.lua" })
            {
                string helperPath = SafePath(game, "media/lua/client/Valtario/" + helperName);
                if (File.Exists(helperPath))
                {
                    byte[] data = ReadRecoveryLua(helperPath);
                    if (!KnownHelper(data, helperName,
                        helperName == "ValtarioRejoin.lua" ? RejoinHistory : LeanJoinHistory))
                        throw LuaRepairError(helperPath, "This copy contains changes the launcher does not recognize.");
                    helpers.Add(new RetiredLuaFile { Path = helperPath, Bytes = data });
                }
            }

            string loginPath = SafePath(game, LoginRelativePath);
            List<RetiredLuaFile> loginBackups = new List<RetiredLuaFile>();
            string folder = Path.GetDirectoryName(loginPath);
            if (Directory.Exists(folder))
            {
                // The wildcard only narrows the listing; LoginBackupName then keeps just the
                // accepted backup names.
                foreach (string candidate in Directory.GetFiles(folder,
                    "ServerConnectPopup.lua.valtario-*"))
                {
                    if (LoginBackupName(Path.GetFileName(candidate)))
                        loginBackups.Add(new RetiredLuaFile { Path = candidate, Bytes = ReadRecoveryLua(candidate) });
                }
            }
            RetiredLuaFile installed = File.Exists(loginPath)
                ? new RetiredLuaFile { Path = loginPath, Bytes = ReadRecoveryLua(loginPath) } : null;
            RetiredLuaFile restore = null;
            bool loginHasPatch = false;
            if (installed != null)
            {
                // Without backups, an undecodable login file is simply left alone: loginHasPatch
                // stays false and the file becomes the restore target as it stands.
                try { loginHasPatch = HasLoginPatch(LuaText(installed.Bytes)); }
                catch (DecoderFallbackException)
                {
                    if (loginBackups.Count > 0) throw LuaRepairError(loginPath, "The login screen is not valid UTF-8.");
                }
                if (loginHasPatch)
                {
                    // Several backups may match as long as they hold identical bytes; two
                    // different matching originals make the choice ambiguous and abort the
                    // restore.
                    foreach (RetiredLuaFile backup in loginBackups)
                    {
                        if (LoginPatchMatches(backup.Bytes, installed.Bytes))
                        {
                            if (restore != null && !SameLuaBytes(restore.Bytes, backup.Bytes))
                                throw LuaRepairError(loginPath, "More than one different original matches the installed patch.");
                            restore = backup;
                        }
                    }
                    if (restore == null) throw LuaRepairError(loginPath, "No exact original backup matches the installed login patch.");
                }
                else restore = installed;
            }
            else if (loginBackups.Count > 0) throw LuaRepairError(loginPath, "The login screen is missing.");

            // Backups retired along with the restore are those identical to the chosen original or
            // themselves a patched form of it; other backups are kept.
            List<RetiredLuaFile> retiredLogins = new List<RetiredLuaFile>();
            if (restore != null)
            {
                foreach (RetiredLuaFile backup in loginBackups)
                    if (SameLuaBytes(restore.Bytes, backup.Bytes) || LoginPatchMatches(restore.Bytes, backup.Bytes)) retiredLogins.Add(backup);
            }
            // Every file that will be replaced or deleted is archived first, so a later failure
            // leaves a copy of each in the recovery folder.
            foreach (RetiredLuaFile file in retiredLogins) { RecheckLua(file); ArchiveLua(game, file); }
            if (loginHasPatch) { RecheckLua(installed); ArchiveLua(game, installed); }
            foreach (RetiredLuaFile file in helpers) { RecheckLua(file); ArchiveLua(game, file); }

            int changed = 0;
            if (loginHasPatch)
            {
                // The original is staged under a fresh GUID name in the recovery folder and then
                // moved over the login file with File.Replace, with no extra backup file.
                string staging = SafePath(SafePath(game, LuaRecoveryFolder),
                    ".restore-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (FileStream output = new FileStream(staging, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        output.Write(restore.Bytes, 0, restore.Bytes.Length);
                        output.Flush(true);
                    }
                    // Both the installed file and the chosen backup are re-read immediately before
                    // the replace, since either could have changed while archiving.
                    RecheckLua(installed);
                    RecheckLua(restore);
                    File.Replace(staging, installed.Path, null);
                    changed++;
                }
                finally { if (File.Exists(staging)) File.Delete(staging); }
            }
            foreach (RetiredLuaFile file in helpers)
            {
                RecheckLua(file);
                File.Delete(file.Path);
                changed++;
            }
            foreach (RetiredLuaFile file in retiredLogins)
            {
                RecheckLua(file);
                File.Delete(file.Path);
                changed++;
            }
            // Nothing is logged when no file changed, and the log callback may be null.
            if (changed > 0 && log != null)
                log("Restored the game's Lua files for normal Steam play and other servers. "
                    + "Previous files are saved in " + SafePath(game, LuaRecoveryFolder) + ".");
            return changed;
            }
        }

        /// <summary>
        /// The count returned by the restore is discarded.
        /// </summary>
        public static void PrepareJoinMemory(string gameDir, Action<string> log) { RestoreVanillaLua(gameDir, log); }

        /// <summary>
        /// Environment variables on ProcessStartInfo only take effect with UseShellExecute false;
        /// the app id is written with invariant culture so it has no group separators.
        /// </summary>
        public static void ApplyLaunchEnvironment(ProcessStartInfo psi)
        {
            if (psi == null) throw new IOException("Missing launch settings.");
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["SteamAppId"] = ProjectZomboidAppId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Prepends the bundled runtime folders in the order jre64\bin\server, jre64\bin, win64,
        /// then the game folder. For an existing PATH of C:\Windows the result is that list
        /// followed by C:\Windows.
        /// </summary>
        public static void ApplyJrePath(ProcessStartInfo psi, string gameDir)
        {
            if (psi == null || String.IsNullOrEmpty(gameDir)) throw new IOException("Missing launch settings.");
            psi.UseShellExecute = false;
            string jre64 = Path.Combine(gameDir, "jre64", "bin");
            string server = Path.Combine(jre64, @"server");
            string win64 = Path.Combine(gameDir, "win64");
            string bundled = server + Path.PathSeparator
                + jre64 + Path.PathSeparator + win64 + Path.PathSeparator + gameDir;
            string existing = psi.EnvironmentVariables["PATH"];
            string prefix = bundled + Path.PathSeparator;
            // When PATH already starts with the bundled list followed by a separator (ignoring
            // case), it is left as is so repeated calls on one settings object don't stack copies.
            if (String.IsNullOrEmpty(existing)) psi.EnvironmentVariables["PATH"] = bundled;
            else if (existing.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return;
            else psi.EnvironmentVariables["PATH"] = prefix + existing;
        }

        /// <summary>
        /// Null means the manifest has no list and returns null; a string or any non-enumerable
        /// value is rejected, even though a string is enumerable.
        /// </summary>
        public static string[] MenuModsList(object value)
        {
            if (value == null) return null;
            if (value is string || !(value is IEnumerable))
                throw new IOException("The Valtario manifest is invalid.");
            List<string> ids = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object raw in (IEnumerable)value)
            {
                string id = raw as string;
                // Each entry must be a string matching MenuModId with no surrounding whitespace
                // and no duplicate (compared ordinally). The count check runs before adding, so
                // 4096 ids pass and a 4097th throws.
                if (id == null || !MenuModId.IsMatch(id) || id != id.Trim() || !seen.Add(id) || ids.Count >= 4096)
                    throw new IOException("The Valtario manifest is invalid.");
                ids.Add(id);
            }
            // An empty list is rejected as invalid rather than treated as no mods.
            if (ids.Count == 0) throw new IOException("The Valtario manifest is invalid.");
            return ids.ToArray();
        }

        /// <summary>
        /// For ids A and B this yields "VERSION = 1,\n\nmods\n{\n    mod = A,\n    mod =
        /// B,\n}\n\nmaps\n{\n}\n" as UTF-8 without a BOM. Ids are written as given, with no
        /// escaping.
        /// </summary>
        public static byte[] MenuModsBytes(IEnumerable<string> ids)
        {
            StringBuilder sb = new StringBuilder("VERSION = 1,\n\nmods\n{\n");
            foreach (string id in ids) sb.Append("    mod = ").Append(id).Append(",\n");
            sb.Append("}\n\nmaps\n{\n}\n");
            return new UTF8Encoding(false).GetBytes(sb.ToString());
        }

        // Identify Valtario-owned content only.
        public static bool IsLauncherDefaultMods(byte[] bytes, string sidecarPath)
        {
            // A clean empty list counts as the launcher's own content. Otherwise the sidecar must
            // hold the hex hash of exactly these bytes, trimmed and lowercased; an IOException
            // while reading it gives false.
            if (IsCleanDefaultMods(bytes)) return true;
            try
            {
                return File.Exists(sidecarPath)
                    && File.ReadAllText(sidecarPath).Trim().ToLowerInvariant() == Sha256Hex(bytes);
            }
            catch (IOException) { return false; }
        }

        // Release manifest (install or prior run). Null when unreadable.
        public static string[] MenuModsFromReceipt(string zomboidDir)
        {
            // The native manifest is tried before the installed one. The first file that exists
            // decides: if it lacks a "menuMods" key the result is null without looking at the
            // second, and any error also gives null.
            try
            {
                foreach (string name in new[] { ".valtario-native-manifest.json", ".valtario-installed.json" })
                {
                    string path = SafePath(zomboidDir, name);
                    if (!File.Exists(path)) continue;
                    string text = ReadManifestFile(path);
                    if (text.IndexOf("\"menuMods\"", StringComparison.Ordinal) < 0) return null;
                    return MenuModsList(Parse(text, Path.Combine(zomboidDir, "mods")).menuMods);
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Accepts an optional U+FEFF, VERSION = 1, an empty mods block and an optional empty maps
        /// block, with any whitespace. "VERSION = 1,\nmods\n{\n}\n" matches; a mods block with any
        /// entry, or invalid UTF-8, does not.
        /// </summary>
        public static bool IsCleanDefaultMods(byte[] bytes)
        {
            string text;
            try { text = LuaText(bytes); } catch (DecoderFallbackException) { return false; }
            return Regex.IsMatch(text,
                @"\A\ufeff?\s*VERSION\s*=\s*1\s*,\s*mods\s*\{\s*\}\s*(?:maps\s*\{\s*\}\s*)?\z");
        }

        /// <summary>
        /// With no server list the mod list is reset to the clean stub.
        /// </summary>
        public static void PrepareCleanDefaultMods(string zomboidDir, Action<string> log)
        {
            PrepareCleanDefaultMods(zomboidDir, log, null);
        }

        /// <summary>
        /// A player-owned default.txt is copied to the backup only when no backup exists yet. If
        /// one does, the method returns without writing so neither file is replaced. Errors are
        /// logged, not thrown.
        /// </summary>
        public static void PrepareCleanDefaultMods(string zomboidDir, Action<string> log, string[] menuMods)
        {
            if (String.IsNullOrEmpty(zomboidDir)) return;
            try
            {
                string modsDir = Path.Combine(zomboidDir, "mods");
                string defaultMods = Path.Combine(modsDir, "default.txt");
                string backup = Path.Combine(modsDir, "default.txt" + DefaultModsBackupSuffix);
                string sidecar = Path.Combine(modsDir, DefaultModsSidecar);
                ValidateAbsolutePath(defaultMods); ValidateAbsolutePath(backup); ValidateAbsolutePath(sidecar);
                EnsureGameClosed();
                if (File.Exists(defaultMods) && !IsLauncherDefaultMods(File.ReadAllBytes(defaultMods), sidecar))
                {
                    if (!File.Exists(backup))
                    {
                        File.Copy(defaultMods, backup, false);
                        if (log != null) log("Backed up single-player mod list before launching Valtario.");
                    }
                    else
                    {
                        if (log != null)
                            log("Single-player mod list changed since an earlier Valtario launch; kept both default.txt and its backup.");
                        return; // existing backup kept; never clobber
                    }
                }
                Directory.CreateDirectory(modsDir);
                // A server list is written together with a sidecar holding its hash, which lets
                // IsLauncherDefaultMods recognise it later; the stub path deletes the sidecar
                // instead.
                if (menuMods != null && menuMods.Length > 0)
                {
                    byte[] bytes = MenuModsBytes(menuMods);
                    File.WriteAllBytes(defaultMods, bytes);
                    File.WriteAllText(sidecar, Sha256Hex(bytes), new UTF8Encoding(false));
                    if (log != null)
                        log("Main-menu mod list set to the server's " + menuMods.Length.ToString(CultureInfo.InvariantCulture)
                            + " mods (tile preload can be reused at join).");
                }
                else
                {
                    File.WriteAllText(defaultMods, DefaultModsCleanStub, new UTF8Encoding(false));
                    if (File.Exists(sidecar)) File.Delete(sidecar);
                }
            }
            catch (Exception ex)
            {
                if (log != null) log("Could not isolate default mods list: " + ex.Message);
            }
        }

        /// <summary>
        /// With a backup present, it is copied back only if default.txt is missing or still
        /// launcher-owned, then the backup and sidecar are removed. Without a backup, a
        /// launcher-written list that the sidecar still matches is reset to the clean stub.
        /// </summary>
        public static void RestorePlayerDefaultMods(string zomboidDir, Action<string> log)
        {
            if (String.IsNullOrEmpty(zomboidDir)) return;
            try
            {
                string modsDir = Path.Combine(zomboidDir, "mods");
                string defaultMods = Path.Combine(modsDir, "default.txt");
                string backup = Path.Combine(modsDir, "default.txt" + DefaultModsBackupSuffix);
                string sidecar = Path.Combine(modsDir, DefaultModsSidecar);
                ValidateAbsolutePath(defaultMods); ValidateAbsolutePath(backup); ValidateAbsolutePath(sidecar);
                EnsureGameClosed();
                if (File.Exists(backup))
                {
                    if (File.Exists(defaultMods) && !IsLauncherDefaultMods(File.ReadAllBytes(defaultMods), sidecar))
                    {
                        if (log != null) log("Single-player mod list changed since an earlier Valtario launch; kept both default.txt and its backup.");
                        return;
                    }
                    File.Copy(backup, defaultMods, true);
                    File.Delete(backup);
                    if (File.Exists(sidecar)) File.Delete(sidecar);
                    if (log != null) log("Restored single-player mod list.");
                }
                else if (File.Exists(sidecar) && File.Exists(defaultMods)
                    && IsLauncherDefaultMods(File.ReadAllBytes(defaultMods), sidecar))
                {
                    File.WriteAllText(defaultMods, DefaultModsCleanStub, new UTF8Encoding(false));
                    File.Delete(sidecar);
                }
            }
            catch (Exception ex) { if (log != null) log("Could not restore single-player mod list: " + ex.Message); }
        }

        /// <summary>
        /// The class bytes are read as ASCII and the first standalone run of exactly ten lowercase
        /// hex characters is returned; inputs under 10 bytes or with no such run give "".
        /// </summary>
        public static string GameRevision(byte[] gitVersionClass)
        {
            if (gitVersionClass == null || gitVersionClass.Length < 10) return "";
            // Non-ASCII bytes decode to '?', which is a non-word character, so they act as word
            // boundaries around a hash.
            string s = System.Text.Encoding.ASCII.GetString(gitVersionClass);
            var m = System.Text.RegularExpressions.Regex.Match(s, @"\b[0-9a-f]{10}\b");
            return m.Success ? m.Value : "";
        }

        public static string GameRevisionFromJar(string jarPath)
        {
            ValidateAbsolutePath(jarPath);
            using (var z = System.IO.Compression.ZipFile.OpenRead(jarPath))
            {
                // Do not match NetworkGitVersion.class.
                var e = z.GetEntry("zombie/GitVersion.class");
                // Entries that are empty or over 262144 bytes (256 KiB) give "" without being
                // read.
                if (e == null || e.Length <= 0 || e.Length > 262144L) return "";
                byte[] data = new byte[e.Length];
                using (var st = e.Open())
                {
                    int off = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full; an early end of stream gives "".
                    while (off < data.Length)
                    {
                        int n = st.Read(data, off, data.Length - off);
                        if (n <= 0) return "";
                        off += n;
                    }
                }
                return GameRevision(data);
            }
        }

        // Match revision AND optional manifest hash for known reference builds.
        public static bool PzoptManifestMatches(string manifest, string revision)
        {
            // The revision must be exactly ten lowercase hex characters. A manifest containing
            // "unfinished" anywhere, in any case, is rejected, and the "# revision=" line must be
            // followed by a space so a longer revision cannot match by prefix.
            if (String.IsNullOrEmpty(manifest) || revision == null
                || !System.Text.RegularExpressions.Regex.IsMatch(revision, @"^[0-9a-f]{10}\z")) return false;
            if (manifest.IndexOf("unfinished", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (manifest.IndexOf("# revision=" + revision + " ", StringComparison.Ordinal) < 0) return false;
            // For that single revision an extra hash line is required only when
            // PzoptBuildInfoSha256 is non-empty; otherwise the revision line alone is enough.
            if (revision == "4a0e9546ec" && !String.IsNullOrEmpty(PzoptBuildInfoSha256))
            {
                // pzopt/build-info.properties sha256 recorded at build time.
                return manifest.IndexOf("pzopt/build-info.properties " + PzoptBuildInfoSha256,
                    StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return true;
        }

        /// <summary>
        /// Both the jar and pzopt-installed.txt must exist, and the manifest must be 16 bytes to 2
        /// MiB. Any exception while checking counts as not installed.
        /// </summary>
        public static bool PzoptInstalled(string gameDir)
        {
            try
            {
                if (String.IsNullOrEmpty(gameDir)) return false;
                string jar = Path.Combine(gameDir, "projectzomboid.jar");
                string manifest = Path.Combine(gameDir, "pzopt-installed.txt");
                if (!File.Exists(jar) || !File.Exists(manifest)) return false;
                FileInfo mf = new FileInfo(manifest);
                if (mf.Length < 16 || mf.Length > 2097152) return false;
                return PzoptManifestMatches(File.ReadAllText(manifest), GameRevisionFromJar(jar));
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Both markers are removed before combining the results, so a true from the first doesn't
        /// skip the second.
        /// </summary>
        public static bool ResetTexCache(string zomboidDir)
        {
            zomboidDir = ValidateAbsolutePath(zomboidDir);
            bool removedOn = RemoveTexMarker(zomboidDir, TexCacheOnFile);
            bool removedOff = RemoveTexMarker(zomboidDir, TexCacheOffFile);
            return removedOn || removedOff;
        }

        /// <summary>
        /// Returns "off", "on" or "paused". The ini is written only when it differs from that
        /// action: "on" needs the key set to true, while off and paused remove the key if it is
        /// present.
        /// </summary>
        public static string KeepTexCache(string zomboidDir, Action<string> log, Func<string, long> freeBytes = null)
        {
            if (string.IsNullOrEmpty(zomboidDir) || log == null) throw new IOException("Missing launch settings.");
            string iniPath = ValidateAbsolutePath(Path.Combine(zomboidDir, @"pzopt\options.ini"));
            List<string> lines = ReadIniLines(iniPath);
            string mode = TexCacheMode(zomboidDir);
            string action, message;
            if (mode == "off") { action = "off"; message = "Texture cache: off (you switched it off)"; }
            else
            {
                // Auto mode needs 20 GiB free and a cache the player turned on needs 3 GiB, so the
                // threshold is 20 or 3 in the message.
                long need = mode == "auto" ? TexCacheAutoMinFreeBytes : TexCacheMinFreeBytes;
                string why = mode == "auto" ? "auto" : "turned on by you";
                long free = TexFree(zomboidDir, freeBytes);
                // The free space shown is formatted by Gb; for example 25 GiB free in auto mode
                // gives "on", while 15 GiB gives "paused".
                if (free >= need) { action = "on"; message = "Texture cache: on (" + why + ", " + Gb(free) + " free)"; }
                else { action = "paused"; message = "Texture cache: paused (" + why + " needs "
                    + (need / 1073741824L).ToString(CultureInfo.InvariantCulture) + " GB free, " + Gb(free) + " free)"; }
            }

            // The key counts as present when removing it would drop at least one line.
            bool hadKey = lines != null && WithoutKey(lines, TexCacheKey).Count != lines.Count;
            if (action == "on")
            {
                string have = IniValue(lines, TexCacheKey);
                if (have == null || !String.Equals(have, "true", StringComparison.OrdinalIgnoreCase))
                {
                    EnsureGameClosed();
                    WriteIniAtomic(iniPath, WithKey(lines, TexCacheKey, TexCacheKey + "=true"));
                }
            }
            else if (hadKey)
            {
                EnsureGameClosed();
                WriteIniAtomic(iniPath, WithoutKey(lines, TexCacheKey));
            }
            log("[opt] " + message);
            return action;
        }

        /// <summary>
        /// Symbolic links and junctions both carry the ReparsePoint attribute.
        /// </summary>
        static bool IsLink(string path)
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        // Our managed entries: the texture root plus per-member stale archives.
        static List<string> TexCacheEntries(string zomboidDir)
        {
            // Only direct children of pzopt named exactly "texcache" or starting with
            // "texcache.stale-" are returned, files and folders alike; a missing pzopt folder
            // gives an empty list.
            List<string> entries = new List<string>();
            string pzopt = Path.Combine(zomboidDir, "pzopt");
            if (!Directory.Exists(pzopt)) return entries;
            foreach (string child in Directory.GetFileSystemEntries(pzopt))
            {
                string name = Path.GetFileName(child);
                if (name == "texcache" || name.StartsWith("texcache.stale-", StringComparison.Ordinal))
                    entries.Add(child);
            }
            return entries;
        }

        /// <summary>
        /// Files whose length throws IOException are skipped, and linked subfolders are not
        /// followed, so space outside the tree is not counted and link loops cannot recurse.
        /// </summary>
        static long TreeBytes(string dir)
        {
            long total = 0;
            foreach (string file in Directory.GetFiles(dir))
            {
                try { total += new FileInfo(file).Length; }
                catch (IOException) { }
            }
            foreach (string sub in Directory.GetDirectories(dir))
            {
                if (!IsLink(sub)) total += TreeBytes(sub);
            }
            return total;
        }

        // Total bytes Valtario's texture cache holds, across the root and member archives.
        // Links add nothing.
        public static long TexCacheSize(string zomboidDir)
        {
            // A linked entry contributes nothing; folders are summed recursively and single files
            // by their length.
            long total = 0;
            foreach (string entry in TexCacheEntries(ValidateAbsolutePath(zomboidDir)))
            {
                if (IsLink(entry)) continue;
                if (Directory.Exists(entry)) total += TreeBytes(entry);
                else total += new FileInfo(entry).Length;
            }
            return total;
        }

        // Remove a directory-link itself, never the folder it points at.
        static void DeleteLink(string path)
        {
            // A non-recursive Directory.Delete removes a directory link without touching its
            // target; when that fails, the path is tried as a file link.
            try { Directory.Delete(path, false); }
            catch (IOException) { File.Delete(path); }
            catch (UnauthorizedAccessException) { File.Delete(path); }
        }

        /// <summary>
        /// Attributes are reset to Normal first because a read-only file would block File.Delete;
        /// links inside are removed with DeleteLink rather than entered.
        /// </summary>
        static void DeleteTree(string dir)
        {
            foreach (string file in Directory.GetFiles(dir))
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            foreach (string sub in Directory.GetDirectories(dir))
            {
                if (IsLink(sub)) DeleteLink(sub);
                else DeleteTree(sub);
            }
            Directory.Delete(dir, false);
        }

        // Delete only Valtario's managed cache files, never the shared pzopt folder.
        public static long ClearTexCache(string zomboidDir)
        {
            // The return value is the bytes measured just before each deletion, with links
            // counting as zero.
            zomboidDir = ValidateAbsolutePath(zomboidDir);
            EnsureGameClosed();   // nothing may be reading or writing the store mid-delete
            long cleared = 0;
            foreach (string entry in TexCacheEntries(zomboidDir))
            {
                if (IsLink(entry)) DeleteLink(entry);
                else if (Directory.Exists(entry))
                {
                    cleared += TreeBytes(entry);
                    DeleteTree(entry);
                }
                else
                {
                    cleared += new FileInfo(entry).Length;
                    File.Delete(entry);
                }
            }
            return cleared;
        }

        // The Display slider owns uncappedFPS; the install step owns uncappedFps.
        // Reconcile BOTH game option files so the engine reads the same intent it will keep.
        // Only the app's marker is ever removed, never a manually set uncappedFps=true.
        public static string KeepUncapped(string zomboidDir, Action<string> log, bool featureOn)
        {
            // Returns null when nothing applies, "kept" when the launcher's setting stays as is,
            // "set" when it was written, and "released" when it was removed. With the feature off,
            // no file is touched.
            if (!featureOn) return null;
            if (String.IsNullOrEmpty(zomboidDir) || log == null) throw new IOException("Missing launch settings.");
            string gameIni = ValidateAbsolutePath(Path.Combine(zomboidDir, "options.ini"));
            string pzoptIni = ValidateAbsolutePath(Path.Combine(zomboidDir, @"pzopt\options.ini"));
            string framecapIni = ValidateAbsolutePath(Path.Combine(zomboidDir, @"pzopt\framecap.ini"));
            string markerPath = ValidateAbsolutePath(Path.Combine(zomboidDir, UncappedMarker));
            // A missing game options file ends the method with no changes.
            List<string> gameLines = ReadIniLines(gameIni);
            if (gameLines == null) return null;
            List<string> pzoptLines = ReadIniLines(pzoptIni);
            bool? desired = null;
            // Only the first uncappedFPS= line counts, and the key match is case-sensitive; 12 is
            // the length of that prefix. desired stays null when the key is absent.
            foreach (string raw in gameLines)
            {
                string line = raw.Trim();
                if (line.StartsWith("uncappedFPS=", StringComparison.Ordinal))
                {
                    desired = String.Equals(line.Substring(12).Trim(), "true", StringComparison.OrdinalIgnoreCase);
                    break;
                }
            }
            string pzopt = IniValue(pzoptLines, "uncappedFps");
            bool pzoptTrue = String.Equals(pzopt, "true", StringComparison.OrdinalIgnoreCase);
            bool marked = File.Exists(markerPath);
            // When the game wants uncapped: an existing true is left alone, a non-auto foreign
            // value is left and its marker retired, and an absent or auto value is set to true
            // with a marker.
            if (desired == true)
            {
                if (pzoptTrue) return marked ? "kept" : null;
                if (pzopt != null && !String.Equals(pzopt, "auto", StringComparison.OrdinalIgnoreCase))
                {
                    // A foreign true/false — another tool's decision, not ours. Leave it,
                    // but a marker describing it is stale, so retire it.
                    if (marked) File.Delete(markerPath);
                    return null;
                }
                if (!marked) WriteIniAtomic(markerPath, new List<string> { UncappedMarkerText });
                WriteIniAtomic(pzoptIni, WithKey(pzoptLines, "uncappedFps", "uncappedFps=true"));
                log("Uncapped frame rate kept for every launch.");
                return "set";
            }
            // Not desired: retire ONLY a marker written by this app (or the install step).
            // Never touch a manually-set uncappedFps=true, even when it matches false.
            if (!pzoptTrue)
            {
                if (marked) File.Delete(markerPath);
                return null;
            }
            if (!marked) return null;
            if (desired != false) return "kept";               // key absent — keep ours
            if (!File.Exists(framecapIni)) return "kept";      // no restored cap to protect
            // Ticks are 100-nanosecond units: the game options must have been written more than
            // UncappedReleaseTicks after framecap.ini before the launcher releases its setting.
            if (File.GetLastWriteTimeUtc(gameIni).Ticks - File.GetLastWriteTimeUtc(framecapIni).Ticks
                <= UncappedReleaseTicks) return "kept";        // writer may not have caught up yet
            // A missing framecap.ini is treated as empty, and it is rewritten only if a restore
            // line was actually removed; then the pzopt key and the marker are removed.
            List<string> cap = ReadIniLines(framecapIni) ?? new List<string>();
            List<string> restored = WithoutKey(cap, "restore");
            if (restored.Count != cap.Count) WriteIniAtomic(framecapIni, restored);
            WriteIniAtomic(pzoptIni, WithoutKey(pzoptLines, "uncappedFps"));
            File.Delete(markerPath);
            log("Frame-rate cap from the game options kept (Uncapped turned off).");
            return "released";
        }
    }
}
