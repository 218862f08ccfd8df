/*
 * Main first lets a staged launcher update finish and exit. Otherwise it deletes leftover update
 * files, records whether this start came from an update restart, and runs the launcher window.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ElvaLio
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // A staged "<exe>.new" copies itself over the launcher, starts it and ends here.
            try { if (IncrementalMods.FinishLauncherUpdate(args)) return; }
            catch (IOException e) { MessageBox.Show(e.Message, "Valtario"); return; }
            IncrementalMods.DeleteLauncherLeftovers(Application.ExecutablePath);
            PlayUpdate.Restarted = PlayUpdate.ConsumeMarker(PlayUpdate.StateDirectory(), PlayUpdate.HasFlag(args), DateTime.UtcNow);
            Application.EnableVisualStyles();
            Application.Run(new ModernLauncherForm());
        }
    }
}
