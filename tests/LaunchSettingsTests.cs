/*
 * Tests how LaunchHeap rewrites and caps the heap arguments in launch-settings JSON. Further tests
 * cover the launch file that ConsoleSetup, LaunchHeap and LaunchGuard produce together, the safe
 * mode that follows a Java agent load failure, and IncrementalMods.CrashFacts. Every test works in
 * fresh temporary folders, and JSON results are read back with JavaScriptSerializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using ElvaLio;
using Xunit;

// The launch settings: the heap rewrite and cap over both vmArgs shapes, and the launch file
// after Play's preparation, safe mode and crash facts.
public class LaunchSettingsTests
{
    /// <summary>
    /// The game's own tab-indented layout, with a 12 GB maximum heap.
    /// </summary>
    const string Tabbed = "{\n\t\"mainClass\": \"zombie/gameStates/MainScreenState\",\n\t\"vmArgs\": [\n\t\t\"-Xmx12g\",\n\t\t\"-Dzomboid.steam=1\"\n\t]\n}\n";

    [Fact]
    public void CapFileTextCapsTheGamesTabbedFormAndTheSerializersCompactForm()
    {
        double asked;
        // With a 4096 MB cap and 16384 MB of RAM, 12g asks 12 × 1024 = 12288 MB; only the vmArgs
        // array is rewritten, on one compact line, and the text around it is kept.
        string capped = LaunchHeap.CapFileText(Tabbed, 4096, 16384, out asked);
        Assert.Equal("{\n\t\"mainClass\": \"zombie/gameStates/MainScreenState\",\n\t\"vmArgs\": [\"-Xmx4096m\",\"-Dzomboid.steam=1\"]\n}\n", capped);
        Assert.Equal(12288, asked);
        // The first array's string holds an escaped ] and quote, so its end must be found by JSON
        // string rules. Its -Xmx3g (3072 MB) is under the cap and is kept. The nested
        // MaxRAMPercentage=50 asks 50% of 16384 = 8192 MB and is replaced.
        string compact = "{\"vmArgs\":[\"-Dx=\\u003c]\\\\\\\"\",\"-Xmx3g\"],\"sub\":{\"vmArgs\":[\"-XX:MaxRAMPercentage=50\"]}}";
        capped = LaunchHeap.CapFileText(compact, 4096, 16384, out asked);
        Assert.Equal("{\"vmArgs\":[\"-Dx=\\u003c]\\\\\\\"\",\"-Xmx3g\"],\"sub\":{\"vmArgs\":[\"-Xmx4096m\"]}}", capped);
        Assert.Equal(8192, asked);
        // Null when nothing asks for more than the cap: 3 GB is 3072 MB.
        Assert.Null(LaunchHeap.CapFileText("{\"vmArgs\":[\"-Xmx3g\"]}", 4096, 16384, out asked));
        // A non-string element and an unterminated array both throw IOException.
        Assert.Throws<IOException>(() => LaunchHeap.CapFileText("{\"vmArgs\":[\"-Xmx8g\",42]}", 4096, 16384, out asked));
        Assert.Throws<IOException>(() => LaunchHeap.CapFileText("{\"vmArgs\":[\"-Xmx8g\"", 4096, 16384, out asked));
    }

    [Fact]
    public void ApplyReplacesEveryHeapArgumentInPlaceAndReportsWhatTheSettingsAsked()
    {
        string dir = Loopback.TempDir();
        string path = Path.Combine(dir, "ProjectZomboid64.valtario.json");
        // The heap arguments are -Xmx8g, -Xms4g and -Dpzopt.heap; -XX:+AlwaysPreTouch and the
        // escaped -Dx string sit alongside them.
        File.WriteAllText(path, "{\"vmArgs\":[\"-javaagent:A.jar\",\"-Xmx8g\",\"-Dx=\\u003c]\\\"\",\"-Xms4g\",\"-Dpzopt.heap=6g,1g\",\"-XX:+AlwaysPreTouch\"]}");
        string line = LaunchHeap.Apply(path, 4096);
        byte[] written = File.ReadAllBytes(path);
        // The first byte is '{', so no byte-order mark is written.
        Assert.Equal((byte)'{', written[0]);
        Assert.Equal("{\"vmArgs\":[\"-javaagent:A.jar\",\"-Xmx4096m\",\"-Xms512m\",\"-Dx=<]\\\"\"]}", Encoding.UTF8.GetString(written));
        Assert.Equal("Memory: using 4 GB for the game (your settings asked for 8 GB / start 4 GB)", line);
        // Only the settings file remains in the folder, so nothing else is left behind after the
        // write.
        Assert.Equal(new[] { "ProjectZomboid64.valtario.json" }, Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName));

        string kept;
        // Rewrite with false keeps -Dpzopt.heap. An -Xmx already at the cap gets -Xms512m added
        // after it, and kept comes back null.
        string text = LaunchHeap.Rewrite(Tabbed.Replace("\"-Xmx12g\"", "\"-Xmx4096m\",\n\t\t\"-Dpzopt.heap=6g\""), 4096, false, out kept);
        Assert.Contains("[\"-Xmx4096m\",\"-Xms512m\",\"-Dpzopt.heap=6g\",\"-Dzomboid.steam=1\"]", text);
        Assert.Null(kept);
    }

    /// <summary>
    /// Lowercase hex SHA-256, the form the contract file uses.
    /// </summary>
    static string Sha(byte[] data)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    static object[] JsonArray(string json, string key)
    {
        return (object[])((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json))[key];
    }

    [Fact]
    public void PreparedLaunchFilePutsTheConsoleAgentFirstAndDropsForeignBuddyAndMissingAgents()
    {
        string game = Loopback.TempDir(), zomboid = Loopback.TempDir();
        // The game's own file lists a foreign agent, an agent with no jar present, ZombieBuddy on
        // both vmArgs and the classpath, and an 8 GB heap.
        File.WriteAllText(Path.Combine(game, "ProjectZomboid64.json"), "{\"classpath\":[\".\",\"projectzomboid.jar\",\"zb/ZombieBuddy.jar\"],"
            + "\"vmArgs\":[\"-Xmx8g\",\"-javaagent:foreign.jar\",\"-javaagent:DratenorBootFast.jar\",\"-javaagent:ZombieBuddy.jar\",\"-Dzomboid.steam=1\"]}");
        foreach (string id in new[] { "Video_Game_Consoles", "DratenorConsoleCompat" })
        {
            Directory.CreateDirectory(Path.Combine(zomboid, "mods", id, "42"));
            File.WriteAllText(Path.Combine(zomboid, "mods", id, "42", "mod.info"), "name=" + id + "\nid=" + id + "\n");
        }
        var resources = new Dictionary<string, byte[]> {
            { "DratenorConsoleAgent.jar", Encoding.ASCII.GetBytes("agent") }, { "dratenor-console-bridge.exe", Encoding.ASCII.GetBytes("bridge") },
            { "core.dll", Encoding.ASCII.GetBytes("core") } };
        // The contract names each resource's SHA-256, computed from the same bytes, so every file
        // and the core match it.
        resources["console-contract.json"] = Encoding.UTF8.GetBytes("{\"schema\":2,\"files\":{\"DratenorConsoleAgent.jar\":\"" + Sha(resources["DratenorConsoleAgent.jar"])
            + "\",\"dratenor-console-bridge.exe\":\"" + Sha(resources["dratenor-console-bridge.exe"]) + "\"},\"cores\":{\"nes\":{\"file\":\"core.dll\",\"sha256\":\"" + Sha(resources["core.dll"]) + "\"}}}");
        var log = new List<string>();
        byte[] found;
        // The resource callback returns null for any name that is not in the dictionary.
        Assert.True(ConsoleSetup.Prepare(game, zomboid, log.Add, name => resources.TryGetValue(name, out found) ? found : null));
        string launch = Path.Combine(game, ConsoleSetup.LaunchSettings);
        ConsoleSetup.StripZombieBuddy(launch);
        ConsoleSetup.StripPzoptTuning(launch);
        LaunchHeap.Apply(launch, 4096);
        List<string> removed = LaunchGuard.Clean(launch, game);

        // The console agent comes first with its properties argument, then the capped heap; the
        // ZombieBuddy entries are gone from vmArgs and classpath.
        Assert.Equal(new object[] { "-javaagent:DratenorConsoleAgent.jar=DratenorConsole.properties", "-Xmx4096m", "-Xms512m", "-Dzomboid.steam=1" }, JsonArray(File.ReadAllText(launch), "vmArgs"));
        Assert.Equal(new object[] { ".", "projectzomboid.jar" }, JsonArray(File.ReadAllText(launch), "classpath"));
        // Clean reports each dropped agent with its reason: not a Valtario agent, or its jar file
        // is missing.
        Assert.Equal(new[] { "-javaagent:foreign.jar (not a Valtario agent)", "-javaagent:DratenorBootFast.jar (its file is missing)" }, removed.ToArray());
        Assert.Contains("Playable-console support prepared.", log);
        // Preparation writes only the separate launch settings file, never the game's
        // ProjectZomboid64.json.
        Assert.DoesNotContain("DratenorConsoleAgent", File.ReadAllText(Path.Combine(game, "ProjectZomboid64.json")));
    }

    [Fact]
    public void SafeModeDropsTheAgentTheOutputNamesAndKeepsTheRest()
    {
        string game = Loopback.TempDir();
        File.WriteAllText(Path.Combine(game, "DratenorBootFast.jar"), "jar");
        File.WriteAllText(Path.Combine(game, "DratenorAnimFast.jar"), "jar");
        string launch = Path.Combine(game, ConsoleSetup.LaunchSettings);
        File.WriteAllText(launch, "{\"vmArgs\":[\"-javaagent:DratenorBootFast.jar\",\"-javaagent:DratenorAnimFast.jar\",\"-Xbootclasspath/a:x.jar\",\"-Xmx4g\"]}");
        // JVM output naming DratenorBootFast.jar in a zip error counts as an agent load failure; a
        // VM init error about reserving space does not.
        string output = "Error opening zip file or JAR manifest missing : DratenorBootFast.jar\nError occurred during initialization of VM\n";
        Assert.True(LaunchGuard.IsAgentLoadFailure(output));
        Assert.False(LaunchGuard.IsAgentLoadFailure("Error occurred during initialization of VM\nCould not reserve enough space"));
        // Safe mode removes the named agent and the -Xbootclasspath argument, returns them, and
        // keeps the other agent and the heap.
        Assert.Equal(new[] { "-javaagent:DratenorBootFast.jar", "-Xbootclasspath/a:x.jar" }, LaunchGuard.SafeMode(launch, game, output).ToArray());
        Assert.Equal(new object[] { "-javaagent:DratenorAnimFast.jar", "-Xmx4g" }, JsonArray(File.ReadAllText(launch), "vmArgs"));
    }

    [Fact]
    public void CrashFactsTakeTheNewestReportOfThisRunAndTheGameOutput()
    {
        string game = Loopback.TempDir(), zomboid = Loopback.TempDir();
        // The run started 10 minutes ago: pid1 is dated before the start, while pid2 (+8 min) and
        // pid3 (+2 min) fall within this run.
        DateTime started = DateTime.UtcNow.AddMinutes(-10);
        string[] names = { "hs_err_pid1.log", "hs_err_pid2.log", "hs_err_pid3.log" };
        DateTime[] times = { started.AddMinutes(-30), started.AddMinutes(8), started.AddMinutes(2) };
        for (int i = 0; i < names.Length; i++)
        {
            File.WriteAllText(Path.Combine(game, names[i]), "# report " + (i + 1) + "\n");
            File.SetLastWriteTimeUtc(Path.Combine(game, names[i]), times[i]);
        }
        File.WriteAllText(Path.Combine(zomboid, "valtario-pzexe.log"), "LOG  : General > started\n\nLOG  : General > crashed\n");
        List<string> facts = IncrementalMods.CrashFacts(game, zomboid, started);
        // Each non-blank game output line comes first, then the newest report of this run, pid2,
        // with its text indented.
        Assert.Equal(new[] { "game output: LOG  : General > started", "game output: LOG  : General > crashed", "JVM crash report hs_err_pid2.log:", "  # report 2" }, facts.ToArray());
        // The chosen report is also copied into the Zomboid folder under a valtario- prefix.
        Assert.Equal(Path.Combine(zomboid, "valtario-hs_err_pid2.log"), IncrementalMods.LastKeptReport);
        File.Delete(Path.Combine(game, "hs_err_pid2.log")); File.Delete(Path.Combine(game, "hs_err_pid3.log"));
        // With only the pre-start report left, CrashFacts says no report from this run was found.
        Assert.Contains("no hs_err_pid*.log from this run in the game folder", IncrementalMods.CrashFacts(game, zomboid, started));
    }
}
