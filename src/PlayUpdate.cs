/*
 * Decides whether to update the launcher when Play is pressed, and recognises the restart that
 * follows. Before checks for a different accepted release, stages it, writes a UTC timestamp
 * marker and asks the caller to restart. On the next start, ConsumeMarker counts the marker only
 * if the relaunch flag is present and the marker is at most 120 seconds old. It deletes the marker
 * either way.
 */
using System;
using System.Globalization;
using System.IO;

namespace ElvaLio
{
    // Update before Play: if a newer launcher exists, stage it, record a short
    // timestamp marker under LocalAppData, and relaunch. The time written in the
    // marker decides whether it was written a moment ago or much later, so any
    // error or being offline just plays the old launcher once, with no loop.
    public static class PlayUpdate
    {
        public const string Flag = "--play-after-update";
        public const string MarkerName = "play-after-update.json";
        public const double MaxAgeSeconds = 120;
        public const int CheckTimeoutMs = 5000;

        public static bool Restarted;

        /// <summary>
        /// The checks, staging, restart and messages are supplied by the caller, and Before only
        /// orders them and handles their failures.
        /// </summary>
        public interface IPlaySteps
        {
            bool Check(out string sha, out int size);
            bool IsCurrent(string sha);
            string Stage(string sha, int size);
            void Restart(string staged);
            void Status(string text);
            void Log(string text);
        }

        public static bool HasFlag(string[] args)
        {
            foreach (string a in args) if (a == Flag) return true;
            return false;
        }

        public static string StateDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Chadtopia");
        }

        /// <summary>
        /// The round-trip "o" format keeps the UTC kind, so ConsumeMarker can parse it back
        /// exactly.
        /// </summary>
        public static void WriteMarker(string dir, DateTime utcNow)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, MarkerName), utcNow.ToString(
                "o", CultureInfo.InvariantCulture));
        }

        public static bool ConsumeMarker(string dir, bool flag, DateTime utcNow)
        {
            string file = Path.Combine(dir, MarkerName);
            bool fresh = false;
            try
            {
                // Markers of 256 bytes or more are not read. Any read or parse error counts as
                // stale.
                if (File.Exists(file) && new FileInfo(file).Length < 256)
                {
                    DateTime stamped;
                    if (DateTime.TryParse(File.ReadAllText(file),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out stamped))
                    {
                        // For example, stamped 10:00:00Z and now 10:01:30Z gives an age of 90,
                        // which is fresh. An age of 130 is stale, and a negative age from a clock
                        // moved back is also stale.
                        double age = (utcNow - stamped.ToUniversalTime()).TotalSeconds;
                        fresh = age >= 0 && age <= MaxAgeSeconds;
                    }
                }
            }
            catch (Exception) { fresh = false; }
            // The marker is deleted whether or not it was fresh, so it is honoured at most once.
            try { if (File.Exists(file)) File.Delete(file); } catch (Exception) { }
            // Returns true only when the caller saw the flag on the command line and the marker
            // was fresh.
            return flag && fresh;
        }

        /// <summary>
        /// Returns true only once Restart has returned without throwing. Every failure is logged
        /// and returns false, so the caller plays with the current launcher.
        /// </summary>
        public static bool Before(IPlaySteps steps, string dir, bool alreadyRestarted)
        {
            string sha;
            int size;
            string staged;
            try
            {
                if (!steps.Check(out sha, out size)) { steps.Log(
                    "Launcher update check at Play failed, playing anyway."); return false; }
                if (steps.IsCurrent(sha)) return false;
                // After one restart, a launcher that still differs is not staged again, which
                // prevents a restart loop.
                if (alreadyRestarted) { steps.Log(
                    "Launcher still differs from the accepted release after a restart; playing without updating again."); return false; }
                steps.Status("Updating the launcher...");
                staged = steps.Stage(sha, size);
            }
            catch (Exception err)
            {
                steps.Log("Launcher update at Play skipped, playing anyway: " + err.Message);
                return false;
            }
            // The marker is written after staging and before the restart, so the relaunched
            // process finds it.
            try { WriteMarker(dir, DateTime.UtcNow); }
            catch (Exception err)
            {
                steps.Log("Launcher update at Play: cannot save the restart marker, playing anyway: " + err.Message);
                return false;
            }
            try
            {
                steps.Restart(staged);
                return true;
            }
            catch (Exception err)
            {
                // Clear the marker so the next manual launch does not play too.
                ConsumeMarker(dir, false, DateTime.UtcNow);
                steps.Log("Launcher update at Play failed, playing anyway: " + err.Message);
                return false;
            }
        }
    }
}
