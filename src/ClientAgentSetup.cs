/*
 * Describes the Java agent jars the launcher embeds and decides, for each launch, whether each one
 * is switched on. For an agent that is on, it writes the jar and any companion files, then edits
 * the game's launch settings to add the matching -javaagent and JVM arguments. Each Prepare method
 * first strips its own arguments from the settings file and then runs a fixed chain of checks.
 * Only if every check passes does it install files and add the arguments back, so an agent that is
 * off keeps no argument from an earlier launch. Installation reads every embedded resource and
 * checks its SHA-256 pin before any file is written. Each outcome becomes one log line and a bool,
 * and exceptions are caught and turned into an off reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace ElvaLio
{
    /// <summary>
    /// All fields are readonly except VmArg and OnFile, which the static definitions below set
    /// through object initializers.
    /// </summary>
    public sealed class ClientAgent
    {
        public readonly string Name;       // the launcher's name for it
        public readonly string Jar;
        public readonly string Feature;
        public readonly string OffFile;    // its opt-out file in the Zomboid folder
        /// <summary>
        /// Pin for the embedded jar, compared with ordinary string equality against the lowercase
        /// hex SHA-256 that Embedded computes, so it must be written as 64 lowercase hex digits; a
        /// null or empty pin makes installation fail.
        /// </summary>
        public readonly string Sha256;
        public readonly string What;       // one short line of what changes
        /// <summary>
        /// Matched to ExtraSha256 by index; an extra with no hash at its index gets a null pin,
        /// which Embedded rejects, so the whole agent is not installed.
        /// </summary>
        public readonly string[] Extras;   // optional sibling jar next to the agent
        public readonly string[] ExtraSha256;
        /// <summary>
        /// When set, Install reads this resource, checks it against AllowSha256 and writes it into
        /// the Zomboid folder as AllowFile before the jar is placed.
        /// </summary>
        public readonly string AllowResource; // the embedded allow list, if any
        public readonly string AllowFile;  // its name in the Zomboid folder
        public readonly string AllowSha256;
        public string VmArg;               // an extra JVM argument added with the agent
        /// <summary>
        /// OffReason checks OffFile before this file, so an opt-out file wins even when this opt-in
        /// file is also present.
        /// </summary>
        public string OnFile;              // if set: off by default unless this file is in the Zomboid folder
        public readonly bool NeedsPzopt;  // needs PZ Optimization installed for this game version
        // free-space floor on the Zomboid folder's drive; zero opts an agent out
        public readonly long MinFreeBytes;

        /// <summary>
        /// Built from the bare jar name, e.g. "-javaagent:DratenorBootFast.jar"; Install writes the
        /// jar into the game folder under that same name.
        /// </summary>
        public string Arg { get { return "-javaagent:" + Jar; } }

        /// <summary>
        /// Shortest form: the agent needs PZ Optimization and has no free-space floor.
        /// </summary>
        public ClientAgent(string name, string jar, string feature, string offFile, string sha256, string what, string[] extras, string[] extraSha256, string allowResource, string allowFile, string allowSha256)
            : this(name, jar, feature, offFile, sha256, what, extras, extraSha256, allowResource, allowFile, allowSha256, true) { }
        /// <summary>
        /// Lets the caller choose the PZ Optimization requirement; the free-space floor stays zero.
        /// </summary>
        public ClientAgent(string name, string jar, string feature, string offFile, string sha256, string what, string[] extras, string[] extraSha256, string allowResource, string allowFile, string allowSha256, bool needsPzopt)
            : this(name, jar, feature, offFile, sha256, what, extras, extraSha256, allowResource, allowFile, allowSha256, needsPzopt, 0) { }
        public ClientAgent(string name, string jar, string feature, string offFile, string sha256, string what, string[] extras, string[] extraSha256, string allowResource, string allowFile, string allowSha256, bool needsPzopt, long minFreeBytes)
        {
            NeedsPzopt = needsPzopt;
            MinFreeBytes = minFreeBytes;
            Name = name; Jar = jar; Feature = feature; OffFile = offFile; Sha256 = sha256; What = what;
            // Null extras and hash arrays become empty arrays, so Install and RemoveJars can loop
            // over them without null checks.
            Extras = extras ?? new string[0]; ExtraSha256 = extraSha256 ?? new string[0];
            AllowResource = allowResource; AllowFile = allowFile; AllowSha256 = allowSha256;
        }
    }

    /// <summary>
    /// Holds the agent definitions and the per-launch routines that install them; each
    /// Prepare-style method returns true only when its feature ended up on.
    /// </summary>
    public static class ClientAgentSetup
    {
        /// <summary>
        /// Does not need PZ Optimization. Its VmArg refers to a constant declared below, which is
        /// fine because constants are fixed at compile time, unlike the readonly agent fields,
        /// which initialize in textual order.
        /// </summary>
        public static readonly ClientAgent BootFast = new ClientAgent("DratenorBootFast", "DratenorBootFast.jar",
            "boot-fast", "dratenor-bootfast.off", IncrementalMods.BootFastSha256,
            "skip recursive mod media watches at boot", null, null, null, null, null, false) { VmArg = BootFastMpPreloadFlag };
        public const string BootFastMpPreloadFlag = "-Dchad.bootfast.mppreload=on";
        /// <summary>
        /// No method here adds this flag; Prepare strips it together with BootFast's flag so that
        /// an =off form left by an earlier launch cannot sit next to the =on form.
        /// </summary>
        public const string BootFastOldOffFlag = "-Dchad.bootfast.mppreload=off";
        /// <summary>
        /// Returns at most the last four preload lines from the status file, each prefixed with the
        /// agent name and with its own bracket tag removed. The file counts only if it was written
        /// no earlier than five seconds before startedUtc, so a report from an older launch is
        /// ignored; a missing or stale file, or any read error, gives an empty array.
        /// </summary>
        public static string[] BootFastPreloadLines(string zomboidDir, DateTime startedUtc)
        {
            try
            {
                string st = Path.Combine(zomboidDir, "dratenor-bootfast-mppreload-status.txt");
                if (!File.Exists(st) || File.GetLastWriteTimeUtc(st) < startedUtc.AddSeconds(-5)) return new string[0];
                var rows = new List<string>();
                foreach (string l in File.ReadAllLines(st))
                    if (l.IndexOf("mp preload status:", StringComparison.Ordinal) >= 0 || l.IndexOf("mp preload check:", StringComparison.Ordinal) >= 0)
                        rows.Add("DratenorBootFast " + l.Trim().Replace("[DratenorBootFast] ", ""));
                // E.g. six matching rows: RemoveRange(0, 2) drops the two oldest and keeps the
                // last four.
                if (rows.Count > 4) rows.RemoveRange(0, rows.Count - 4);
                return rows.ToArray();
            }
            catch (Exception) { return new string[0]; }
        }
        public static readonly ClientAgent ZombieGate = new ClientAgent("DratenorZombieGate", "DratenorZombieGate.jar",
            "zombie-gate", "dratenor-zgate.off", IncrementalMods.ZombieGateSha256,
            "far-zombie update gate", null, null, null, null, null);
        public static readonly ClientAgent AnimFast = new ClientAgent("DratenorAnimFast", "DratenorAnimFast.jar",
            "anim-fast", "dratenor-animfast.off", IncrementalMods.AnimFastSha256,
            "zombie animation lookups", null, null, null, null, null);
        public static readonly ClientAgent SnowFast = new ClientAgent("DratenorSnowFast", "DratenorSnowFast.jar",
            "snow-fast", "dratenor-snowfast.off", IncrementalMods.SnowFastSha256,
            "snow footprint sweep", null, null, null, null, null);
        /// <summary>
        /// The only agent with extras and an allow list: kjit.jar goes next to the agent jar in the
        /// game folder, and the allow list goes to the Zomboid folder.
        /// </summary>
        public static readonly ClientAgent KahluaJit = new ClientAgent("DratenorKahluaJit", "DratenorKahluaJit.jar",
            "kahlua-jit", "dratenor-kjit.off", IncrementalMods.KahluaJitSha256,
            "Lua compiler, allow list only", new[] { "kjit.jar" }, new[] { IncrementalMods.KahluaJitTranslatorSha256 },
            "dratenor-kjit-allow.txt", "dratenor-kjit-allow.txt", IncrementalMods.KahluaJitAllowSha256);
        public static readonly ClientAgent JavaCall = new ClientAgent("DratenorJavaCall", "DratenorJavaCall.jar",
            "java-call", "dratenor-jcall.off", IncrementalMods.JavaCallSha256,
            "Lua to Java call fast path", null, null, null, null, null);
        /// <summary>
        /// The floor is DepthCacheFiles.MinFreeBytes, 2 GiB, which matches the "2 GB needed" message
        /// in OffReason.
        /// </summary>
        public static readonly ClientAgent DepthCache = new ClientAgent("DratenorDepthCache", "DratenorDepthCache.jar",
            "depth-cache", "dratenor-depthcache.off", IncrementalMods.DepthCacheSha256,
            "depth-map cache", null, null, null, null, null, false, DepthCacheFiles.MinFreeBytes);
        public static readonly ClientAgent PhysicsGate = new ClientAgent("DratenorPhysicsGate", "DratenorPhysicsGate.jar",
            "physics-gate", "dratenor-physgate.off", IncrementalMods.PhysicsGateSha256,
            "parked-car physics gate", null, null, null, null, null);
        public static readonly ClientAgent LightStamp = new ClientAgent("DratenorLightStamp", "DratenorLightStamp.jar",
            "light-stamp", "dratenor-lightstamp.off", IncrementalMods.LightStampSha256,
            "unchanged-chunk lighting skip", null, null, null, null, null);
        public static readonly ClientAgent LightChecks = new ClientAgent("DratenorLightChecks", "DratenorLightChecks.jar",
            "light-checks", "dratenor-lightchecks.off", IncrementalMods.LightChecksSha256,
            "light check throttle", null, null, null, null, null);
        public static readonly ClientAgent VehicleGate = new ClientAgent("DratenorVehicleGate", "DratenorVehicleGate.jar",
            "vehicle-gate", "dratenor-vehiclegate.off", IncrementalMods.VehicleGateSha256,
            "car sight and alarm check gate", null, null, null, null, null);
        /// <summary>
        /// Its VmArg is added only when the agent installs, and Prepare strips it before every
        /// launch.
        /// </summary>
        public static readonly ClientAgent MpEval = new ClientAgent("DratenorMpEval", "DratenorMpEval.jar",
            "mp-eval", "dratenor-mpeval.off", IncrementalMods.MpEvalSha256,
            "zombie AI on worker threads", null, null, null, null, null) { VmArg = MpEvalFlag };
        public static readonly ClientAgent HordeWaits = new ClientAgent("DratenorHordeWaits", "DratenorHordeWaits.jar",
            "horde-waits", "dratenor-hordewaits.off", IncrementalMods.HordeWaitsSha256,
            "horde wait fixes", null, null, null, null, null);
        /// <summary>
        /// Not part of All, so it is prepared only by PrepareJoinProfiler; RemoveJars adds it to
        /// its list explicitly.
        /// </summary>
        public static readonly ClientAgent JoinProfiler = new ClientAgent("DratenorJoinProfiler", "DratenorJoinProfiler.jar",
            JoinProfile.Feature, "dratenor-joinprofile.off", IncrementalMods.JoinProfilerSha256,
            "which mods slow loading (this start only)", null, null, null, null, null, false);
        /// <summary>
        /// Must stay below every agent field it lists: static readonly fields initialize in textual
        /// order, so a field declared after this line would still be null here.
        /// </summary>
        public static readonly ClientAgent[] All = new[] { BootFast, ZombieGate, AnimFast, SnowFast, KahluaJit, JavaCall, DepthCache, PhysicsGate, LightStamp, LightChecks, VehicleGate, MpEval, HordeWaits };

        /// <summary>
        /// Sim-lod is not an agent jar, only this JVM argument, which PrepareSimLod toggles.
        /// </summary>
        public const string SimLodFlag = "-Dpzopt.zombieSimLodTiles=20";
        public const string SimLodFeature = "sim-lod";
        public const string SimLodOffFile = "dratenor-simlod.off";
        public const string MpEvalFlag = "-Dpzopt.postupdateFuse=false";

        /// <summary>
        /// Always strips the flag first, then adds it back only if the feature is on, no opt-out
        /// file or folder exists, PZ Optimization is installed and the settings have a JVM argument
        /// list. The first check that fails gives the logged reason. On an exception the flag is
        /// stripped again so a half-done edit does not leave it on, and logging errors are
        /// swallowed.
        /// </summary>
        public static bool PrepareSimLod(string game, string zomboid, bool featureOn, Action<string> log)
        {
            string why = null, jsonPath = null;
            try
            {
                game = IncrementalMods.ValidateAbsolutePath(game);
                jsonPath = IncrementalMods.SafePath(game, ConsoleSetup.LaunchSettings);
                ConsoleSetup.StripVmArg(jsonPath, SimLodFlag);
                string offPath = Path.Combine(zomboid, SimLodOffFile);
                if (!featureOn) why = "this release does not include the sim-lod feature";
                else if (File.Exists(offPath) || Directory.Exists(offPath)) why = "dratenor-simlod.off exists in the Zomboid folder";
                else if (!IncrementalMods.PzoptInstalled(game)) why = "PZ Optimization is not installed for this game version";
                else if (!ConsoleSetup.AddVmArg(jsonPath, SimLodFlag)) why = "the game settings have no JVM argument list";
            }
            catch (Exception e)
            {
                why = "it could not be prepared (" + e.Message + ")";
                try { if (jsonPath != null) ConsoleSetup.StripVmArg(jsonPath, SimLodFlag); } catch (Exception) { }
            }
            try { log(why == null ? "Far zombies: lighter updates is on for this launch (-Dpzopt.zombieSimLodTiles=20)." : "Far zombies: lighter updates is off for this launch: " + why + "."); } catch (Exception) { }
            return why == null;
        }

        /// <summary>
        /// Returns null on success, or the first reason it failed. Every embedded resource is read
        /// and pin-checked before any file is written, so a bad extra or allow list leaves the disk
        /// untouched. Only then are the allow list, the agent jar and the extras written, in that
        /// order.
        /// </summary>
        static string Install(string game, string zomboid, ClientAgent agent)
        {
            string why;
            byte[] bytes = Embedded(agent.Jar, agent.Sha256, out why);
            if (why != null) return why;
            var extra = new byte[agent.Extras.Length][];
            for (int i = 0; i < agent.Extras.Length; i++)
            {
                string w;
                // A missing hash at this index becomes null, which Embedded rejects, so the write
                // loop below never indexes past the end of ExtraSha256.
                extra[i] = Embedded(agent.Extras[i], i < agent.ExtraSha256.Length ? agent.ExtraSha256[i] : null, out w);
                if (w != null) return w;
            }
            byte[] allow = null;
            if (agent.AllowResource != null)
            {
                string w;
                allow = Embedded(agent.AllowResource, agent.AllowSha256, out w);
                if (w != null) return w;
            }
            // The allow list goes into the Zomboid folder rather than the game folder; the Zomboid
            // path is validated here because both callers validate only the game path.
            if (allow != null) Place(IncrementalMods.SafePath(IncrementalMods.ValidateAbsolutePath(zomboid), agent.AllowFile), allow, agent.AllowSha256);
            Place(IncrementalMods.SafePath(game, agent.Jar), bytes, agent.Sha256);
            for (int i = 0; i < extra.Length; i++)
                Place(IncrementalMods.SafePath(game, agent.Extras[i]), extra[i], agent.ExtraSha256[i]);
            return null;
        }

        /// <summary>
        /// Runs only when JoinProfile.TakeOptIn returns true. Otherwise it returns false without
        /// logging, after stripping the agent so that an earlier start's argument does not carry
        /// over. It skips OffReason, so only featureOn is checked, not the opt-out file. On success
        /// it calls JoinProfile.MarkRunning with the current UTC time.
        /// </summary>
        public static bool PrepareJoinProfiler(string game, string zomboid, bool featureOn, Action<string> log)
        {
            string why = null, jsonPath = null;
            var agent = JoinProfiler;
            bool fired = false;
            try
            {
                game = IncrementalMods.ValidateAbsolutePath(game);
                jsonPath = IncrementalMods.SafePath(game, ConsoleSetup.LaunchSettings);
                ConsoleSetup.StripAgents(jsonPath, false, agent.Jar);
                fired = JoinProfile.TakeOptIn(zomboid);
                // This return leaves the method from inside the try, so neither the catch nor the
                // log below runs.
                if (!fired) return false;
                if (!featureOn) why = "this release does not include the " + agent.Feature + " feature";
                if (why == null) why = Install(game, zomboid, agent);
                if (why == null && !ConsoleSetup.AddAgent(jsonPath, agent.Arg, agent.Jar)) why = "the game settings have no JVM argument list";
                if (why == null) JoinProfile.MarkRunning(zomboid, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                why = "it could not be prepared (" + e.Message + ")";
                try { if (jsonPath != null) ConsoleSetup.StripAgents(jsonPath, false, agent.Jar); } catch (Exception) { }
            }
            // An exception thrown before TakeOptIn answers leaves fired false, so that failure is
            // not logged and the method returns false.
            if (fired) try
            {
                log(why == null ? "DratenorJoinProfiler is on for this start only (" + agent.What + "). The report goes to your Zomboid folder."
                    : "DratenorJoinProfiler is off for this start: " + why + ".");
            }
            catch (Exception) { }
            return fired && why == null;
        }

        /// <summary>
        /// Order matters: the agent's -javaagent entry and its VmArg are always stripped first, so
        /// an agent that is off this launch keeps nothing from the last one. OffReason, Install,
        /// AddAgent and AddVmArg then run, each only if everything before it succeeded; the first
        /// failure becomes the logged reason and the result is false.
        /// </summary>
        public static bool Prepare(string game, string zomboid, ClientAgent agent, bool featureOn, Action<string> log)
        {
            string why = null, jsonPath = null;
            string name = agent == null ? "A Valtario helper" : agent.Name;
            try
            {
                game = IncrementalMods.ValidateAbsolutePath(game);
                jsonPath = IncrementalMods.SafePath(game, ConsoleSetup.LaunchSettings);
                ConsoleSetup.StripAgents(jsonPath, false, agent.Jar);
                if (agent.VmArg != null) ConsoleSetup.StripVmArg(jsonPath, agent.VmArg);
                // Only BootFast's VmArg matches, and for it the older =off form is cleared as
                // well.
                if (agent.VmArg == BootFastMpPreloadFlag) ConsoleSetup.StripVmArg(jsonPath, BootFastOldOffFlag);
                why = OffReason(game, zomboid, agent, featureOn);
                if (why == null) why = Install(game, zomboid, agent);
                if (why == null && !ConsoleSetup.AddAgent(jsonPath, agent.Arg, agent.Jar)) why = "the game settings have no JVM argument list";
                if (why == null && agent.VmArg != null) ConsoleSetup.AddVmArg(jsonPath, agent.VmArg);
            }
            catch (Exception e)
            {
                why = "it could not be prepared (" + e.Message + ")";
                // Undoes the same two edits on failure; a second failure here is swallowed so the
                // original reason is kept.
                try { if (jsonPath != null) { ConsoleSetup.StripAgents(jsonPath, false, agent.Jar); if (agent.VmArg != null) ConsoleSetup.StripVmArg(jsonPath, agent.VmArg); } } catch (Exception) { }
            }
            try { log(why == null ? name + " is on for this launch (" + agent.What + ")." : name + " is off for this launch: " + why + "."); } catch (Exception) { }
            return why == null;
        }

        /// <summary>
        /// Returns null when the agent may run, or else the first reason in this order: feature
        /// missing, opt-out file or folder present, opt-in file absent when OnFile is set, PZ
        /// Optimization missing when needed, too little free space when MinFreeBytes is above zero.
        /// A folder with the opt-out name counts the same as a file.
        /// </summary>
        public static string OffReason(string game, string zomboid, ClientAgent agent, bool featureOn)
        {
            if (!featureOn) return "this release does not include the " + agent.Feature + " feature";
            string offPath = Path.Combine(zomboid, agent.OffFile);
            if (File.Exists(offPath) || Directory.Exists(offPath)) return agent.OffFile + " exists in the Zomboid folder";
            if (agent.OnFile != null)
            {
                string optIn = Path.Combine(zomboid, agent.OnFile);
                if (!File.Exists(optIn) && !Directory.Exists(optIn))
                    return "off by default (" + agent.OnFile + " is not in the Zomboid folder)";
            }
            if (agent.NeedsPzopt && !IncrementalMods.PzoptInstalled(game))
                return "PZ Optimization is not installed for this game version";
            if (agent.MinFreeBytes > 0)
            {
                long free;
                try { free = DepthCacheFiles.FreeBytes(zomboid); }
                catch (Exception) { return "the free space of the drive with the Zomboid folder could not be read"; }
                if (free < agent.MinFreeBytes)
                    return "only " + (free / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB free on the drive with the Zomboid folder (2 GB needed)";
            }
            return null;
        }

        /// <summary>
        /// Requires the game to be closed, then deletes every agent jar and extra from the game
        /// folder for the agents in All plus JoinProfiler, whatever their content, and returns the
        /// count deleted. Allow lists in the Zomboid folder and launch-settings entries are left as
        /// they are.
        /// </summary>
        public static int RemoveJars(string game, Action<string> log)
        {
            IncrementalMods.EnsureGameClosed();
            game = IncrementalMods.ValidateAbsolutePath(game);
            int removed = 0;
            var all = new List<ClientAgent>(All); all.Add(JoinProfiler);
            foreach (var ag in all)
            {
                var files = new List<string> { ag.Jar }; files.AddRange(ag.Extras);
                foreach (string f in files)
                {
                    string p = IncrementalMods.SafePath(game, f);
                    if (File.Exists(p)) { File.Delete(p); removed++; }
                }
            }
            // Logs only when at least one file was deleted.
            if (removed > 0) try { log("Removed " + removed + " Valtario helper file(s) from the game folder."); } catch (Exception) { }
            return removed;
        }

        /// <summary>
        /// Reads a manifest resource capped at 16 MiB (16 &lt;&lt; 20 bytes), hashes it to
        /// lowercase hex SHA-256 and returns the bytes only if that equals expected. A missing
        /// resource, or a null, empty or differing pin, returns null and puts the reason in why.
        /// </summary>
        static byte[] Embedded(string name, string expected, out string why)
        {
            why = null;
            byte[] bytes;
            using (Stream r = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (r == null) { why = "this launcher does not carry " + name; return null; }
                using (var ms = new MemoryStream()) { IncrementalMods.CopyBounded(r, ms, 16 << 20, false); bytes = ms.ToArray(); }
            }
            string sha;
            // BitConverter gives uppercase pairs joined by dashes, e.g. "AB-01"; removing the
            // dashes and lowercasing gives the same form as the pins.
            using (var sha256 = SHA256.Create()) sha = BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            if (string.IsNullOrEmpty(expected) || sha != expected) { why = "the embedded " + name + " does not match its pin"; return null; }
            return bytes;
        }

        /// <summary>
        /// Skips the write when the destination already hashes to the pin; otherwise it overwrites
        /// the file with the verified bytes.
        /// </summary>
        static void Place(string dest, byte[] bytes, string expected)
        {
            if (File.Exists(dest) && IncrementalMods.Hash(dest) == expected) return; // never rewritten needlessly
            ConsoleSetup.Write(dest, bytes);
        }
    }
}
