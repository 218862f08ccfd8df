using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ElvaLio
{
    public static partial class IncrementalMods
    {
        public const string FallbackOrigin = "https://mirror.valtario.example/";
        public const string FallbackBase = FallbackOrigin + "valtario/";
        public const string ProductionBase = "https://mods.valtario.example/valtario/";
        public const string ManifestUrl = FallbackBase + "manifest.json";
        private const string FullPackUrl = "https://mods-mirror.example/zomchad-mods.zip";
        private const long FullPackSize = 17987915286L;
        private const string FullPackCache = "valtario-full-pack.part";
        public const int ProjectZomboidAppId = 108600;
        public const string UncappedMarker = ".valtario-uncapped";

        public const string TextureCompressionOffFile = "dratenor-texcompress.off";
        public const int TextureCompressionMinVersion = 8;

        public const string TexCacheOnFile = "dratenor-texcache.on";
        public const string TexCacheOffFile = "dratenor-texcache.off";
        public const long TexCacheMinFreeBytes = 3L * 1024 * 1024 * 1024;
        public const long TexCacheAutoMinFreeBytes = 20L * 1024 * 1024 * 1024;
        public const string TexCacheOffText = "Switched off in the Valtario launcher (Optimizations > Faster loading: texture cache). Delete this file or tick the box there to go back to automatic.\n";
        public const string TexCacheWarning = "On automatically when the drive has at least 20 GB free. Uses about 1.5 GB of disk space. The first launch builds the cache and is slower. The cache is rebuilt after PZ Optimization updates. Needs texture compression on.";
        private const string TexCacheKey = "texCompressCache";
        public const long UncappedReleaseTicks = 20000000L;
        private const string UncappedMarkerText = "uncappedFps=true in pzopt\\options.ini was set by the Valtario launcher because the game options say Uncapped.\n";
        private const string LuaRecoveryFolder = ".valtario-retired-lua";
        private const string LoginRelativePath = "media/lua/client/OptionScreens/ServerConnectPopup.lua";
        public const string DefaultModsSidecar = "default.txt.valtario-menu";
        public const string DefaultModsCleanStub = "VERSION = 1,\n\nmods\n{\n}\n";
        public const string DefaultModsBackupSuffix = ".player-sp-backup";
        public const string PzoptReleasesUrl = "https://api.github.com/repos/xD3I/PZ_Optimization/releases?per_page=50";
        public const string PzoptBuildInfoSha256 = "db372018c65759e7b0bc0157dbc76a2f0a40a9f6b45c4879c55860cbe1cb5c7e";
        public const string PzoptDirectUrl = "https://mods.valtario.example/valtario/pzopt-4a0e9546ec-classes.zip";
        public const string PzoptDirectFallbackUrl = "https://mirror.valtario.example/valtario/pzopt-4a0e9546ec-classes.zip";
        public const string PzoptDirectSha256 = "2bcd0e01a3ac66856fae137ff1dbda66c8397375da781e7a6ed67fe2b9d6590d";
        public const long PzoptDirectSize = 67396006L;
        public const long PzoptZipMaxBytes = 80L * 1024 * 1024;
        public const string LauncherBuild = "19";
        public const bool PlayableConsolesEnabled = true;
        public const bool LoginRuntimeEnabled = true;
        public const string LoginRuntimeSha256 = "e4c29c1154560e5c3c58f535752915f9da47a5c74853f51a57f99bb8f217a42c";
        public const bool LuaWarmEnabled = true;
        public const string LuaWarmSha256 = "f79b42b88383a5ed0e404cff0869b83302b632eece1dd54c8da1fe6010db1744";
        public const bool ZombieGateEnabled = true;
        public const string ZombieGateSha256 = "12c2fce1aebffbbcdffe83d5d4377d1a83a41020c328571a491c588aea28c8b1";
        public const bool AnimFastEnabled = true;
        public const string AnimFastSha256 = "b0b5eae7773a8fc0abfcb3c146dd8ae9dd46ff7b4e497315f4e93acc7f8f1906";
        public const bool BootFastEnabled = true;
        public const string BootFastSha256 = "81478a5dccb4edcf489969db73e425c3e91d85e7fafe17c766404262fbd44919";
        public const bool SnowFastEnabled = true;
        public const string SnowFastSha256 = "512a785810920ec4724f45508f049b577381b50a6b42fec78eee59fa9679741e";
        public const bool KahluaJitEnabled = false;
        public const string KahluaJitSha256 = "c3bf2b5d9247d58be9b0b80b62bf1efb1037eeefc667595b1681e05c130e3eac";
        public const string KahluaJitTranslatorSha256 = "c337cb72e77a51248e9cb583e45bd6075ea8b36cd995c0bface70789bdf89b6e";
        public const string KahluaJitAllowSha256 = "aff12ad5993f483d348cfa486e1d5f427773769fc1b41cae88207e0bc3f9a5ff";
        public const bool JavaCallEnabled = true;
        public const string JavaCallSha256 = "f127dee39b9b17dea9860653badb330c779302d53a0cf9f2290ce4f92e1ce90d";
        public const bool DepthCacheEnabled = true;
        public const string DepthCacheSha256 = "c278c244287756e85c2922387a6d73fe9ef3d7ff5190b288b8d3ff79c08bdb31";
        public const bool PhysicsGateEnabled = true;
        public const string PhysicsGateSha256 = "b0540d04e948dd0ce571ca92d0a8f090b99c38a82c69259d133d096b40e77d0f";
        public const bool LightStampEnabled = true;
        public const string LightStampSha256 = "faa70286a9a3201c96515b343e8d2df85c75e79b97bd92a928ea5ae480167063";
        public const bool LightChecksEnabled = true;
        public const string LightChecksSha256 = "5bbcefeb2498605e3dc2a70f78d4df9eb6417c6a476b9426374cc9a1e8a6e774";
        public const bool VehicleGateEnabled = true;
        public const string VehicleGateSha256 = "311fefd6a0e3dd0f11ccf2470d66cf55192162aefacede7c3b94fec612f31210";
        public const bool SimLodEnabled = true;
        public const bool MpEvalEnabled = true;
        public const string MpEvalSha256 = "c87028c0a39910086e006d942f0ee8327392928b28c903d4eccba8961694239c";
        public const bool HordeWaitsEnabled = true;
        public const string HordeWaitsSha256 = "9e83708747e7bae70c88f1da07150e725b9b9f5a8768c9aa3b77f64f2566bd59";
        public const bool JoinProfilerEnabled = true;
        public const string JoinProfilerSha256 = "ff590018a41e3ec66569d5db5fefc869c865fe817d454def1f46e5259decec5a";
        public const bool KeepUncappedEnabled = true;
        public const bool TextureCompressionEnabled = true;
        public const bool DriveNoticeEnabled = true;
        public const bool MemoryNoticeEnabled = true;
        public const bool UiFps30Enabled = true;
        public const string UiFpsOffFile = "dratenor-uifps.off";
        public const bool LeanJoinEnabled = false;
        public const string LauncherVersionUrl = "https://play-server.example/launcher-version";
        public const string LauncherFileUrl = "https://play-server.example/launcher";
        public const int LauncherUpdateMaxBytes = 128 * 1024 * 1024;
        public const string ConsoleUploadUrl = "https://play-server.example/console-record";
        public const int ConsoleUploadMaxBytes = 4 * 1024 * 1024;
        public const long ConsoleOriginalMaxBytes = 512L * 1024 * 1024;
#if STANDIN
        public const string ConsoleMacKeyHex = StandInKeys.ConsoleMacKeyHex;
#else
        public const string ConsoleMacKeyHex = "<console-mac-key-hex>";
#endif
        public const long LauncherLogLimit = 3L * 1024 * 1024;
        public const int ConsoleFirstSendMinutes = 5;
        public const int ConsoleSecondSendMinutes = 10;
        public const int HsErrKeep = 3;
        public const long HsErrCopyMax = 32L * 1024 * 1024;
        public static string LastKeptReport;
        public const int ConsolePlayingSeconds = 600;
        public const long ConsoleGrowthBytes = 3L * 1024 * 1024;
        public const int ConsoleGrowthFloorSeconds = 300;
        public const string LogRequestFile = "ValtarioLogRequest.txt";
        public const string LogResultFile = "ValtarioLogResult.txt";
        public const int LogRequestMaxAgeSeconds = 60;
        public const int LogRequestMaxBytes = 16384;
        public const string LogSentText = "log sent";
        public const string LogNoConnectionText = "no connection";
        public const string LogNoGameLogText = "no game log";
        public const string PairedLauncherUrl = "https://play-server.example/downloads/launcher-release.json";
        private static volatile bool RangesRefused;
        internal const string DiskFullText = "The disk is full. Free some space, then press Play again; saved progress is kept.";
        private static Func<string, string> ArchiveUrlForTests;
        private const int ParallelDownloads = 4;
        private const int DownloadStalls = 8;
        private const int DownloadBadHashes = 3;
        public const int SegmentThreads = 8;
        private static string[] SteamRootsForTests;
        private static string SteamAccountForTests;
        private const string SteamServedFile = ".valtario-steam-items.json";
        private const int HashThreads = 4;
        public const string SteamSignInText = "Steam is not signed in yet. Open Steam, wait until you are signed in, and press Play again.";
        public const string ModsTreeFile = ".valtario-play-check.txt";
        public const string ReleaseUrl = "https://mirror.valtario.example/valtario/release.json";
#if STANDIN
        internal const string ReleasePublicKey = StandInKeys.ReleasePublicKey;
#else
        internal const string ReleasePublicKey = "<RSAKeyValue><Modulus>4LIUgR6t/WU+SpOpesuSmLsPTYscw4G8q4NPyzFJE1GIiYTtRdOeN4F2zt2YAhCpw+q71NIxqfYBugtFbppiZUUD8ENCJAeDTgXhkj/o3kIYWaxlBBdDJE/R1Oe/Pe/p3M/m5VJ+RLC1vluwiblOgVCxUkcGSAs1DMLGoH+Sdd3feguE/FkRZgZsgYNfH/EvIpUeWp5LibN0LdnJjbIZIfc4/3opWI2QxNF4Yltd3040My2ED2MbwB2YdwdPpcCmLuNsjWdoY8J0vZJKXbMYcEoAA8EUJwUScCMzgVL7xg5F54CtwRvg1L3qWs0B57V1AJ0Behg3yKy+wIwtEFaMFXUIhQJ5n8yKVK7Nk9j0R7AK5pCQTkYyuvbOj2Onnpab6eXHGt8cEVhzJxPU61AJ4si1BXhkfilsefTRBPOZz1pAtBb3BfEcqJ4EPvobJ398b17rXLTmjhk93y1A9Q/gTVsMtn3GvQz8BcKx4E0DsMslqteSwgrOxQPPhBlDU3f3</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
#endif
        public const int MetadataAttempts = 3;

        public static bool? RecommendedMemoryPreference(string game)
        {
            string root = ValidateAbsolutePath(game);
            string path = SafePath(root, ".valtario-memory.json");
            if (!File.Exists(path)) return null;
            if (new FileInfo(path).Length > 1024) throw new IOException("Valtario's memory preference is invalid.");
            var parsed = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path))
                as Dictionary<string, object>;
            object value;
            if (parsed == null || !parsed.TryGetValue("recommended", out value) || !(value is bool))
                throw new IOException("Valtario's memory preference is invalid.");
            return (bool)value;
        }
        public static void SetRecommendedMemoryPreference(string game, bool recommended)
        {
            ModernLauncherForm.WriteGameText(SafePath(ValidateAbsolutePath(game), ".valtario-memory.json"),
                "{\"recommended\":" + (recommended ? "true" : "false") + "}\n");
        }

        public static string QuoteLaunchArg(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf('"') >= 0
                || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
                throw new IOException("Unsafe launch argument.");
            return "\"" + value + "\"";
        }
        public static string DirectLaunchArguments(string jsonPath, string logPath)
        {
            return "-pzexeconfig " + QuoteLaunchArg(jsonPath)
                + " -pzexelog " + QuoteLaunchArg(logPath)
                + " -modfolders steam,mods +connect play-server.example:16261";
        }

        public static void PrepareRejoin(string gameDir, string zomboidDir, Action<string> log)
        { RestoreVanillaLua(gameDir, log); }
        public static void PrepareLeanJoin(string gameDir, Action<string> log, bool featureOn)
        {
            RestoreVanillaLua(gameDir, log);
        }

        private static List<string> ReadIniLines(string path)
        {
            if (!File.Exists(path)) return null;
            if (new FileInfo(path).Length > 1024 * 1024) throw new IOException(Path.GetFileName(path) + " is unexpectedly large");
            string text = System.Text.Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(path));
            var lines = new List<string>();
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n' || (text[i] == '\r' && (i + 1 >= text.Length || text[i + 1] != '\n')))
                {
                    lines.Add(text.Substring(start, i + 1 - start));
                    start = i + 1;
                }
            }
            if (start < text.Length) lines.Add(text.Substring(start));
            return lines;
        }
        private static bool IniKey(string line, string key)
        {
            int i = 0;
            while (i < line.Length && (line[i] == ' ' || line[i] == '\t' || line[i] == '\f')) i++;
            if (line.Length < i + key.Length || string.CompareOrdinal(line, i, key, 0, key.Length) != 0) return false;
            i += key.Length;
            while (i < line.Length && (line[i] == ' ' || line[i] == '\t' || line[i] == '\f')) i++;
            return i < line.Length && (line[i] == '=' || line[i] == ':');
        }
        private static string IniValue(List<string> lines, string key)
        {
            string value = null;
            if (lines == null) return null;
            foreach (string line in lines)
            {
                if (IniKey(line, key))
                {
                    int separator = line.IndexOfAny(new char[] { '=', ':' });
                    value = line.Substring(separator + 1).Trim();
                }
            }
            return value;
        }
        private static List<string> WithoutKey(List<string> lines, string key)
        {
            var kept = new List<string>();
            if (lines != null) foreach (string line in lines) if (!IniKey(line, key)) kept.Add(line);
            return kept;
        }
        private static List<string> WithKey(List<string> lines, string key, string entry)
        {
            List<string> kept = WithoutKey(lines, key);
            bool crlf = false;
            foreach (string keptLine in kept) if (keptLine.EndsWith("\r\n", StringComparison.Ordinal)) crlf = true;
            string ending = crlf ? "\r\n" : "\n";
            if (kept.Count > 0 && !kept[kept.Count - 1].EndsWith("\n", StringComparison.Ordinal)
                && !kept[kept.Count - 1].EndsWith("\r", StringComparison.Ordinal)) kept[kept.Count - 1] += ending;
            if (kept.Count == 0) kept.Add("# pzopt options chosen in Options > PZ Optimization; keys as in pzopt.properties (see pzopt.Config)." + ending);
            kept.Add(entry + ending);
            return kept;
        }
        private static void WriteIniAtomic(string path, List<string> lines)
        {
            path = ValidateAbsolutePath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] data = System.Text.Encoding.GetEncoding(28591).GetBytes(string.Concat(lines.ToArray()));
            string temp = path + ".valtario-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, data);
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static bool EnsureUiRetained(string zomboidDir, Action<string> log, string gameDir)
        {
            if (string.IsNullOrEmpty(zomboidDir) || log == null) throw new IOException("Missing launch settings.");
            bool gameChanged = false;
            if (!string.IsNullOrEmpty(gameDir))
            {
                string gamePath = ValidateAbsolutePath(Path.Combine(gameDir, "pzopt.properties"));
                List<string> gameLines = ReadIniLines(gamePath);
                string gameValue = IniValue(gameLines, "uiRetained");
                if (gameValue != null && !string.Equals(gameValue, "true", StringComparison.OrdinalIgnoreCase))
                {
                    List<string> rewritten = new List<string>();
                    bool done = false;
                    for (int i = gameLines.Count - 1; i >= 0; i--)
                    {
                        string line = gameLines[i];
                        if (IniKey(line, "uiRetained"))
                        {
                            if (!done)
                            {
                                rewritten.Add("uiRetained=true"
                                    + line.Substring(line.TrimEnd('\r', '\n').Length));
                                done = true;
                            }
                        }
                        else rewritten.Add(line);
                    }
                    rewritten.Reverse();
                    WriteIniAtomic(gamePath, rewritten);
                    log("Retained UI was off in the game folder's pzopt.properties: turned on (owner rule 2026-10-20).");
                    gameChanged = true;
                }
            }

            string path = ValidateAbsolutePath(Path.Combine(zomboidDir, "pzopt", "options.ini"));
            List<string> lines = ReadIniLines(path);
            string value = IniValue(lines, "uiRetained");
            if (value != null && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)) return gameChanged;
            WriteIniAtomic(path, WithKey(lines, "uiRetained", "uiRetained=true"));
            log("Retained UI (pzopt) turned on.");
            return true;
        }
        public static bool EnsureTexCompressDriver(Action<string> log, string gameDir)
        {
            if (log == null) throw new IOException("Missing launch settings.");
            if (string.IsNullOrEmpty(gameDir)) return false;
            string path = ValidateAbsolutePath(Path.Combine(gameDir, "pzopt.properties"));
            List<string> lines = ReadIniLines(path);
            if (lines == null) return false;
            string value = IniValue(lines, "texCompress");
            if (value != null && string.Equals(value, "driver", StringComparison.OrdinalIgnoreCase)) return false;
            List<string> rewritten = new List<string>();
            bool done = false;
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                string line = lines[i];
                if (IniKey(line, "texCompress"))
                {
                    if (!done)
                    {
                        rewritten.Add("texCompress=driver"
                            + line.Substring(line.TrimEnd('\r', '\n').Length));
                        done = true;
                    }
                }
                else rewritten.Add(line);
            }
            if (!done)
            {
                bool crlf = false;
                foreach (string l in lines) if (l.EndsWith("\r\n", StringComparison.Ordinal)) crlf = true;
                string ending = crlf ? "\r\n" : "\n";
                if (rewritten.Count > 0 && !rewritten[0].EndsWith("\n", StringComparison.Ordinal)
                    && !rewritten[0].EndsWith("\r", StringComparison.Ordinal)) rewritten[0] += ending;
                rewritten.Insert(0, "texCompress=driver" + ending);
            }
            rewritten.Reverse();
            WriteIniAtomic(path, rewritten);
            log("PZ Optimization texture compression set to driver mode in pzopt.properties.");
            return true;
        }

        public static bool EnsureUiRenderFps(string zomboidDir, Action<string> log)
        {
            try
            {
                if (string.IsNullOrEmpty(zomboidDir) || log == null) return false;
                string off = Path.Combine(zomboidDir, UiFpsOffFile);
                if (File.Exists(off) || Directory.Exists(off))
                {
                    log("UI render FPS left to the player (dratenor-uifps.off).");
                    return false;
                }
                string path = ValidateAbsolutePath(Path.Combine(zomboidDir, "options.ini"));
                List<string> lines = ReadIniLines(path);
                if (lines == null) return false;
                int idx = -1;
                for (int i = 0; i < lines.Count; i++) if (lines[i].StartsWith("uiRenderFPS=", StringComparison.Ordinal)) idx = i;
                string current = idx < 0 ? null : lines[idx].TrimEnd('\r', '\n').Substring("uiRenderFPS=".Length).Trim();
                if (current == "30")
                {
                    log("UI render FPS is 30.");
                    return false;
                }
                List<string> rewritten = new List<string>(lines);
                if (idx < 0)
                {
                    bool crlf = false;
                    foreach (string line in lines) if (line.EndsWith("\r\n", StringComparison.Ordinal)) crlf = true;
                    string ending = crlf ? "\r\n" : "\n";
                    if (rewritten.Count > 0 && !rewritten[rewritten.Count - 1].EndsWith("\n", StringComparison.Ordinal)
                        && !rewritten[rewritten.Count - 1].EndsWith("\r", StringComparison.Ordinal)) rewritten[rewritten.Count - 1] += ending;
                    rewritten.Add("uiRenderFPS=30" + ending);
                }
                else rewritten[idx] = "uiRenderFPS=30" + lines[idx].Substring(lines[idx].TrimEnd('\r', '\n').Length);
                WriteIniAtomic(path, rewritten);
                log("UI render FPS set to 30 (owner rule 2026-10-26; was " + (current ?? "missing") + ").");
                return true;
            }
            catch (Exception e)
            {
                try { log("UI render FPS not checked: " + e.Message); } catch (Exception) { }
                return false;
            }
        }

        public static bool EnsurePzoptStockGc(string zomboidDir, Action<string> log)
        {
            if (string.IsNullOrEmpty(zomboidDir) || log == null) throw new IOException("Missing launch settings.");
            string path = ValidateAbsolutePath(Path.Combine(zomboidDir, "pzopt", "options.ini"));
            List<string> lines = ReadIniLines(path);
            string mode = IniValue(lines, "gcMode");
            string tuned = IniValue(lines, "gcG1Tuned");
            string slack = IniValue(lines, "gcSlack");
            string uninit = IniValue(lines, "gcSlackUninit");
            bool alreadyStock = mode != null && string.Equals(mode, "stock", StringComparison.OrdinalIgnoreCase)
                && tuned != null && string.Equals(tuned, "false", StringComparison.OrdinalIgnoreCase);
            bool alreadyOff = slack != null && string.Equals(slack, "false", StringComparison.OrdinalIgnoreCase);
            bool slackUninitOff = uninit != null && string.Equals(uninit, "false", StringComparison.OrdinalIgnoreCase);
            if (alreadyStock && alreadyOff && slackUninitOff) return false;
            if (!alreadyStock)
            {
                lines = WithKey(lines, "gcMode", "gcMode=stock");
                lines = WithKey(lines, "gcG1Tuned", "gcG1Tuned=false");
            }
            if (!alreadyOff) lines = WithKey(lines, "gcSlack", "gcSlack=false");
            if (!slackUninitOff) lines = WithKey(lines, "gcSlackUninit", "gcSlackUninit=false");
            WriteIniAtomic(path, lines);
            log("pzopt garbage-collector options set to stock, gc slack off (Valtario runs the plain G1 collector).");
            return true;
        }
        // Reporting only; never writes pzopt files.
        public static string GcSlackText(List<string> vmArgs, string zomboidDir)
        {
            // A value in the vm arguments wins over options.ini.
            try
            {
                List<string> options = ReadIniLines(ValidateAbsolutePath(Path.Combine(zomboidDir, "pzopt", "options.ini")));
                bool on = SlackState(vmArgs, options, "gcSlack");
                bool initialised = SlackState(vmArgs, options, "gcSlackUninit");
                return on ? "gc slack on" + (initialised ? "" : " (initialised filler)")
                    : "gc slack off";
            }
            catch (Exception) { return "gc slack unknown (pzopt options not readable)"; }
        }
        private static bool SlackState(List<string> vmArgs, List<string> lines, string key)
        {
            string value = null;
            string prefix = "-Dpzopt." + key + "=";
            foreach (string arg in vmArgs)
            {
                string trimmed = arg.Trim();
                if (trimmed.StartsWith(prefix, StringComparison.Ordinal)) value = trimmed.Substring(prefix.Length);
            }
            if (value == null) value = IniValue(lines, key);
            return value == null || string.Equals(value.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }
        public static string KeepTextureCompression(string zomboidDir, Action<string> log, bool featureOn)
        {
            Func<string, string> report = delegate(string text)
            {
                if (log != null) log("[opt] textureCompression " + text);
                return text;
            };
            if (!featureOn) return report("skipped (off in this release)");
            if (string.IsNullOrEmpty(zomboidDir) || log == null) throw new IOException("Missing launch settings.");
            // Opt out: an existing dratenor-texcompress.off file stops the change.
            string off = Path.Combine(zomboidDir, TextureCompressionOffFile);
            if (File.Exists(off) || Directory.Exists(off)) return report("skipped (switched off in Optimizations)");
            string path = ValidateAbsolutePath(Path.Combine(zomboidDir, "options.ini"));
            List<string> lines = ReadIniLines(path);
            if (lines == null) return report("skipped (options.ini not created yet)");
            int version = -1;
            foreach (string line in lines)
            {
                Match v = OptionsVersion.Match(line);
                int parsed;
                if (v.Success && Int32.TryParse(v.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed)) version = parsed;
            }
            if (version < 0) return report("skipped (options.ini has no version)");
            if (version < TextureCompressionMinVersion) return report("skipped (options.ini version "
                + version.ToString(CultureInfo.InvariantCulture) + " is below " + TextureCompressionMinVersion.ToString(CultureInfo.InvariantCulture) + ")");
            int index = -1;
            for (int i = 0; i < lines.Count; i++) if (TexKey.IsMatch(lines[i])) index = i;
            List<string> rewritten = new List<string>(lines);
            String result;
            if (index < 0)
            {
                bool crlf = false;
                foreach (String line in lines) if (line.EndsWith("\r\n", StringComparison.Ordinal)) crlf = true;
                string ending = crlf ? "\r\n" : "\n";
                if (rewritten.Count > 0 && !rewritten[rewritten.Count - 1].EndsWith("\n", StringComparison.Ordinal)
                    && !rewritten[rewritten.Count - 1].EndsWith("\r", StringComparison.Ordinal)) rewritten[rewritten.Count - 1] += ending;
                rewritten.Add("textureCompression=true" + ending);
                result = "absent -> true (added)";
            }
            else
            {
                Match existing = TexKey.Match(lines[index]);
                string value = existing.Groups[1].Value.Trim();
                if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)) return report("already true");
                if (!string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)) return report("skipped (unrecognised value)");
                rewritten[index] = "textureCompression=true" + existing.Groups[2].Value;
                result = "false -> true";
            }
            WriteIniAtomic(path, rewritten);
            return report(result);
        }

        private static string Gb(long bytes)
        {
            return (bytes / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }
        // Nonexistent paths walk up to the existing volume.
        public static long TexCacheFreeBytes(string zomboidDir)
        {
            string dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(zomboidDir, "pzopt", "texcache"));
            while (!System.IO.File.Exists(dir) && !System.IO.Directory.Exists(dir))
            {
                string up = System.IO.Path.GetDirectoryName(dir);
                if (string.IsNullOrEmpty(up) || up == dir) break;
                dir = up;
            }
            return new System.IO.DriveInfo(System.IO.Path.GetPathRoot(dir))
                .AvailableFreeSpace;
        }

        private static long TexFree(string zomboidDir, Func<string, long> hook)
        {
            if (hook == null) return TexCacheFreeBytes(zomboidDir);
            return hook(zomboidDir);
        }
        private static bool TexMarker(string zomboidDir, string name)
        {
            string path = Path.Combine(zomboidDir, name);
            return File.Exists(path) || Directory.Exists(path);
        }
        public static string TexCacheMode(string zomboidDir)
        {
            if (string.IsNullOrEmpty(zomboidDir)) return "off";
            if (TexMarker(zomboidDir, TexCacheOffFile)) return "off";
            if (!TexMarker(zomboidDir, TexCacheOnFile)) return "auto";
            return "legacy"; // manual forced-on
        }
        public static bool TexCacheIsOn(string zomboidDir) { return TexCacheMode(zomboidDir) != "off"; }
        private static bool RemoveTexMarker(string zomboidDir, string name)
        {
            string path = Path.Combine(zomboidDir, name);
            if (Directory.Exists(path)) throw new IOException(name + " in the Zomboid folder is a folder; remove it by hand");
            if (!File.Exists(path)) return false;
            File.Delete(SafePath(zomboidDir, name));
            return true;
        }
        public static bool SetTexCache(string zomboidDir, bool on)
        {
            zomboidDir = ValidateAbsolutePath(zomboidDir);
            if (on) return RemoveTexMarker(zomboidDir, TexCacheOffFile);
            bool changed = RemoveTexMarker(zomboidDir, TexCacheOnFile);
            if (!TexMarker(zomboidDir, TexCacheOffFile))
            {
                Directory.CreateDirectory(zomboidDir);
                string temp = SafePath(zomboidDir, ".dratenor-opt-" + System.Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.WriteAllBytes(temp, new System.Text.UTF8Encoding(false).GetBytes(TexCacheOffText));
                    File.Move(temp, SafePath(zomboidDir, TexCacheOffFile));
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                changed = true;
            }
            return changed;
        }
    }
}
