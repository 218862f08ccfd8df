/*
 * Finds the .cdepth cache folder inside a given game data folder, sums its cache file sizes for a
 * status label, and deletes cache and leftover temp files on request. Folder returns null for a
 * missing folder or one that is a reparse point. Size and Clear also skip individual files that
 * are reparse points, so those are neither counted nor deleted. FreeBytes and EnsureClosed are
 * replaceable delegates: Label calls FreeBytes to add a paused note below MinFreeBytes, and Clear
 * calls EnsureClosed before it deletes anything.
 */
using System;
using System.Globalization;
using System.IO;
namespace ElvaLio
{
    // The .cdepth cache in the Zomboid folder: counts and deletes it.
    public static class DepthCacheFiles
    {
        public const string Dir = "dratenor-depthcache";
        // Below this the cache is shown as paused.
        public const long MinFreeBytes = 2L * 1024 * 1024 * 1024;
        public static Func<string, long> FreeBytes = DriveFreeBytes;
        public static Action EnsureClosed = IncrementalMods.EnsureGameClosed;
        /// <summary>
        /// Walks up from the given path to its nearest existing ancestor, so a folder that does not
        /// exist yet still resolves to its drive. If no ancestor exists, the loop stops at the path
        /// root and DriveInfo is asked about that root.
        /// </summary>
        public static long DriveFreeBytes(string zomboid)
        {
            string full = Path.GetFullPath(zomboid);
            while (!Directory.Exists(full))
            {
                string parent = Path.GetDirectoryName(full);
                if (string.IsNullOrEmpty(parent)) break;
                full = parent;
            }
            return new DriveInfo(Path.GetPathRoot(full)).AvailableFreeSpace;
        }

        static bool Reparse(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        static string Folder(string zomboid)
        {
            if (string.IsNullOrEmpty(zomboid)) return null;
            string folder = Path.Combine(zomboid, Dir);
            if (!Directory.Exists(folder) || Reparse(folder)) return null;
            return folder;
        }
        /// <summary>
        /// Counts only files directly in the folder, because GetFiles is not recursive here. The
        /// EndsWith test checks the extension exactly and case-insensitively instead of relying on
        /// the wildcard alone.
        /// </summary>
        public static long Size(string zomboid)
        { string folder = Folder(zomboid); if (folder == null) return 0; long total = 0; foreach (string file in Directory.GetFiles(folder, "*.cdepth")) if (file.EndsWith(".cdepth", StringComparison.OrdinalIgnoreCase) && !Reparse(file)) total += new FileInfo(file).Length; return total; }
        /// <summary>
        /// Shows decimal megabytes with one decimal, so 2,500,000 bytes gives "2.5 MB on disk". If
        /// the free-space query throws, the error is swallowed and the label still shows the size.
        /// </summary>
        public static string Label(string zomboid)
        { long bytes = Size(zomboid); string text = bytes == 0 ? "nothing cached yet" : (bytes / 1000000.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB on disk";
          try { if (FreeBytes(zomboid) < MinFreeBytes) text += "; paused: under 2 GB free"; } catch (Exception) { }
          return text; }
        /// <summary>
        /// Validates the path before anything else, and returns 0 without closing the game when
        /// there is no usable folder. The result is the total length of the .cdepth and .tmp files
        /// actually deleted, each measured just before its delete.
        /// </summary>
        public static long Clear(string zomboid)
        { zomboid = IncrementalMods.ValidateAbsolutePath(zomboid); string folder = Folder(zomboid); if (folder == null) return 0; EnsureClosed();
          long bytes = 0; foreach (string file in Directory.GetFiles(folder)) { string extension = Path.GetExtension(file); if (!extension.Equals(".cdepth", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".tmp", StringComparison.OrdinalIgnoreCase)) continue; if (!Reparse(file)) { long size = new FileInfo(file).Length; File.Delete(file); bytes += size; } } return bytes; }
    }
}
