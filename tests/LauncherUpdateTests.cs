/*
 * Tests the launcher self-update in two layers. PlayUpdate.Before drives an UpdateSteps subclass
 * whose Check, Stage and Restart are overridden by Steps. This lets the test pick the offered hash
 * and the staged path, and record the restart instead of performing it. The second test signs a
 * release with a throwaway RSA key, then runs LauncherUpdater.Verify and Apply on files in a temp
 * folder. It expects only a staged build whose SHA-256 matches the signed checkpoint to replace
 * the target, with the old file kept beside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ElvaLio;
using Xunit;

// The launcher update before Play, through the window's steps, and the signed checkpoint that
// verifies and applies the staged copy.
public class LauncherUpdateTests
{
    /// <summary>
    /// Check reports Offered and Size, and fails when Offered is null. Stage returns Staged unless
    /// RealStage asks for the base staging. Restart only records the path. The same lines.Add goes
    /// to both base callbacks, so every log line lands in one list.
    /// </summary>
    sealed class Steps : ModernLauncherForm.UpdateSteps
    {
        public string Offered, Staged, Restarted;
        public int Size = 200000;
        public bool RealStage;
        public Steps(string exe, List<string> lines) : base(exe, lines.Add, lines.Add) { }
        public override bool Check(out string sha, out int size) { sha = Offered; size = Size; return Offered != null; }
        public override string Stage(string sha, int size) { return RealStage ? base.Stage(sha, size) : Staged; }
        public override void Restart(string staged) { Restarted = staged; }
    }

    [Fact]
    public void BeforeRestartsIntoAStagedUpdateAndPlaysOnWhenCurrentOrWhenStagingFails()
    {
        string dir = Loopback.TempDir(), state = Path.Combine(dir, "state");
        string exe = Path.Combine(dir, "LandaVel.exe");
        File.WriteAllBytes(exe, new byte[150000]);
        var lines = new List<string>();
        // Offering the hash of the exe as it already is counts as current, so Before returns false
        // and no restart is recorded.
        var steps = new Steps(exe, lines) { Offered = IncrementalMods.Hash(exe) };
        Assert.False(PlayUpdate.Before(steps, state, false));
        Assert.Null(steps.Restarted);

        // A different 64-character hash counts as a new release: Before restarts into the returned
        // ".new" path and returns true.
        steps.Offered = new string('e', 64);
        steps.Staged = exe + ".new";
        Assert.True(PlayUpdate.Before(steps, state, false));
        Assert.Equal(exe + ".new", steps.Restarted);
        Assert.Contains("Updating the launcher...", lines);
        // After that staged restart, ConsumeMarker on the same state folder is expected to return
        // true.
        Assert.True(PlayUpdate.ConsumeMarker(state, true, DateTime.UtcNow));

        steps.Restarted = null;
        // With true as the third argument, a hash that still differs is logged and Before plays on
        // without another restart.
        Assert.False(PlayUpdate.Before(steps, state, true));
        Assert.Null(steps.Restarted);
        Assert.Contains("Launcher still differs from the accepted release after a restart; playing without updating again.", lines);

        // With base staging and Size set to 99999, staging fails with "Invalid launcher update.".
        // Before logs it, returns false and leaves no ".download" file.
        steps.RealStage = true;
        steps.Size = 99999;
        Assert.False(PlayUpdate.Before(steps, state, false));
        Assert.Contains("Launcher update at Play skipped, playing anyway: Invalid launcher update.", lines);
        Assert.False(File.Exists(exe + ".download"));

        // A failed check (Offered null makes Check return false) is also logged and does not block
        // playing.
        steps.Offered = null;
        Assert.False(PlayUpdate.Before(steps, state, false));
        Assert.Contains("Launcher update check at Play failed, playing anyway.", lines);
    }

    /// <summary>
    /// Builds a signed launcher release for the given version, naming the SHA-256 and length of exe
    /// for two platforms. The release prefix is prepended only to the signed bytes.
    /// </summary>
    static string LauncherRelease(RSACryptoServiceProvider key, long version, byte[] exe)
    {
        string asset = "\"sha256\":\"" + ModSyncTests.Sha(exe) + "\",\"size\":" + exe.Length;
        return ModSyncTests.Signed(key, Encoding.UTF8.GetBytes("Valtario launcher release v1\n"), "{\"schema\":1,\"version\":" + version + ",\"features\":[\"play-update\"],\"platforms\":{"
            + "\"windows-x86_64\":{" + asset + ",\"url\":\"https://play-server.example/launcher\"},"
            + "\"linux-x86_64\":{" + asset + ",\"url\":\"https://valtario.example/downloads/LandaVel-Linux\"}}}");
    }

    [Fact]
    public void TheCheckpointVerifiesAndAppliesOnlyTheSignedBuild()
    {
        // The production checkpoint path sits under local application data; the rest of the test
        // uses its own copy in a temp folder.
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valtario", "accepted-launcher.json"), LauncherUpdater.Checkpoint);
        string dir = Loopback.TempDir(), checkpoint = Path.Combine(dir, "accepted-launcher.json");
        string target = Path.Combine(dir, "LandaVel.exe"), staged = target + ".new";
        byte[] build = new byte[120000];
        new Random(7).NextBytes(build);
        File.WriteAllBytes(target, new byte[110000]);
        File.WriteAllBytes(staged, build);
        using (var key = new RSACryptoServiceProvider(3072))
        {
            string pub = key.ToXmlString(false);
            // With no checkpoint file yet, Verify throws IOException with this message.
            Assert.Contains("Missing signed launcher checkpoint", Assert.Throws<IOException>(() => LauncherUpdater.Verify(staged, checkpoint, pub)).Message);
            File.WriteAllText(checkpoint, LauncherRelease(key, 5, build));
            LauncherUpdater.Verify(staged, checkpoint, pub);
            // Applying the verified build to a different target path throws IOException.
            Assert.Throws<IOException>(() => LauncherUpdater.Apply(staged, Path.Combine(dir, "Other.exe"), checkpoint, pub));
            // A successful Apply writes the staged bytes over the target and keeps the old
            // 110000-byte file as ".previous".
            LauncherUpdater.Apply(staged, target, checkpoint, pub);
            Assert.Equal(build, File.ReadAllBytes(target));
            Assert.Equal(110000, new FileInfo(target + ".previous").Length);

            // Flipping one bit makes the staged hash differ from the signed one, so Apply throws
            // and the target is not replaced by the changed bytes.
            build[0] ^= 1;
            File.WriteAllBytes(staged, build);
            Assert.Equal("Launcher update hash changed.", Assert.Throws<IOException>(() => LauncherUpdater.Apply(staged, target, checkpoint, pub)).Message);
            Assert.NotEqual(build, File.ReadAllBytes(target));
        }
    }
}
