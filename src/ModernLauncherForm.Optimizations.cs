/*
 * Builds the Optimizations tab and keeps it in step with the settings on disk. Every checkbox and
 * button hands its edit to Change, which runs it, reloads all controls through
 * RefreshOptimizations and then shows the result in note. While that reload assigns Checked
 * values, the refreshing flag makes the CheckedChanged handlers it fires return without writing
 * anything back. The rows and states lists are filled in the order of Optimizations.All, and the
 * refresh pairs them with that list by index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ElvaLio
{
    // The Optimizations page: one row per optimization, faster loading, the join profile and
    // the memory choice.
    public sealed partial class ModernLauncherForm
    {
        /// <summary>
        /// Index i here matches Optimizations.All[i]; RefreshOptimizations depends on that pairing.
        /// </summary>
        private readonly List<CheckBox> rows = new List<CheckBox>();
        private readonly List<Label> states = new List<Label>();
        private readonly Label note = new Label();
        private readonly CheckBox texCache = new CheckBox();
        private readonly Label texCacheSize = new Label();
        private readonly Label depthCache = new Label();
        private readonly CheckBox joinProfile = new CheckBox();
        private readonly CheckBox memory = new CheckBox();
        /// <summary>
        /// Set only during RefreshOptimizations, so programmatic Checked changes do not loop back
        /// into Change.
        /// </summary>
        private bool refreshing;

        private TabPage OptimizationsPage()
        {
            TabPage page = new TabPage("Optimizations") { AutoScroll = true };
            int y = 10;
            foreach (Optimization o in Optimizations.All)
            {
                Optimization row = o;
                CheckBox box = new CheckBox { Text = o.Description, AutoEllipsis = true };
                box.SetBounds(12, y, 640, 24);
                // Returning null makes Change show only the running or next-play text after the
                // change.
                box.CheckedChanged += delegate { Change(delegate { Optimizations.Set(zomboid, row, box.Checked); return null; }); };
                Label state = new Label();
                state.SetBounds(660, y + 3, 160, 22);
                rows.Add(box); states.Add(state);
                page.Controls.Add(box); page.Controls.Add(state);
                y += 26;
            }
            Button reset = new Button { Text = "Reset" };
            reset.SetBounds(12, y + 6, 100, 30);
            reset.Click += delegate
            {
                Change(delegate
                {
                    // With two removed names the note reads "Reset: removed A, B.", and the
                    // texture sentence is added only when ResetTexCache returns true.
                    string[] removed = Optimizations.Reset(zomboid);
                    string texture = IncrementalMods.ResetTexCache(zomboid) ? " The texture cache is back to automatic." : "";
                    return (removed.Length == 0 ? "Reset: every optimization was already at its default."
                        : "Reset: removed " + string.Join(", ", removed) + ".") + texture;
                });
            };
            page.Controls.Add(reset);
            // The note sits beside Reset and holds the text of the last Change, which may be an
            // error message.
            note.SetBounds(120, y + 6, 700, 40); page.Controls.Add(note);
            y += 52;

            page.Controls.Add(new Label { Text = "Faster loading: texture cache", Font = new Font(Font, FontStyle.Bold), Location = new Point(12, y), AutoSize = true });
            texCache.Text = "Use the texture cache"; texCache.SetBounds(12, y + 24, 300, 24);
            texCache.CheckedChanged += delegate { Change(delegate { IncrementalMods.SetTexCache(zomboid, texCache.Checked); return null; }); };
            page.Controls.Add(texCache);
            page.Controls.Add(new Label { Text = IncrementalMods.TexCacheWarning, Location = new Point(12, y + 50), Size = new Size(800, 40) });
            texCacheSize.SetBounds(12, y + 94, 400, 22); page.Controls.Add(texCacheSize);
            Button clearTex = new Button { Text = "Clear" };
            clearTex.SetBounds(420, y + 90, 90, 28);
            // The returned byte count is shown through Megabytes; for example 3145728 bytes freed
            // reads "3.0 MB freed."
            clearTex.Click += delegate { Change(delegate { return "Texture cache cleared: " + Megabytes(IncrementalMods.ClearTexCache(zomboid)) + " freed."; }); };
            page.Controls.Add(clearTex);
            y += 126;
            depthCache.SetBounds(12, y + 4, 400, 22); page.Controls.Add(depthCache);
            Button clearDepth = new Button { Text = "Clear" };
            clearDepth.SetBounds(420, y, 90, 28);
            clearDepth.Click += delegate { Change(delegate { return "Depth-map cache cleared: " + Megabytes(DepthCacheFiles.Clear(zomboid)) + " freed."; }); };
            page.Controls.Add(clearDepth);
            y += 40;

            joinProfile.Text = JoinProfile.CheckboxText; joinProfile.SetBounds(12, y, 810, 24);
            joinProfile.CheckedChanged += delegate { Change(delegate { JoinProfile.SetOptIn(zomboid, joinProfile.Checked); return null; }); };
            page.Controls.Add(joinProfile);
            page.Controls.Add(new Label { Text = JoinProfile.ExplainText, Location = new Point(30, y + 26), Size = new Size(790, 58) });
            y += 90;
            memory.Text = "Let the launcher choose the game's memory (recommended)"; memory.SetBounds(12, y, 810, 24);
            memory.CheckedChanged += delegate
            {
                Change(delegate
                {
                    // Throwing here puts the message in note, and the refresh then shows the box
                    // checked again, because a missing game folder counts as checked.
                    if (game == null) throw new InvalidOperationException("Choose the Project Zomboid game folder first.");
                    IncrementalMods.SetRecommendedMemoryPreference(game, memory.Checked);
                    return null;
                });
            };
            page.Controls.Add(memory);
            return page;
        }

        /// <summary>
        /// 1048576 bytes is one MiB; 5242880 gives "5.0 MB", always with a '.' because of the
        /// invariant culture.
        /// </summary>
        private static string Megabytes(long bytes)
        {
            return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>
        /// Applies one change from the page; the page is read back from disk afterwards, so a
        /// refused change shows its old state with the error.
        /// </summary>
        private void Change(Func<string> apply)
        {
            // Events raised by the refresh itself stop here.
            if (refreshing) return;
            string text;
            try
            {
                text = apply();
                // A returned message gets a space and then the running or next-play sentence,
                // chosen by gameRunning at the time of the change.
                text = (text == null ? "" : text + " ") + (gameRunning ? Optimizations.RunningText : Optimizations.NextPlayText);
            }
            catch (Exception e) { text = e.Message; }
            // The refresh runs after success and failure alike, so a refused change shows the
            // state on disk again.
            RefreshOptimizations();
            // Set after the refresh, so it replaces any memory error the refresh wrote into note.
            note.Text = text;
        }

        private void RefreshOptimizations()
        {
            refreshing = true;
            try
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    Optimization o = Optimizations.All[i];
                    rows[i].Checked = Optimizations.IsOn(zomboid, o);
                    // A row whose optimization has ReleaseOn false still shows its on or off state
                    // but cannot be clicked.
                    rows[i].Enabled = o.ReleaseOn;
                    states[i].Text = Optimizations.State(zomboid, o);
                }
                texCache.Checked = IncrementalMods.TexCacheIsOn(zomboid);
                // A failure to measure the cache is shown in the label, and the rest of the
                // refresh still runs.
                try { texCacheSize.Text = "Texture cache: " + Megabytes(IncrementalMods.TexCacheSize(zomboid)) + " on disk"; }
                catch (Exception e) { texCacheSize.Text = "Texture cache: " + e.Message; }
                depthCache.Text = "Depth-map cache: " + DepthCacheFiles.Label(zomboid);
                joinProfile.Checked = JoinProfile.IsOptedIn(zomboid);
                // A preference that is unset (null) or true shows as checked; only an explicit
                // false clears the box.
                try { memory.Checked = game == null || IncrementalMods.RecommendedMemoryPreference(game) != false; }
                catch (Exception e) { note.Text = e.Message; }
            }
            finally { refreshing = false; }
        }
    }
}
