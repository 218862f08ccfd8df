/*
 * Removes JVM launch arguments that would stop the game from starting, both from settings files
 * and from the process environment. Reason judges one argument in a fixed order. First come
 * entries that ConsoleSetup.FilterZombieBuddyArg maps to null. Non-agent arguments then pass, and
 * an agent argument is dropped when it is not one of ConsoleSetup.OurHelpers, its jar is missing,
 * or it repeats. Clean applies this to every vmArgs and classpath array in a JSON settings file,
 * and CleanEnvironment applies it to the JVM option variables of a process start. SafeMode is a
 * narrower pass keyed to captured output, which IsAgentLoadFailure can test; both file passes
 * refuse to write if the file changed on disk meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ElvaLio
{
    public static class LaunchGuard
    {
        /// <summary>
        /// The three JVM options that load agents. IsAgentArg matches them case-insensitively after
        /// Unquote.
        /// </summary>
        static readonly string[] Prefixes = { "-javaagent:", "-agentlib:", "-agentpath:" };
        /// <summary>
        /// Substrings that IsAgentLoadFailure searches for case-insensitively in the game's output;
        /// any single match is enough.
        /// </summary>
        static readonly string[] AgentFailures =
        {
            "Agent_OnLoad", "Error opening zip file or JAR manifest missing",
            "Could not find agent library", "Failed to find Premain-Class",
            "java.lang.instrument ASSERTION FAILED", "Agent library failed", "agent library failed to init"
        };
        /// <summary>
        /// Strips surrounding whitespace and any run of double quotes at either end, so `
        /// "-javaagent:a.jar" ` becomes -javaagent:a.jar.
        /// </summary>
        static string Unquote(string arg) { return (arg ?? "").Trim().Trim('\"').Trim(); }
        public static bool IsAgentArg(string arg)
        {
            string stripped = Unquote(arg);
            foreach (string prefix in Prefixes) if (stripped.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// Skips the 11 characters of "-javaagent:" and cuts at the first '=', which starts agent
        /// options. For example, -javaagent:"C:/x/a.jar"=opt gives C:/x/a.jar. Every caller reaches
        /// it only with an argument that starts with -javaagent:.
        /// </summary>
        static string JarPath(string arg)
        { string stripped = Unquote(arg), value = stripped.Substring(11); return value.Split('=')[0].Trim().Trim('"'); }
        /// <summary>
        /// Takes the name after the last slash or backslash. With neither present, LastIndexOf
        /// gives -1 and the whole string is returned.
        /// </summary>
        static string Tail(string path) { path = path.Replace('\\', '/'); return path.Substring(path.LastIndexOf('/') + 1); }
        /// <summary>
        /// Only -javaagent arguments whose jar file name, ignoring its folder, equals one of
        /// ConsoleSetup.OurHelpers count as ours. As a result, -agentlib and -agentpath arguments
        /// are never ours.
        /// </summary>
        public static bool IsOurAgent(string arg)
        { if (!Unquote(arg).StartsWith("-javaagent:", StringComparison.OrdinalIgnoreCase)) return false;
          string tail = Tail(JarPath(arg));
          foreach (string helper in ConsoleSetup.OurHelpers) if (tail.Equals(helper, StringComparison.OrdinalIgnoreCase)) return true;
          return false; }
        /// <summary>
        /// A relative jar path is resolved against gameDir. An empty path or any exception counts
        /// as missing, so such an argument is dropped.
        /// </summary>
        public static bool OurJarMissing(string arg, string gameDir)
        { try { string path = JarPath(arg); if (path.Length == 0) return true;
                     if (!Path.IsPathRooted(path)) path = Path.Combine(gameDir ?? "", path);
                     return !File.Exists(path); }
          catch (Exception) { return true; } }
        /// <summary>
        /// Returns null to keep the argument, or a short reason to drop it. seen holds unquoted,
        /// lower-cased arguments across one cleaning pass, so a second identical helper argument is
        /// reported as listed twice. A null seen skips that test.
        /// </summary>
        public static string Reason(string arg, string gameDir, HashSet<string> seen)
        {
            if (arg == null) return null;
            if (ConsoleSetup.FilterZombieBuddyArg(arg) == null) return "ZombieBuddy";   // before the helper test, which ZB can satisfy
            if (!IsAgentArg(arg)) return null;
            if (!IsOurAgent(arg)) return "not a Valtario agent";
            if (OurJarMissing(arg, gameDir)) return "its file is missing";
            if (seen != null && !seen.Add(Unquote(arg).ToLowerInvariant())) return "listed twice";
            return null;
        }
        // Removes bad native-agent arguments from JVM arrays and ZombieBuddy classpath
        // entries, keeping everything else. Returns what was removed (for the log).
        public static List<string> Clean(string path, string gameDir)
        {
            var removed = new List<string>();
            if (!File.Exists(path)) return removed;
            // The original text is kept so it can be compared again just before writing. If the
            // file differs by then, an IOException is thrown and nothing is written.
            string original = File.ReadAllText(path);
            var serializer = new JavaScriptSerializer(); serializer.MaxJsonLength = int.MaxValue;
            object root = serializer.DeserializeObject(original);
            var seen = new HashSet<string>();
            var topDict = root as Dictionary<string, object>;
            // Top-level vmArgs are cleaned first and Walk is told to skip them, so the seen set
            // records them before any nested arrays.
            if (topDict != null && topDict.ContainsKey("vmArgs")) topDict["vmArgs"] = CleanList(topDict["vmArgs"], "vmArgs", gameDir, seen, removed);
            Walk(root, gameDir, seen, removed, true);
            // When nothing was removed, the file is not rewritten.
            if (removed.Count == 0) return removed;
            if (File.ReadAllText(path) != original) throw new IOException("Game settings changed during setup.");
            ConsoleSetup.Write(path, Encoding.UTF8.GetBytes(serializer.Serialize(root)));
            return removed;
        }
        /// <summary>
        /// Returns non-array values unchanged and keeps non-string items. A classpath entry is
        /// dropped only when ConsoleSetup.FilterClasspathEntry returns null. Any other argument is
        /// dropped whole when Reason gives a reason. Otherwise FilterZombieBuddyArg may return a
        /// shortened argument, which replaces the original and is logged as a removed entry.
        /// </summary>
        static object CleanList(object value, string key, string gameDir, HashSet<string> seen, List<string> removed)
        {
            object[] values = value as object[]; if (values == null) return value;
            var kept = new List<object>();
            foreach (object item in values)
            {
                string arg = item as string;
                if (arg == null) { kept.Add(item); continue; }
                if (key == "classpath")
                {                                   // ZombieBuddy's runtime entry, whichever file it is in
                    if (ConsoleSetup.FilterClasspathEntry(arg) == null) removed.Add(arg + " (ZombieBuddy)");
                    else kept.Add(item);
                    continue;
                }
                string reason = Reason(arg, gameDir, seen);   // clear problems (a stale helper) drop as a whole
                if (reason != null) removed.Add(Unquote(arg) + " (" + reason + ")");
                else
                {
                    string pruned = ConsoleSetup.FilterZombieBuddyArg(arg);   // drop the argument, keep the helper
                    // Reason has already dropped arguments that the filter maps to null, so pruned
                    // is non-null here. String comparison is by value, so an unchanged argument
                    // keeps its original item.
                    if (pruned != arg) { removed.Add(Unquote(arg) + " (ZombieBuddy entry)"); kept.Add(pruned); }
                    else kept.Add(item);
                }
            }
            return kept.ToArray();
        }

        // The top-level vmArgs were already cleaned by Clean; nested vmArgs and classpath
        // arrays are cleaned here, everything else is walked.
        static void Walk(object value, string gameDir, HashSet<string> seen, List<string> removed, bool top)
        {
            var dict = value as Dictionary<string, object>;
            if (dict != null)
            {
                // Keys are copied first because entries are replaced during the loop, and
                // replacing a value while enumerating the live key collection would throw. Only
                // arrays under vmArgs or classpath are cleaned; a non-array value under those keys
                // is walked like any other.
                foreach (var key in new List<string>(dict.Keys))
                {
                    if (top && key == "vmArgs") continue;
                    if ((key == "vmArgs" || key == "classpath") && dict[key] is object[])
                        dict[key] = CleanList(dict[key], key, gameDir, seen, removed);
                    else Walk(dict[key], gameDir, seen, removed, false);
                }
                return;
            }
            object[] array = value as object[];
            if (array != null) foreach (object item in array) Walk(item, gameDir, seen, removed, false);   // JSON arrays may be heterogeneous
        }

        // The environment can also carry JVM options; strip bad native-agent arguments
        // there too so a broken inherited setting cannot crash the game.
        public static List<string> CleanEnvironment(ProcessStartInfo psi, string gameDir)
        {
            var removed = new List<string>();
            // Each variable is split, filtered, and rejoined with single spaces only when
            // something was dropped. A variable left with no tokens is removed from the start info
            // rather than set to an empty string.
            foreach (string name in new[] { "JAVA_TOOL_OPTIONS", "_JAVA_OPTIONS", "JDK_JAVA_OPTIONS" })
            {
                string value = psi.EnvironmentVariables[name];
                if (string.IsNullOrEmpty(value)) continue;
                // Split respecting quotes, so a quoted path with spaces stays one argument.
                var parts = new List<string>();
                {
                    var cur = new StringBuilder(); bool inQuote = false;
                    foreach (char c in value)
                    {
                        // Quote characters stay in the token, so Reason and Unquote still see
                        // them. For example, -javaagent:"C:/a b/x.jar" stays one token.
                        if (c == '"') inQuote = !inQuote;
                        if (!inQuote && char.IsWhiteSpace(c)) { if (cur.Length > 0) { parts.Add(cur.ToString()); cur.Length = 0; } continue; }
                        cur.Append(c);
                    }
                    if (cur.Length > 0) parts.Add(cur.ToString());
                }
                var keep = new List<string>(); bool changed = false;
                foreach (string part in parts)
                {
                    // seen is null here, so duplicate arguments in the environment are kept.
                    string reason = Reason(part, gameDir, null);
                    // Beyond Reason's checks, any token mentioning zbnative or zombiebuddy that is
                    // not one of the helper agents is dropped with the ZombieBuddy tag.
                    if (reason == null && (part.IndexOf("zbnative", StringComparison.OrdinalIgnoreCase) >= 0 || part.IndexOf("zombiebuddy", StringComparison.OrdinalIgnoreCase) >= 0) && !IsOurAgent(part)) reason = "ZombieBuddy";
                    if (reason != null) { removed.Add(Unquote(part) + " (" + reason + ", " + name + ")"); changed = true; continue; }
                    keep.Add(part);
                }
                if (changed)
                {
                    if (keep.Count == 0) psi.EnvironmentVariables.Remove(name);
                    else psi.EnvironmentVariables[name] = string.Join(" ", keep.ToArray());
                }
            }
            return removed;
        }

        // Whether the game's startup output shows that a JVM agent failed to load.
        public static bool IsAgentLoadFailure(string output)
        {
            if (string.IsNullOrEmpty(output)) return false;
            foreach (string marker in AgentFailures) if (output.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // The generic VM initialization error counts only if the output also mentions "agent"
            // somewhere, not necessarily on the same line.
            return output.IndexOf("Error occurred during initialization of VM", StringComparison.OrdinalIgnoreCase) >= 0
                && output.IndexOf("agent", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // A narrower sibling of Clean: only what the captured output names, plus anything
        // that can no longer work (a missing helper, a foreign agent). Returns what it dropped.
        public static List<string> SafeMode(string path, string gameDir, string output)
        {
            var removed = new List<string>();
            if (!File.Exists(path)) return removed;
            string original = File.ReadAllText(path);
            var serializer = new JavaScriptSerializer(); serializer.MaxJsonLength = int.MaxValue;
            object root = serializer.DeserializeObject(original);
            // Unlike Clean, this pass uses no seen set, so duplicates survive. It also drops
            // -Xbootclasspath options. The same write-only-if-unchanged check applies.
            Safe(root, gameDir, output ?? "", removed);
            if (removed.Count == 0) return removed;
            if (File.ReadAllText(path) != original) throw new IOException("Game settings changed during setup.");
            ConsoleSetup.Write(path, Encoding.UTF8.GetBytes(serializer.Serialize(root)));
            return removed;
        }
        static void Safe(object value, string gameDir, string output, List<string> removed)
        {
            var dict = value as Dictionary<string, object>;
            if (dict != null)
            {
                foreach (string key in new List<string>(dict.Keys))
                {
                    var list = dict[key] as object[];
                    // Top-level and nested vmArgs are treated alike here, unlike in Walk. Each
                    // matching array is rebuilt, and non-string items are kept.
                    if ((key == "vmArgs" || key == "classpath") && list != null)
                    {
                        var keep = new List<object>();
                        foreach (object item in list)
                        {
                            string arg = item as string;
                            bool drop = false;
                            if (arg != null && key == "classpath") drop = ConsoleSetup.FilterClasspathEntry(arg) == null;
                            else if (arg != null)
                            {
                                string bare = Unquote(arg);
                                if (bare.StartsWith("-Xbootclasspath", StringComparison.OrdinalIgnoreCase)) drop = true;
                                else if (IsAgentArg(bare)) drop = !IsOurAgent(bare) || OurJarMissing(bare, gameDir) || output.IndexOf(Tail(JarPath(bare)), StringComparison.OrdinalIgnoreCase) >= 0;
                            }
                            if (drop) removed.Add(Unquote(arg)); else keep.Add(item);
                        }
                        // The array is replaced even when nothing was dropped from it; SafeMode
                        // writes the file only when removed is non-empty.
                        dict[key] = keep.ToArray();
                        continue;
                    }
                    Safe(dict[key], gameDir, output, removed);
                }
                return;
            }
            object[] array = value as object[];
            if (array != null) foreach (object item in array) Safe(item, gameDir, output, removed);
        }
    }
}
