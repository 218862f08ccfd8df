/*
 * A Windows Forms window that lists consoles from a fetched game catalogue, lets the user tick
 * them, and downloads or removes their games in a cache folder. Every button routes through Work,
 * which runs one job at a time on a thread-pool thread, disables the controls, and re-enables them
 * on the UI thread when the job ends. Background code reaches the controls only through Ui, which
 * posts to the UI thread with BeginInvoke. A new cancellation source is created for each job and
 * shared with the Cancel button and the closing handler, so closing during a job cancels it and
 * waits for it to finish.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace ElvaLio {
    public sealed class GamePackForm : Form {
        private readonly string root;
        private readonly string cache;
        private CancellationTokenSource cancellation;
        private bool working;
        private bool closing;
        private readonly CheckedListBox list = new CheckedListBox();
        private readonly Label message = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button download = new Button();
        private readonly Button refresh = new Button();
        private readonly Button remove = new Button();
        private readonly Button cancel = new Button();
        public GamePackForm(string gameDir) {
            root = OptionalMedia.Root;
            // cache stays null when no game folder is given or CacheDir throws. Download and
            // Remove then refuse to start, and every row counts zero games present.
            try { cache = string.IsNullOrEmpty(gameDir) ? null : GamePack.CacheDir(gameDir); }
            catch (Exception) { cache = null; }
            Text = "Valtario — Game Pack";
            ClientSize = new Size(780, 420); StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10);
            Controls.Add(new Label { Text = "Game Pack", Font = new Font("Segoe UI", 18, FontStyle.Bold), AutoSize = true, Location = new Point(18, 14) });
            Controls.Add(new Label { Text = "Tick the consoles whose games you want. A cartridge plays only when its game is in your Game Pack; not every game is available yet. Nothing downloads until you press Download chosen.", Location = new Point(20, 55), Size = new Size(740, 46) });
            list.SetBounds(20, 104, 740, 200); list.CheckOnClick = true; list.HorizontalScrollbar = true;
            Controls.Add(list);
            download.Text = "Download chosen"; download.SetBounds(20, 316, 150, 32);
            download.Click += delegate { Download(); }; Controls.Add(download);
            refresh.Text = "Refresh library"; refresh.SetBounds(180, 316, 140, 32);
            refresh.Click += delegate { RefreshLibrary(); }; Controls.Add(refresh);
            remove.Text = "Remove chosen"; remove.SetBounds(330, 316, 140, 32); remove.Click += delegate { Remove(); }; Controls.Add(remove);
            cancel.Text = "Cancel download"; cancel.SetBounds(600, 316, 160, 32); cancel.Enabled = false;
            // This only signals the token. The running job stops at its next check of it, and Work
            // then resets the buttons.
            cancel.Click += delegate { if (cancellation != null) cancellation.Cancel(); }; Controls.Add(cancel);
            progress.SetBounds(20, 358, 740, 8); Controls.Add(progress);
            message.SetBounds(20, 375, 740, 36);
            message.Text = cache == null ? "Choose the Project Zomboid game folder in the launcher first." : "Nothing downloads until you choose it.";
            Controls.Add(message);
            Shown += delegate { RefreshLibrary(); };
            // While a job runs, the close is refused and closing is set, so Work's completion
            // callback calls Close again once the worker has stopped.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (working) { closing = true; if (cancellation != null) cancellation.Cancel(); e.Cancel = true; }
            };
        }

        /// <summary>
        /// The post is skipped when the form is disposed or has no window handle yet, so late
        /// updates from a worker are dropped instead of reaching BeginInvoke.
        /// </summary>
        private void Ui(Action action) { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); }

        /// <summary>
        /// A call made while a job is running returns without doing anything. The working flag and
        /// the cancellation source are set on the UI thread before the job is queued, so the Cancel
        /// button always has a source to signal.
        /// </summary>
        private void Work(Action action) {
            if (working) return;
            working = true; cancellation = new CancellationTokenSource();
            download.Enabled = refresh.Enabled = remove.Enabled = list.Enabled = false;
            cancel.Enabled = true;
            ThreadPool.QueueUserWorkItem(delegate {
                string error = null;
                // Exceptions become a message. Cancellation gets a note about resuming, a
                // WebException gets a generic library note, and anything else shows its own
                // Message.
                try { action(); }
                catch (OperationCanceledException) { error = "Cancelled. Partial downloads are kept for resuming."; }
                catch (Exception e) { error = e is WebException ? "The game library is not available right now. Try Refresh library later." : e.Message; }
                Ui(delegate {
                    // The source is disposed only here, on the UI thread, after the worker has
                    // finished with its token.
                    working = false; cancellation.Dispose(); cancellation = null;
                    download.Enabled = refresh.Enabled = remove.Enabled = list.Enabled = true;
                    cancel.Enabled = false;
                    if (error != null) message.Text = error;
                    if (closing) Close();
                });
            });
        }

        /// <summary>
        /// percent is clamped to 0..100 because ProgressBar.Value throws outside its range at the
        /// default bounds. For example, 130 shows full and -5 shows empty.
        /// </summary>
        private void Status(string text, int percent) { Ui(delegate { message.Text = text; progress.Value = Math.Max(0, Math.Min(100, percent)); }); }

        private void RefreshLibrary() {
            Work(delegate {
                Status("Loading the game library...", 0);
                OptionalMedia.Catalogue catalogue = OptionalMedia.Fetch(root);
                List<Row> rows = new List<Row>();
                // Rows follow the order of GamePack.Systems, not the catalogue's order. Consoles
                // whose system is not in that list, or that have no files, are left out.
                if (catalogue.GameList != null)
                    foreach (string system in GamePack.Systems)
                        foreach (GamePack.GameConsole item in catalogue.GameList)
                            if (item.system == system && item.files.Length > 0) rows.Add(new Row { Console = item, Cache = cache });
                string note = GamePack.Ignored.Length > 0 ? " (Some entries were ignored by this launcher version.)" : "";
                Ui(delegate {
                    list.Items.Clear();
                    foreach (Row row in rows) list.Items.Add(row, false);
                    message.Text = (rows.Count == 0 ? "No games have been published yet." : "Tick any consoles you want. Downloads are optional.") + note;
                });
            });
        }
        /// <summary>
        /// Assigning each item back to its slot makes the list call ToString again, so every row's
        /// download status is recomputed. The check state is read before the assignment and set
        /// again after it.
        /// </summary>
        private void RefreshRows() { for (int i = 0; i < list.Items.Count; i++) { object item = list.Items[i]; bool check = list.GetItemChecked(i); list.Items[i] = item; list.SetItemChecked(i, check); } }
        private List<Row> Chosen() { List<Row> rows = new List<Row>(); foreach (object item in list.CheckedItems) rows.Add((Row)item); return rows; }
        private void Download() {
            if (cache == null) { message.Text = "Choose the Project Zomboid game folder in the launcher first."; return; }
            List<Row> rows = Chosen(); if (rows.Count == 0) { message.Text = "Tick one or more consoles first."; return; }
            // Consoles install one after another, sharing the job's token and using Status as the
            // progress callback. Any exception stops the remaining installs, and then RefreshRows
            // is not called.
            Work(delegate { foreach (Row row in rows) GamePack.Install(cache, row.Console, cancellation.Token, Status); Ui(delegate { RefreshRows(); message.Text = "Your chosen games are ready."; }); });
        }
        private void Remove() {
            if (cache == null) { message.Text = "Choose the Project Zomboid game folder in the launcher first."; return; }
            List<Row> rows = Chosen(); if (rows.Count == 0) { message.Text = "Tick the consoles you want to remove."; return; }
            if (MessageBox.Show(this, "Remove the downloaded games of the ticked consoles? Files you added yourself are kept.", "Remove games", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            Work(delegate {
                // Cancellation is checked only between consoles, so a removal that has started
                // runs to its end. Any kept total above zero adds the note about preserved files.
                int kept = 0; foreach (Row row in rows) { cancellation.Token.ThrowIfCancellationRequested(); kept += GamePack.Remove(cache, row.Console); }
                Ui(delegate { RefreshRows(); message.Text = "Removed chosen games." + (kept > 0 ? " Other files were preserved." : ""); });
            });
        }
        /// <summary>
        /// ToString is the text the list shows, and Present is recalculated on every call. With 12
        /// files and 5 present, the row ends "5 of 12 downloaded". With 0 present it ends
        /// "Optional", and with 12 present it ends "Downloaded". Size is TotalBytes divided by
        /// 1048576 with one decimal, so 3,670,016 bytes shows 3.5 MB.
        /// </summary>
        private sealed class Row { public GamePack.GameConsole Console; public string Cache; public override string ToString() { int want = Cache == null ? 0 : GamePack.Present(Cache, Console), count = Console.files.Length; return GamePack.Label(Console.system) + " — " + count + " games, " + (GamePack.TotalBytes(Console) / 1048576.0).ToString("N1") + " MB — " + (want == count ? "Downloaded" : want > 0 ? want + " of " + count + " downloaded" : "Optional"); } }
    }
}
