/*
 * Two helpers, one for a saved login and one for join-time Lua warm-up, each managing a single
 * Java agent through the same launch routine. The routine strips the agent's -javaagent entry from
 * the game's launch settings and asks OffReason whether the agent may run. It then copies the
 * embedded jar into the game folder after checking its SHA-256 against a pin the caller passes,
 * and adds the entry back. Each Prepare logs one line and returns whether the agent is on, and
 * LoginSetup can also undo its install.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace ElvaLio
{
    public static class LoginSetup
    {
        public const string Jar = "DratenorLoginAgent.jar";
        public const string Arg = "-javaagent:DratenorLoginAgent.jar";
        public const string OffFile = "DratenorLogin.off";

        /// <summary>
        /// Needs the game closed. Strips the agent entry, then deletes the jar only if its hash
        /// equals IncrementalMods.LoginRuntimeSha256, so a jar with other contents stays in place.
        /// Unlike Prepare, this method does not pass the game path through ValidateAbsolutePath.
        /// </summary>
        public static void Remove(string game)
        {
            IncrementalMods.EnsureGameClosed();
            ConsoleSetup.StripAgents(IncrementalMods.SafePath(game, ConsoleSetup.LaunchSettings), false, Jar);
            string p = IncrementalMods.SafePath(game, Jar);
            if (File.Exists(p) && IncrementalMods.Hash(p) == IncrementalMods.LoginRuntimeSha256)
                File.Delete(p);
        }

        /// <summary>
        /// The game argument is not used; only the feature flag and a file or folder named
        /// DratenorLogin.off decide.
        /// </summary>
        public static string OffReason(string game, string zomboid, bool featureOn)
        {
            if (!featureOn) return "this release does not include the runtime-login feature";
            string offPath = Path.Combine(zomboid, OffFile);
            if (File.Exists(offPath) || Directory.Exists(offPath)) return "DratenorLogin.off exists in the Zomboid folder";
            return null;
        }

        /// <summary>
        /// Reads the resource capped at 16 MiB (16 &lt;&lt; 20 bytes) and compares its lowercase
        /// hex SHA-256 with expected, treating a null or empty expected as a mismatch. Returns null
        /// on success, and skips the write when the file in the game folder already matches.
        /// </summary>
        static string InstallJar(string game, string expected)
        {
            byte[] bytes;
            using (Stream r = Assembly.GetExecutingAssembly().GetManifestResourceStream(Jar))
            {
                if (r == null) return "this launcher does not carry DratenorLoginAgent.jar";
                using (var ms = new MemoryStream())
                {
                    IncrementalMods.CopyBounded(r, ms, 16 << 20, false);
                    bytes = ms.ToArray();
                }
            }
            string sha;
            using (var sha256 = SHA256.Create()) sha = BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            if (string.IsNullOrEmpty(expected) || sha != expected) return "the embedded DratenorLoginAgent.jar does not match its pin";
            string dst = IncrementalMods.SafePath(game, Jar);
            if (File.Exists(dst) && IncrementalMods.Hash(dst) == expected) return null;
            ConsoleSetup.Write(dst, bytes);
            return null;
        }

        /// <summary>
        /// Strips the entry first so a disabled agent keeps nothing from an earlier launch. The
        /// checks run as OffReason, then InstallJar, then AddAgent, and the first failure is the
        /// logged reason. On an exception the entry is stripped again, and errors from that cleanup
        /// or from log are swallowed.
        /// </summary>
        public static bool Prepare(string game, string zomboid, bool featureOn, string expectedSha, Action<string> log)
        {
            string why = null, jsonPath = null;
            try
            {
                game = IncrementalMods.ValidateAbsolutePath(game);
                jsonPath = IncrementalMods.SafePath(game, ConsoleSetup.LaunchSettings);
                ConsoleSetup.StripAgents(jsonPath, false, Jar);
                why = OffReason(game, zomboid, featureOn);
                if (why == null) why = InstallJar(game, expectedSha);
                if (why == null && !ConsoleSetup.AddAgent(jsonPath, Arg, Jar)) why = "the game settings have no JVM argument list";
            }
            catch (Exception e)
            {
                why = "it could not be prepared (" + e.Message + ")";
                try { if (jsonPath != null) ConsoleSetup.StripAgents(jsonPath, false, Jar); } catch (Exception) { }
            }
            try { log(why == null ? "DratenorLoginAgent is on for this launch (saved login)." : "DratenorLoginAgent is off for this launch: " + why + "."); } catch (Exception) { }
            return why == null;
        }
    }

    /// <summary>
    /// Same routine as LoginSetup, except that its OffReason also requires PZ Optimization for the
    /// game and it has no removal method.
    /// </summary>
    public static class LuaWarmSetup
    {
        public const string Jar = "DratenorLuaWarm.jar";
        public const string Arg = "-javaagent:DratenorLuaWarm.jar";
        public const string OffFile = "DratenorLuaWarm.off";

        public static string OffReason(string game, string zomboid, bool featureOn)
        {
            if (!featureOn) return "this release does not include the lua-warm feature";
            string offPath = Path.Combine(zomboid, OffFile);
            if (File.Exists(offPath) || Directory.Exists(offPath)) return "DratenorLuaWarm.off exists in the Zomboid folder";
            if (!IncrementalMods.PzoptInstalled(game)) return "PZ Optimization is not installed for this game version";
            return null;
        }

        static string InstallJar(string game, string expected)
        {
            byte[] bytes;
            using (Stream r = Assembly.GetExecutingAssembly().GetManifestResourceStream(Jar))
            {
                if (r == null) return "this launcher does not carry DratenorLuaWarm.jar";
                using (var ms = new MemoryStream())
                {
                    IncrementalMods.CopyBounded(r, ms, 16 << 20, false);
                    bytes = ms.ToArray();
                }
            }
            string sha;
            using (var sha256 = SHA256.Create()) sha = BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            if (string.IsNullOrEmpty(expected) || sha != expected) return "the embedded DratenorLuaWarm.jar does not match its pin";
            string dst = IncrementalMods.SafePath(game, Jar);
            if (File.Exists(dst) && IncrementalMods.Hash(dst) == expected) return null;
            ConsoleSetup.Write(dst, bytes);
            return null;
        }

        /// <summary>
        /// Same order as LoginSetup.Prepare; the pin again comes from the caller rather than a
        /// constant.
        /// </summary>
        public static bool Prepare(string game, string zomboid, bool featureOn, string expectedSha, Action<string> log)
        {
            string why = null, jsonPath = null;
            try
            {
                game = IncrementalMods.ValidateAbsolutePath(game);
                jsonPath = IncrementalMods.SafePath(game, ConsoleSetup.LaunchSettings);
                ConsoleSetup.StripAgents(jsonPath, false, Jar);
                why = OffReason(game, zomboid, featureOn);
                if (why == null) why = InstallJar(game, expectedSha);
                if (why == null && !ConsoleSetup.AddAgent(jsonPath, Arg, Jar)) why = "the game settings have no JVM argument list";
            }
            catch (Exception e)
            {
                why = "it could not be prepared (" + e.Message + ")";
                try { if (jsonPath != null) ConsoleSetup.StripAgents(jsonPath, false, Jar); } catch (Exception) { }
            }
            try { log(why == null ? "DratenorLuaWarm is on for this launch (join-time Lua warm-up)." : "DratenorLuaWarm is off for this launch: " + why + "."); } catch (Exception) { }
            return why == null;
        }
    }
}
