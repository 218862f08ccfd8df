/*
 * Builds the launcher window, with a Play tab (game folder chooser, action buttons, two
 * checkboxes, a status line with a progress bar and a read-only log) and an Optimizations tab.
 * When the window is first shown, Start restores the default mods and looks for the game through
 * Steam's registry keys and libraryfolders.vdf, or asks for the folder. It then shows the install
 * state. UseGame stores the game folder that later jobs read. Long jobs go through Run on a
 * background thread, one at a time behind the busy flag, and report back through Ui, which posts
 * to the window only while its handle exists. Log writes each line to the launcher log file and
 * also adds it to the on-screen box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ElvaLio
{
    // The launcher's main window: the Play page with its log, and the Optimizations page.
    public sealed partial class ModernLauncherForm : Form
    {
        /// <summary>
        /// The user's Zomboid folder under the profile; the marker files, the default mods, the
        /// launcher log and the uploads are all read or written relative to it.
        /// </summary>
        private readonly string zomboid = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid");
        /// <summary>
        /// Null until UseGame runs, so RemoveMods checks it before touching game files; jobs read
        /// it from the worker thread.
        /// </summary>
        private string game;
        /// <summary>
        /// Read and written only on the UI thread: Run sets it from a click handler and clears it
        /// inside a Ui post, so it needs no lock.
        /// </summary>
        private bool busy;
        private volatile bool gameRunning;
        private readonly Label gameLabel = new Label();
        private readonly Button choose = new Button();
        private readonly Button play = new Button();
        private readonly Button removeMods = new Button();
        private readonly Button media = new Button();
        private readonly CheckBox workshop = new CheckBox();
        private readonly CheckBox share = new CheckBox();
        private readonly Button sendLog = new Button();
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly TextBox logBox = new TextBox();

        public ModernLauncherForm()
        {
            Text = "Valtario Launcher " + ReleaseInfo.Version + " (build " + IncrementalMods.LauncherBuild + ")";
            ClientSize = new Size(860, 640); StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10F);
            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            TabPage page = new TabPage("Play");
            tabs.TabPages.Add(page);
            tabs.TabPages.Add(OptimizationsPage());
            Controls.Add(tabs);

            page.Controls.Add(new Label { Text = "Game folder:", Location = new Point(12, 15), AutoSize = true });
            gameLabel.SetBounds(110, 15, 610, 22); gameLabel.AutoEllipsis = true; page.Controls.Add(gameLabel);
            choose.Text = "Choose..."; choose.SetBounds(730, 10, 100, 30); choose.Click += delegate { ChooseGame(); }; page.Controls.Add(choose);
            play.Text = "Play"; play.SetBounds(12, 48, 180, 44); play.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            play.Click += delegate { Play(); }; page.Controls.Add(play);
            removeMods.Text = "Remove mods"; removeMods.SetBounds(210, 55, 130, 32); removeMods.Click += delegate { RemoveMods(); }; page.Controls.Add(removeMods);
            media.Text = "Movies && TV..."; media.SetBounds(350, 55, 130, 32);
            media.Click += delegate { OpenDialog(delegate { return new MediaLibraryForm(game); }); }; page.Controls.Add(media);
            workshop.Text = "Let Steam download the mods (Workshop)"; workshop.SetBounds(12, 100, 330, 26);
            // Reflects only whether the marker file exists at construction; nothing on this page
            // attaches a handler to it.
            workshop.Checked = File.Exists(Path.Combine(zomboid, ".valtario-native-workshop.json")); page.Controls.Add(workshop);
            share.Text = "Share diagnostic logs"; share.SetBounds(350, 100, 190, 26);
            // Checked is set before CheckedChanged is attached, so loading the stored choice does
            // not call SetSharing and write it straight back.
            share.Checked = DiagnosticPrivacy.Allowed(zomboid); share.CheckedChanged += delegate { SetSharing(); }; page.Controls.Add(share);
            sendLog.Text = "Send launcher log"; sendLog.SetBounds(550, 97, 160, 32); sendLog.Click += delegate { SendLauncherLog(); }; page.Controls.Add(sendLog);
            status.SetBounds(12, 136, 818, 42); status.AutoEllipsis = true; page.Controls.Add(status);
            progress.SetBounds(12, 180, 818, 10); page.Controls.Add(progress);
            logBox.SetBounds(12, 198, 812, 400); logBox.Multiline = true; logBox.ReadOnly = true; logBox.ScrollBars = ScrollBars.Both;
            logBox.WordWrap = false; logBox.Font = new Font(FontFamily.GenericMonospace, 9F); page.Controls.Add(logBox);

            // Attached before Shown fires, so IncrementalMods' trace lines from Start onward land
            // in the same file and box.
            IncrementalMods.Trace = Log;
            // Start waits for Shown so the handle exists, meaning its Ui posts are not dropped and
            // ChooseGame's dialog has an owner.
            Shown += delegate { Start(); };
        }

        /// <summary>
        /// Worker threads post to the window; before the handle exists or after it closed the
        /// update is dropped.
        /// </summary>
        private void Ui(Action action)
        {
            // BeginInvoke queues the action without waiting, so a worker never blocks on the UI
            // thread; without the guard, a post during teardown would throw.
            if (!IsDisposed && IsHandleCreated) BeginInvoke(action);
        }

        private void Log(string line)
        {
            // The file write happens on the caller's thread and is kept even when the on-screen
            // update is dropped.
            IncrementalMods.WriteLauncherLog(zomboid, line);
            Ui(delegate
            {
                logBox.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + line + Environment.NewLine);
                // Moving the caret to the end before ScrollToCaret keeps the newest line in view.
                logBox.SelectionStart = logBox.TextLength;
                logBox.ScrollToCaret();
            });
        }

        private void Status(string text, int percent)
        {
            // ProgressBar.Value throws outside its 0–100 range, so the value is clamped first: 150
            // shows as 100 and -5 as 0.
            Ui(delegate { status.Text = text; progress.Value = Math.Max(0, Math.Min(100, percent)); });
        }

        private static double MemoryMB(bool free)
        {
            try
            {
                Microsoft.VisualBasic.Devices.ComputerInfo info = new Microsoft.VisualBasic.Devices.ComputerInfo();
                // Divides by 1048576 (bytes per MiB), so 17179869184 bytes of RAM gives 16384; any
                // failure reading memory gives 0.
                return (free ? info.AvailablePhysicalMemory : info.TotalPhysicalMemory) / 1048576.0;
            }
            catch (Exception) { return 0; }
        }

        // --- Start ------------------------------------------------------------

        private void Start()
        {
            Log("Valtario Launcher " + ReleaseInfo.Version + " started.");
            // A failed restore is only logged, so start-up continues to the game lookup.
            try { IncrementalMods.RestorePlayerDefaultMods(zomboid, Log); }
            catch (Exception e) { Log("Default mods not restored: " + e.Message); }
            // A running mark still present at start means the previous game session ended without
            // its cleanup, so AfterExit handles it now.
            if (JoinProfile.IsRunningMarked(zomboid)) JoinProfile.AfterExit(zomboid, Environment.UserName, Environment.MachineName, Log);
            string found = FindGame();
            if (found != null) UseGame(found);
            else
            {
                Log("Project Zomboid was not found in the Steam libraries. Choose the game folder.");
                ChooseGame();
            }
            // Runs after the game lookup in both branches, so the button text and status line
            // match the Zomboid folder even when no game was chosen.
            ShowInstallation(true);
            // Main sets Restarted when this process was started by the launcher update with the
            // play flag, so Play continues without another click.
            if (PlayUpdate.Restarted) Play();
        }

        /// <summary>
        /// The game in a Steam library: the Steam folders from the registry, then the libraries
        /// libraryfolders.vdf lists.
        /// </summary>
        private static string FindGame()
        {
            // Collects Steam roots from both hives and both registry views (native and
            // WOW6432Node), under SteamPath and InstallPath; the same folder may appear more than
            // once, and a key that cannot be read is skipped.
            List<string> libraries = new List<string>();
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                foreach (string view in new[] { "Software\\Valve\\Steam", "Software\\WOW6432Node\\Valve\\Steam" })
                {
                    try
                    {
                        using (RegistryKey key = hive.OpenSubKey(view))
                            if (key != null) foreach (string name in new[] { "SteamPath", "InstallPath" })
                            {
                                string steam = key.GetValue(name) as string;
                                if (!string.IsNullOrEmpty(steam)) libraries.Add(steam);
                            }
                    }
                    catch (Exception) { }
                }
            // Iterates over a snapshot because the loop body appends to libraries, and enumerating
            // a List while adding to it throws.
            foreach (string steam in libraries.ToArray())
            {
                try
                {
                    string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                    if (File.Exists(vdf))
                        foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                            libraries.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
                }
                catch (Exception) { }
            }
            // The first match in collection order wins, so the registry roots are tried before the
            // libraries listed in the VDF; null when no library has ProjectZomboid64.json.
            foreach (string library in libraries)
            {
                string folder = Path.Combine(library, "steamapps", "common", "ProjectZomboid");
                if (File.Exists(Path.Combine(folder, "ProjectZomboid64.json"))) return Path.GetFullPath(folder);
            }
            return null;
        }

        private void ChooseGame()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose the Project Zomboid game folder (it holds ProjectZomboid64.json).";
                // Cancel keeps the current game folder, which at start-up leaves game null.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (!File.Exists(Path.Combine(dialog.SelectedPath, "ProjectZomboid64.json")))
                {
                    Status("That folder has no ProjectZomboid64.json. Choose the Project Zomboid game folder.", 0);
                    return;
                }
                UseGame(dialog.SelectedPath);
            }
        }

        private void UseGame(string folder)
        {
            game = folder;
            gameLabel.Text = folder;
            Log("Game folder: " + folder);
            try { RetiredComponents.Cleanup(game, Log); }
            catch (Exception e) { Log("Retired downloader cleanup skipped: " + e.Message); }
            // RecommendedMemoryPreference is tested with != false, so both true and null cap the
            // heap and only an explicit false skips it; the cap uses total physical memory in MB.
            try { if (IncrementalMods.RecommendedMemoryPreference(game) != false) LaunchHeap.CapPlayerFile(game, MemoryMB(false), Log); }
            catch (Exception e) { Log("Memory: " + e.Message); }
            RefreshOptimizations();
        }

        private void ShowInstallation(bool withStatus)
        {
            IncrementalMods.InstallationKind kind = IncrementalMods.InspectInstallation(zomboid);
            // Reads "Install" only for Missing; any other kind reads "Play".
            play.Text = kind == IncrementalMods.InstallationKind.Missing ? "Install" : "Play";
            // Run's end passes false here, so the job's last status message stays on screen.
            if (withStatus) Status(kind == IncrementalMods.InstallationKind.Missing ? "The server's mods are not installed yet. Press Install."
                : kind == IncrementalMods.InstallationKind.NeedsVerification ? "The server's mods will be checked when you press Play."
                : "Ready to play.", 0);
        }

        // --- Jobs -------------------------------------------------------------

        /// <summary>
        /// Runs one job at a time off the UI thread; its error is shown in the status line and
        /// the log, and the buttons come back when it ends.
        /// </summary>
        private void Run(string what, Action job)
        {
            // A second click while a job runs is ignored rather than queued.
            if (busy) return;
            busy = true;
            // Only these four buttons are disabled; the media button and both checkboxes stay
            // usable during a job.
            play.Enabled = removeMods.Enabled = sendLog.Enabled = choose.Enabled = false;
            Thread worker = new Thread(delegate()
            {
                // A job's exception never escapes the thread; it becomes the status line and a log
                // line, and the Ui post below runs after success or failure alike.
                try { job(); }
                catch (Exception e)
                {
                    Status(e.Message, 0);
                    Log(what + " stopped: " + e.Message);
                }
                Ui(delegate
                {
                    busy = false;
                    play.Enabled = removeMods.Enabled = sendLog.Enabled = choose.Enabled = true;
                    ShowInstallation(false);
                    RefreshOptimizations();
                });
            });
            // A background thread does not keep the process alive, so closing the window ends the
            // launcher even mid-job.
            worker.IsBackground = true;
            worker.Start();
        }

        private void OpenDialog(Func<Form> make)
        {
            // The dialog is disposed when it closes; an exception from building it or showing it
            // goes to the status line and the log.
            try { using (Form dialog = make()) dialog.ShowDialog(this); }
            catch (Exception e) { Status(e.Message, 0); Log(e.Message); }
        }

        private void SetSharing()
        {
            try { DiagnosticPrivacy.SetAllowed(zomboid, share.Checked); Log("Share diagnostic logs: " + (share.Checked ? "on" : "off") + "."); }
            catch (Exception e) { Status(e.Message, 0); }
        }

        private void SendLauncherLog()
        {
            Run("Send launcher log", delegate
            {
                Status("Sending the launcher log...", 50);
                int code = IncrementalMods.UploadLauncherLog(zomboid, Environment.UserName, Environment.MachineName);
                // Maps the result code: the Disabled sentinel means sharing is off, 0 means
                // nothing new, 200 or 204 means sent, and any other code is described by
                // LogUploadFailedText.
                string text = code == DiagnosticPrivacy.Disabled ? "Launcher log not sent: Share diagnostic logs is off."
                    : code == 0 ? "Launcher log: nothing new to send."
                    : code == 200 || code == 204 ? "Launcher log sent."
                    : "Launcher log not sent: " + IncrementalMods.LogUploadFailedText(code) + ".";
                // Shown, not logged: a line in the launcher log would be new content for the next send.
                Status(text, 100);
            });
        }

        private void RemoveMods()
        {
            if (MessageBox.Show(this, "Remove the server's mods and the launcher's helpers from the game? Files you edited are kept.",
                "Remove mods", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            Run("Remove mods", delegate
            {
                // Status and Log are passed in so removal reports its progress through the same
                // thread-safe posts.
                IncrementalMods.RemovalResult result = IncrementalMods.RemoveMods(zomboid, Status, Log);
                // For example, 12 removed, 2 edited and the signed list used gives "Removed 12 mod
                // file(s); kept 2 edited file(s) (matched against the signed release list)."
                string text = "Removed " + result.removed + " mod file(s)"
                    + (result.edited > 0 ? "; kept " + result.edited + " edited file(s)" : "")
                    + (result.usedSignedList ? " (matched against the signed release list)." : ".");
                // The game-folder helpers are removed only when a game folder has been chosen; the
                // Zomboid-folder removal above runs either way.
                if (game != null)
                {
                    ClientAgentSetup.RemoveJars(game, Log);
                    LoginSetup.Remove(game);
                    ConsoleSetup.Disable(game);
                }
                Status(text, 100);
                Log(text);
            });
        }

        /// <summary>
        /// The launcher update before Play: the signed launcher release against the running file,
        /// staged beside it and started with the play flag.
        /// </summary>
        internal class UpdateSteps : PlayUpdate.IPlaySteps
        {
            /// <summary>
            /// Path of the running launcher executable, which is both hashed and replaced by the
            /// update.
            /// </summary>
            private readonly string exe;
            private readonly Action<string> status, log;

            public UpdateSteps(string exe, Action<string> status, Action<string> log)
            {
                this.exe = exe; this.status = status; this.log = log;
            }

            /// <summary>
            /// Virtual, like Stage and Restart, so a subclass can replace the network, staging and
            /// restart steps; the release check is bounded by PlayUpdate.CheckTimeoutMs.
            /// </summary>
            public virtual bool Check(out string sha, out int size) { return IncrementalMods.TryReadLauncherVersion(out sha, out size, PlayUpdate.CheckTimeoutMs); }
            /// <summary>
            /// The launcher counts as current only when the running file's hash equals the released
            /// sha exactly.
            /// </summary>
            public bool IsCurrent(string sha) { return IncrementalMods.Hash(exe) == sha; }
            public virtual string Stage(string sha, int size) { return IncrementalMods.InstallLauncherUpdate(exe, sha, size); }
            /// <summary>
            /// Starts the staged copy with the play flag set, which is what Main later reads back
            /// through PlayUpdate.HasFlag.
            /// </summary>
            public virtual void Restart(string staged) { IncrementalMods.StartStagedLauncher(staged, true); }
            public void Status(string text) { status(text); }
            public void Log(string text) { log(text); }
        }
    }
}
