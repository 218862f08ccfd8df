/*
 * Runs one launch from start to finish inside Run. The steps are: a launcher update that may close
 * the form instead; waiting for Steam sign-in; restoring Lua and syncing mods; installing PZ
 * Optimization, where a failure is only logged; PrepareLaunch, which rewrites the launch settings
 * and prepares the agents; and Launch. Launch holds a PlayLock while the game runs and calls Watch
 * every five seconds with one shared ConsoleWatchState. After the game exits it gathers
 * diagnostics and makes one last Watch call. gameRunning is true only while the process is alive,
 * and the Optimizations page reads it for its note text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace ElvaLio
{
    // Play: launcher update, Steam, mods, PZ Optimization, the launch settings, then the game
    // itself until it exits.
    public sealed partial class ModernLauncherForm
    {
        private void Play()
        {
            // Without a game folder nothing is queued; the status line explains why.
            if (game == null) { Status("Choose the Project Zomboid game folder first.", 0); return; }
            // The checkbox is read once before Run, so the sync mode is fixed for this whole
            // launch.
            bool native = workshop.Checked;
            Run("Play", delegate
            {
                // When Before returns true, the launcher closes and none of the later steps run.
                if (PlayUpdate.Before(new UpdateSteps(Application.ExecutablePath, delegate(string text) { Status(text, 0); }, Log),
                    PlayUpdate.StateDirectory(), PlayUpdate.Restarted))
                {
                    Ui(Close);
                    return;
                }
                Status("Checking Steam...", 0);
                // A result of 0 stops the launch, with SteamSignInText as the error Run receives.
                if (IncrementalMods.WaitForSteamSignIn(IncrementalMods.SteamSignInState, 20000,
                    delegate { Status("Waiting for Steam to sign in...", 0); }, Thread.Sleep) == 0)
                    throw new IOException(IncrementalMods.SteamSignInText);
                IncrementalMods.RestoreVanillaLua(game, Log);
                SyncMods(native);
                // An install failure is logged and the launch goes on without it.
                try { IncrementalMods.InstallPzopt(game, Status, Log); }
                catch (Exception e) { Log("PZ Optimization was not installed: " + e.Message); }
                string launchFile = Path.Combine(game, ConsoleSetup.LaunchSettings);
                Status("Preparing the launch...", 100);
                // The settings are rewritten first, because Launch reads launchFile to build the
                // game's arguments.
                PrepareLaunch(launchFile);
                Launch(launchFile);
            });
        }

        private void SyncMods(bool native)
        {
            if (native) { IncrementalMods.SyncNative(zomboid, game, Status, Log); return; }
            // Sync runs when verification is needed. If the mods already match the current
            // release, only skipped cleanups are handled. Otherwise only the changed mods are
            // synced.
            if (IncrementalMods.InspectInstallation(zomboid) == IncrementalMods.InstallationKind.NeedsVerification) IncrementalMods.Sync(zomboid, Status, Log);
            else if (IncrementalMods.MatchesCurrentRelease(zomboid, Status, Log)) IncrementalMods.CleanupsSkipped(zomboid, Log);
            else IncrementalMods.SyncChanged(zomboid, Status, Log);
        }

        /// <summary>
        /// Entry i turns on ClientAgentSetup.All[i]. If All ever has more entries than this array,
        /// the loop in PrepareLaunch throws IndexOutOfRangeException.
        /// </summary>
        private static readonly bool[] AgentsEnabled =
        {
            IncrementalMods.BootFastEnabled, IncrementalMods.ZombieGateEnabled, IncrementalMods.AnimFastEnabled,
            IncrementalMods.SnowFastEnabled, IncrementalMods.KahluaJitEnabled, IncrementalMods.JavaCallEnabled,
            IncrementalMods.DepthCacheEnabled, IncrementalMods.PhysicsGateEnabled, IncrementalMods.LightStampEnabled,
            IncrementalMods.LightChecksEnabled, IncrementalMods.VehicleGateEnabled, IncrementalMods.MpEvalEnabled,
            IncrementalMods.HordeWaitsEnabled
        };

        private void PrepareLaunch(string launchFile)
        {
            if (IncrementalMods.PlayableConsolesEnabled) ConsoleSetup.Prepare(game, zomboid, Log);
            else ConsoleSetup.Disable(game);
            // The ZombieBuddy and PZ Optimization tuning entries are stripped before any later
            // step edits the settings.
            ConsoleSetup.StripZombieBuddy(launchFile);
            ConsoleSetup.StripPzoptTuning(launchFile);
            LoginSetup.Prepare(game, zomboid, IncrementalMods.LoginRuntimeEnabled, IncrementalMods.LoginRuntimeSha256, Log);
            LuaWarmSetup.Prepare(game, zomboid, IncrementalMods.LuaWarmEnabled, IncrementalMods.LuaWarmSha256, Log);
            for (int i = 0; i < ClientAgentSetup.All.Length; i++) ClientAgentSetup.Prepare(game, zomboid, ClientAgentSetup.All[i], AgentsEnabled[i], Log);
            ClientAgentSetup.PrepareSimLod(game, zomboid, IncrementalMods.SimLodEnabled, Log);
            ClientAgentSetup.PrepareJoinProfiler(game, zomboid, IncrementalMods.JoinProfilerEnabled, Log);
            IncrementalMods.EnsureUiRetained(zomboid, Log, game);
            IncrementalMods.EnsureTexCompressDriver(Log, game);
            if (IncrementalMods.UiFps30Enabled) IncrementalMods.EnsureUiRenderFps(zomboid, Log);
            IncrementalMods.EnsurePzoptStockGc(zomboid, Log);
            IncrementalMods.KeepTextureCompression(zomboid, Log, IncrementalMods.TextureCompressionEnabled);
            IncrementalMods.KeepTexCache(zomboid, Log);
            IncrementalMods.KeepUncapped(zomboid, Log, IncrementalMods.KeepUncappedEnabled);
            IncrementalMods.PrepareCleanDefaultMods(zomboid, Log, IncrementalMods.MenuModsFromReceipt(zomboid));
            // An unset preference counts as on here, just as the Optimizations page shows it.
            if (IncrementalMods.RecommendedMemoryPreference(game) != false)
            {
                double freeMB = MemoryMB(true);
                // MemoryMB(false) picks the table heap, and FitHeapMB then fits that heap against
                // the MemoryMB(true) figure.
                int tableMB = LaunchHeap.ChooseHeapMB(MemoryMB(false));
                int heapMB = LaunchHeap.FitHeapMB(tableMB, freeMB);
                string line = LaunchHeap.Apply(launchFile, heapMB);
                // A non-null line from Apply is logged in place of the default sentence.
                Log(line ?? "Memory: the game gets " + LaunchHeap.GbText(heapMB) + ".");
                string fit = LaunchHeap.FitLine(tableMB, heapMB, freeMB);
                // The fit note is logged only when FitLine returns one and MemoryNotice is on.
                if (fit != null && Optimizations.IsOn(zomboid, Optimizations.Find("MemoryNotice"))) Log(fit);
            }
            if (Optimizations.IsOn(zomboid, Optimizations.Find("DriveNotice")))
            {
                string root = Path.GetPathRoot(Path.GetFullPath(game));
                DriveType drive = new DriveInfo(root).DriveType;
                // Network and removable drives are named by type. A fixed drive counts as "hard"
                // only when SeeksSlowly says so. Any other case logs nothing.
                string kind = drive == DriveType.Network ? "network" : drive == DriveType.Removable ? "removable"
                    : drive == DriveType.Fixed && SeeksSlowly(root) ? "hard" : null;
                if (kind != null) Log("Slow drive: the game is on a " + kind + " drive, so loading takes longer.");
            }
            // LaunchGuard runs after every other edit, so it checks the final launch settings, and
            // each removal is logged.
            foreach (string removed in LaunchGuard.Clean(launchFile, game)) Log("Launch settings: removed " + removed + ".");
            Log(ConsoleSetup.GcModeLine(launchFile, zomboid));
            Log(Optimizations.PlayLine(zomboid));
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code, int[] query, int querySize, int[] answer, int answerSize, out int returned, IntPtr overlapped);

        /// <summary>
        /// True when the storage device under a fixed drive reports a seek penalty (a spinning
        /// disk): IOCTL_STORAGE_QUERY_PROPERTY for StorageDeviceSeekPenaltyProperty. Where the
        /// question cannot be asked (no rights, or Mono) the answer is false.
        /// </summary>
        private static bool SeeksSlowly(string root)
        {
            try
            {
                // "C:\" becomes "\\.\C:", the volume device. An access mask of 0 opens the device
                // for queries only, without reading or writing it.
                using (SafeFileHandle device = CreateFile("\\\\.\\" + root.TrimEnd('\\'), 0, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero))
                {
                    int[] answer = new int[3];
                    int returned;
                    // The query is PropertyId 7 with QueryType 0 (standard query). The answer
                    // holds Version, Size and then the one-byte IncursSeekPenalty at byte 8.
                    // returned >= 9 checks that byte was filled, and answer[2] & 0xFF reads it.
                    return !device.IsInvalid && DeviceIoControl(device, 0x2D1400, new[] { 7, 0, 0 }, 12, answer, 12, out returned, IntPtr.Zero)
                        && returned >= 9 && (answer[2] & 0xFF) != 0;
                }
            }
            catch (Exception) { return false; }
        }

        private void Launch(string launchFile)
        {
            // The game writes its own log here, and GameOutput reads it after exit.
            string gameLog = Path.Combine(zomboid, "valtario-pzexe.log");
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(game, "ProjectZomboid64.exe"),
                IncrementalMods.DirectLaunchArguments(launchFile, gameLog));
            start.WorkingDirectory = game;
            // The launch environment and JRE path are added first, then cleaned, with LaunchGuard
            // last so every removal it makes is logged.
            IncrementalMods.ApplyLaunchEnvironment(start);
            IncrementalMods.ApplyJrePath(start, game);
            ConsoleSetup.CleanJavaEnvironment(start);
            foreach (string removed in LaunchGuard.CleanEnvironment(start, game)) Log("Java environment: removed " + removed + ".");
            // User and machine are read once here and used by every Watch call and by JoinProfile
            // after exit.
            string user = Environment.UserName, machine = Environment.MachineName;
            DateTime startedUtc;
            ConsoleWatchState state;
            int exitCode;
            // The lock covers only the run itself; the work after exit happens once it is
            // released.
            using (new PlayLock(game))
            {
                startedUtc = DateTime.UtcNow;
                // LastCopyUtc starts at launch, so the first console send is timed from the start
                // of the game.
                state = new ConsoleWatchState(startedUtc);
                using (Process process = Process.Start(start))
                {
                    // The try below ends with a finally that clears gameRunning, even when
                    // WaitForExit throws.
                    gameRunning = true;
                    Status("Project Zomboid is running.", 100);
                    Log("Project Zomboid started.");
                    try
                    {
                        while (!process.WaitForExit(5000)) Watch(state, startedUtc, true, 0, user, machine);
                        // Read only after WaitForExit has returned true, so the exit code is
                        // available.
                        exitCode = process.ExitCode;
                    }
                    finally { gameRunning = false; }
                }
            }
            Log("Project Zomboid closed (exit code " + exitCode + ").");
            // Crash facts are gathered only for a nonzero exit and cover the time since
            // startedUtc.
            if (exitCode != 0) foreach (string fact in IncrementalMods.CrashFacts(game, zomboid, startedUtc)) Log(fact);
            string output = GameOutput(gameLog);
            // When the output shows an agent failed to load, safe mode removes the entries it
            // names from the launch settings.
            if (LaunchGuard.IsAgentLoadFailure(output))
                foreach (string removed in LaunchGuard.SafeMode(launchFile, game, output)) Log("Safe mode: removed " + removed + " from the launch settings.");
            foreach (string line in ClientAgentSetup.BootFastPreloadLines(zomboid, startedUtc)) Log(line);
            JoinProfile.AfterExit(zomboid, user, machine, Log);
            IncrementalMods.RestorePlayerDefaultMods(zomboid, Log);
            // The final call passes alive false and the exit code, so NextConsoleSend can choose a
            // last send after exit.
            Watch(state, startedUtc, false, exitCode, user, machine);
            Status(exitCode == 0 ? "Project Zomboid closed." : "Project Zomboid stopped with exit code " + exitCode + ". The log says what happened.", 0);
        }

        private static string GameOutput(string path)
        {
            try
            {
                // FileShare.ReadWrite lets the file open while another process still holds it for
                // writing. A missing file ends in the catch, which returns "".
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (MemoryStream text = new MemoryStream())
                {
                    // Only the last 1 MiB of a long log is read.
                    if (file.Length > 1048576) file.Seek(-1048576, SeekOrigin.End);
                    file.CopyTo(text);
                    // After a seek, the text may start in the middle of a UTF-8 sequence; the
                    // decoder replaces those bytes with the replacement character.
                    return Encoding.UTF8.GetString(text.ToArray());
                }
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// One look at the running (or just stopped) game: answers an in-game log request and
        /// sends the console when NextConsoleSend gives a reason and sharing is on.
        /// </summary>
        private void Watch(ConsoleWatchState state, DateTime startedUtc, bool alive, int exitCode, string user, string machine)
        {
            // One timestamp serves the log request, the send decision and Copied.
            DateTime now = DateTime.UtcNow;
            IncrementalMods.AnswerLogRequest(zomboid, IncrementalMods.ConsoleUploadUrl, alive, now, state, user, machine);
            long length = IncrementalMods.ConsoleLength(zomboid);
            string reason = IncrementalMods.NextConsoleSend((now - startedUtc).TotalMinutes, alive, state.SentFive, state.SentTen,
                !alive, exitCode, state.SecondsSinceCopy(now), state.GrownBytes(length));
            if (reason == null) return;
            // Each flag makes its timed send happen once per run.
            if (reason == "5 minutes") state.SentFive = true;
            else if (reason == "10 minutes") state.SentTen = true;
            // The copy time and baseline length are reset before the privacy check, so a decline
            // still restarts the timing.
            state.Copied(now, length);
            // With sharing off, the console is never read or uploaded.
            if (!DiagnosticPrivacy.Allowed(zomboid)) return;
            try
            {
                IncrementalMods.ConsoleRecord record = IncrementalMods.ReadConsoleTail(Path.Combine(zomboid, "console.txt"), IncrementalMods.LoadOrCreateConsoleClientId(zomboid));
                // A tail whose hash matches the last one sent is not sent again.
                if (record == null || record.Sha256 == IncrementalMods.RememberedConsoleSha(zomboid)) return;
                record.WindowsUser = IncrementalMods.ConsoleIdentityLabel(user);
                record.Machine = IncrementalMods.ConsoleIdentityLabel(machine);
                record.When = reason;
                int code = IncrementalMods.UploadConsole(record);
                // Only 200 or 204 count as delivered, and only then is the hash remembered, so a
                // failed tail can go out again at the next reason.
                if (code == 200 || code == 204)
                {
                    IncrementalMods.RememberConsoleSha(zomboid, record.Sha256);
                    Log("Game console sent (" + reason + ").");
                }
                else Log("Game console not sent (" + reason + "): " + IncrementalMods.LogUploadFailedText(code) + ".");
            }
            catch (Exception e) { Log("Game console not sent (" + reason + "): " + e.Message); }
        }
    }
}
