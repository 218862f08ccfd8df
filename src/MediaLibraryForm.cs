/*
 * A window for choosing optional movie and TV titles, downloading or removing them through
 * OptionalMedia, and opening the game pack window. Each action hands its job to Work. Work runs it
 * on a thread-pool thread, disables the controls and creates a fresh cancellation source that the
 * Cancel button and window closing trigger. Background code reaches the controls only through Ui,
 * which posts to the UI thread, and Status reports progress the same way. List items are Row
 * objects whose text shows an installed mark, and RefreshRows redraws them after a job changes
 * that mark.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace ElvaLio
{
    public sealed class MediaLibraryForm : Form
    {
        private readonly CheckedListBox list = new CheckedListBox();
        private readonly Label message = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button download = new Button();
        private readonly Button refresh = new Button();
        private readonly Button remove = new Button();
        private readonly Button cancel = new Button();
        private readonly Button gamePack = new Button();
        private readonly string gameDir;
        private readonly string root;
        /// <summary>
        /// Exists only while a job runs. It is created in Work and disposed on the UI thread when
        /// the job ends.
        /// </summary>
        private CancellationTokenSource cancellation;
        private bool working;
        /// <summary>
        /// Set when the user closes the window during a job, so the window closes itself once the
        /// job finishes.
        /// </summary>
        private bool closing;
        public MediaLibraryForm() : this(null) { }
        public MediaLibraryForm(string gameFolder)
        {
            gameDir = gameFolder;
            root = OptionalMedia.Root;
            Text = "Chadtopia — Movies & TV";
            ClientSize = new Size(780, 460); StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10F);
            Controls.Add(new Label { Text = "Optional movies & TV", Font = new Font("Segoe UI", 18F, FontStyle.Bold), AutoSize = true, Location = new Point(18, 14) });
            Controls.Add(new Label { Text = "Choose titles to download. You can join without them. Find a media tape in-game to play a title.", Location = new Point(20, 55), Size = new Size(740, 46) });
            list.SetBounds(20, 104, 740, 245); list.CheckOnClick = true; list.HorizontalScrollbar = true; Controls.Add(list);
            download.Text = "Download chosen"; download.SetBounds(20, 360, 150, 32); download.Click += delegate { Download(); }; Controls.Add(download);
            refresh.Text = "Refresh library"; refresh.SetBounds(180, 360, 140, 32); refresh.Click += delegate { RefreshLibrary(); }; Controls.Add(refresh);
            remove.Text = "Remove chosen"; remove.SetBounds(330, 360, 140, 32); remove.Click += delegate { Remove(); }; Controls.Add(remove);
            gamePack.Text = "Game Pack..."; gamePack.SetBounds(480, 360, 110, 32); gamePack.Click += delegate { using (GamePackForm f = new GamePackForm(gameDir)) { f.ShowDialog(this); } }; Controls.Add(gamePack);
            cancel.Text = "Cancel download"; cancel.SetBounds(600, 360, 160, 32); cancel.Enabled = false; cancel.Click += delegate { if (cancellation != null) cancellation.Cancel(); }; Controls.Add(cancel);
            progress.SetBounds(20, 402, 740, 8); Controls.Add(progress);
            message.SetBounds(20, 419, 740, 36); message.Text = "Nothing downloads until you choose it."; Controls.Add(message);
            Shown += delegate { RefreshLibrary(); };
            // While a job runs, closing is refused and the job is cancelled; Work closes the
            // window later.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (working) { closing = true; if (cancellation != null) cancellation.Cancel(); e.Cancel = true; }
            };
        }
        /// <summary>
        /// Posts the action to the UI thread without waiting. Once the window is disposed or has no
        /// handle, the update is dropped.
        /// </summary>
        private void Ui(Action action)
        {
            if (!IsDisposed && IsHandleCreated) BeginInvoke(action);
        }
        private void Work(Action action)
        {
            // Only one job runs at a time. A second request while working is ignored without any
            // message.
            if (working) return;
            working = true;
            cancellation = new CancellationTokenSource();
            download.Enabled = refresh.Enabled = remove.Enabled = false;
            list.Enabled = gamePack.Enabled = false;
            cancel.Enabled = true;
            // Errors become the message text. Cancellation gets a fixed note, a WebException gets
            // a generic "not available" message, and anything else shows its own message.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error = null;
                try { action(); }
                catch (OperationCanceledException) { error = "Cancelled. Partial downloads are kept for resuming."; }
                catch (Exception ex) { error = ex is System.Net.WebException ? "The media library is not available right now. Try Refresh library later." : ex.Message; }
                Ui(delegate
                {
                    // State is reset on the UI thread, so working and cancellation never change
                    // underneath a button handler.
                    working = false; cancellation.Dispose(); cancellation = null;
                    download.Enabled = refresh.Enabled = remove.Enabled = true;
                    list.Enabled = gamePack.Enabled = true;
                    cancel.Enabled = false;
                    // A stopped job still redraws the marks of titles it finished before it stopped.
                    if (error != null) { RefreshRows(); message.Text = error; }
                    // Close runs after working is false, so FormClosing lets it through this time.
                    if (closing) Close();
                });
            });
        }
        private void Status(string text, int percent)
        {
            // Clamps to 0..100, because ProgressBar.Value throws outside the bar's range.
            Ui(delegate { message.Text = text; progress.Value = Math.Max(0, Math.Min(100, percent)); });
        }
        private sealed class Row
        {
            public OptionalMedia.Title Title; public bool Installed;
            /// <summary>
            /// ToString supplies the text the CheckedListBox shows, with a [Downloaded] prefix for
            /// installed titles.
            /// </summary>
            public override string ToString() { return (Installed ? "[Downloaded] " : "") + Title; }
        }
        private void RefreshLibrary()
        {
            Work(delegate
            {
                Status("Loading the media library...", 0);
                OptionalMedia.Catalogue catalog = OptionalMedia.Fetch(root);
                List<Row> rows = new List<Row>();
                // Installed state is read on the worker thread, and the list is then filled in a
                // single UI step.
                foreach (OptionalMedia.Title t in catalog.entries) rows.Add(new Row { Title = t, Installed = OptionalMedia.Installed(root, t) });
                Ui(delegate
                {
                    list.Items.Clear();
                    foreach (Row r in rows) list.Items.Add(r, false);
                    message.Text = rows.Count == 0 ? "No titles have been published yet." : "Choose any titles you want. Downloads are optional.";
                });
            });
        }
        /// <summary>
        /// Reassigning each item makes the list redraw its text from Row.ToString. The tick is read
        /// first and set again so the user's choices survive.
        /// </summary>
        private void RefreshRows()
        {
            for (int i = 0; i < list.Items.Count; i++)
            {
                Row row = (Row)list.Items[i]; bool chosen = list.GetItemChecked(i);
                list.Items[i] = row; list.SetItemChecked(i, chosen);
            }
        }
        private List<Row> Chosen()
        {
            List<Row> rows = new List<Row>();
            foreach (object o in list.CheckedItems) rows.Add((Row)o);
            return rows;
        }
        private void Download()
        {
            // Rows are captured on the UI thread before the job starts, so ticking items later
            // does not change the running job.
            List<Row> rows = Chosen();
            if (rows.Count == 0) { message.Text = "Tick one or more titles first."; return; }
            Work(delegate
            {
                // Installed is set only after Install returns, so a cancelled or failed title
                // keeps its old mark when the rows are redrawn.
                foreach (Row r in rows) { OptionalMedia.Install(root, r.Title, cancellation.Token, Status); r.Installed = true; }
                Ui(delegate { RefreshRows(); message.Text = "Your chosen titles are ready to watch in-game."; });
            });
        }
        private void Remove()
        {
            List<Row> rows = Chosen();
            if (rows.Count == 0) { message.Text = "Tick the titles you want to remove."; return; }
            if (MessageBox.Show(this, "Remove downloaded files for the chosen titles? Your in-game tapes are kept.", "Remove optional media", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            Work(delegate
            {
                int kept = 0;
                // Cancellation is checked only between titles, so a removal that has started runs
                // to completion. kept sums what OptionalMedia.Remove returns, and any nonzero
                // total adds the note about preserved files.
                foreach (Row r in rows) { cancellation.Token.ThrowIfCancellationRequested(); kept += OptionalMedia.Remove(root, r.Title); r.Installed = false; }
                Ui(delegate { RefreshRows(); message.Text = "Removed chosen downloads." + (kept > 0 ? " Modified files were preserved." : ""); });
            });
        }
    }
}
