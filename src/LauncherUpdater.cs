/*
 * Checks launcher update files against a signed release checkpoint and then starts them or swaps
 * them into place. Each public entry point uses the stored checkpoint and built-in verification
 * key, and forwards to an internal overload that takes both as arguments. Every path is first
 * passed through Ordinary, which rejects links. VerifyStream then checks size and SHA-256 against
 * the checkpoint's windows-x86_64 asset. Apply copies a staged file beside the target, verifies
 * it, and swaps it in with a backup, restoring that backup if the final check fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace ElvaLio
{
    public static class LauncherUpdater
    {
        public static string Checkpoint
        {
            get { return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Valtario", "accepted-launcher.json"); }
        }

        /// <summary>
        /// Walks from the full path up through each ancestor until GetDirectoryName returns null
        /// above the root. It throws if any component that exists is a reparse point. Components
        /// that do not exist yet, such as a .replace file, are skipped.
        /// </summary>
        public static void Ordinary(string path)
        {
            path = Path.GetFullPath(path);
            for (string current = path; !string.IsNullOrEmpty(current);
                current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) &&
                    (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Update paths cannot contain links: " + current);
            }
        }

        public static IncrementalMods.LauncherAsset Accepted()
        {
            return Accepted(Checkpoint, IncrementalMods.LauncherVerificationKey);
        }

        internal static IncrementalMods.LauncherAsset Accepted(string checkpoint, string key)
        {
            Ordinary(checkpoint);
            // A checkpoint that is missing or larger than 16384 bytes is refused before it is read
            // and parsed.
            if (!File.Exists(checkpoint) || new FileInfo(checkpoint).Length > 16384)
                throw new IOException("Missing signed launcher checkpoint. Check for updates again.");
            return IncrementalMods.VerifyLauncherRelease(
                File.ReadAllText(checkpoint), key).platforms["windows-x86_64"];
        }

        static void VerifyStream(Stream stream, IncrementalMods.LauncherAsset asset)
        {
            // Size is compared before hashing, so a file of the wrong length is rejected without
            // reading it. The hash is lowercase hex without dashes, and the position is rewound on
            // both sides so callers can copy or reuse the stream afterwards.
            if (stream.Length != asset.size)
                throw new IOException("Launcher update size changed.");
            stream.Position = 0;
            using (SHA256 hash = SHA256.Create())
            {
                string found = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (found != asset.sha256) throw new IOException("Launcher update hash changed.");
            }
            stream.Position = 0;
        }

        public static void Verify(string file)
        {
            Verify(file, Checkpoint, IncrementalMods.LauncherVerificationKey);
        }

        internal static void Verify(string file, string checkpoint, string key)
        {
            Ordinary(file);
            // FileShare.Read lets others read the file while it is held open but not write to it.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                VerifyStream(stream, Accepted(checkpoint, key));
        }

        public static int Handoff(string running, string[] args)
        {
            // Returns 0 when there is no handoff to do, otherwise the waiting process id. Accepted
            // forms are "--apply-update 4312" and "--apply-update 4312 --play-after-update", which
            // both yield 4312. A zero, negative or non-numeric id throws.
            bool explicitUpdate = args.Length != 0 && args[0] == "--apply-update";
            if (IncrementalMods.LauncherUpdateTarget(running) == null)
            {
                if (explicitUpdate) throw new IOException("Update handoff requires a staged .exe.new file.");
                return 0;
            }
            if (args.Length == 0) return 0;
            int pid;
            if (!explicitUpdate || (args.Length != 2 && (args.Length != 3 ||
                args[2] != PlayUpdate.Flag)) || !int.TryParse(args[1], out pid) || pid <= 0)
                throw new IOException("Invalid update handoff.");
            return pid;
        }

        public static void Launch(string file, string arguments)
        {
            Ordinary(file);
            // The stream stays open through Process.Start, so the verified bytes cannot be
            // rewritten between the check and the launch.
            using (FileStream bytes = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                VerifyStream(bytes, Accepted());
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = file;
                info.Arguments = arguments;
                info.WorkingDirectory = Path.GetDirectoryName(file);
                info.UseShellExecute = false;
                Process.Start(info);
            }
        }

        public static void Apply(string staged, string target)
        {
            Apply(staged, target, Checkpoint, IncrementalMods.LauncherVerificationKey);
        }

        internal static void Apply(string staged, string target, string checkpoint, string key)
        {
            string expected = IncrementalMods.LauncherUpdateTarget(staged);
            // The target must be the exact path that the staged name maps to, compared ignoring
            // case.
            if (expected == null || !string.Equals(Path.GetFullPath(target), expected, System.StringComparison.OrdinalIgnoreCase))
                throw new IOException("Refusing a different update target.");
            string replace = target + ".replace", previous = target + ".previous";
            Ordinary(staged); Ordinary(target); Ordinary(replace); Ordinary(previous);
            IncrementalMods.LauncherAsset expectedAsset = Accepted(checkpoint, key);
            // A leftover .replace is deleted only if it still verifies. Otherwise Verify throws
            // and the update stops there.
            if (File.Exists(replace)) { Verify(replace, checkpoint, key); File.Delete(replace); }
            using (FileStream input = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                VerifyStream(input, expectedAsset);
                // CreateNew fails if .replace appeared again after the cleanup. Flush(true) writes
                // to disk before the copied bytes are hashed again.
                using (FileStream output = new FileStream(replace, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    input.CopyTo(output);
                    output.Flush(true);
                    VerifyStream(output, expectedAsset);
                }
                try
                {
                    Verify(replace, checkpoint, key);
                    // Links are checked again just before the swap. File.Replace keeps the old
                    // launcher as .previous.
                    Ordinary(target); Ordinary(previous);
                    if (File.Exists(target)) File.Replace(replace, target, previous, true);
                    else File.Move(replace, target);
                }
                catch { if (File.Exists(replace)) File.Delete(replace); throw; }
            }
            // If the installed file fails its final check, .previous is put back and the rejected
            // file is moved to .replace.
            try { Verify(target, checkpoint, key); }
            catch { if (File.Exists(previous)) File.Replace(previous, target, replace, true); throw; }
        }
    }
}
