using System;
using System.Collections.Generic;
using System.IO;

namespace ElvaLio
{
    // Held by Play for the life of a game it started, so nothing replaces the game's files
    // underneath a running game.
    public sealed class PlayLock : IDisposable
    {
        private static readonly HashSet<string> Held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly string folder;

        public PlayLock(string gameDir)
        {
            folder = Key(gameDir);
            lock (Held) if (!Held.Add(folder)) throw new IOException("Project Zomboid is already running. Close it first.");
        }

        private static string Key(string gameDir) { return Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar); }

        public static bool GameRunningIn(string gameDir)
        {
            lock (Held) return Held.Contains(Key(gameDir));
        }

        public void Dispose()
        {
            lock (Held) Held.Remove(folder);
        }
    }
}
