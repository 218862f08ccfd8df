/*
 * Exercises SteamWorkshopNative.Acquire against FakeSteam, an in-memory IApi whose downloads end
 * after a set number of Pump calls. A simulated clock advances ten seconds on each wait, so stall
 * and time limits are reached without real waiting. The tests check the returned folders, the
 * progress text and three failure messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElvaLio;
using Xunit;

// Steam Workshop mode: Acquire drives Steam through subscription and download to ready folders.
public class WorkshopTests
{
    sealed class FakeSteam : SteamWorkshopNative.IApi
    {
        public readonly Dictionary<ulong, uint> States = new Dictionary<ulong, uint>();
        /// <summary>
        /// Result is the code Pump reports when a download ends, and 1 also marks the item ready;
        /// PumpsToFinish is the number of Pump calls each download needs.
        /// </summary>
        public int Result = 1, PumpsToFinish = 2;
        public bool Stuck;
        readonly Dictionary<ulong, int> downloading = new Dictionary<ulong, int>();
        ulong done;
        public uint State(ulong id) { uint s; return States.TryGetValue(id, out s) ? s : 0; }
        public ulong Subscribe(ulong id) { States[id] = 1; return 1000 + id; }
        public bool Subscribed(ulong call) { return true; }
        public bool Download(ulong id) { States[id] = 1 | 16; downloading[id] = PumpsToFinish; return true; }
        public Dictionary<ulong, int> Pump()
        {
            var results = new Dictionary<ulong, int>();
            if (Stuck) return results;
            // Keys are copied because entries are decremented and removed inside the loop. Each
            // pump adds 100 per active item to one shared count, which Progress reports for every
            // id out of 1000; Stuck returns before this, so progress never moves.
            foreach (ulong id in new List<ulong>(downloading.Keys))
            {
                done += 100;
                if (--downloading[id] > 0) continue;
                downloading.Remove(id);
                if (Result == 1) States[id] = 1 | 4;
                results[id] = Result;
            }
            return results;
        }
        public void Progress(ulong id, out ulong got, out ulong total) { got = done; total = 1000; }
        public string Folder(ulong id) { return "/steam/workshop/content/108600/" + id; }
        public void Dispose() { }
    }

    static Dictionary<string, string> Acquire(FakeSteam steam, List<string> shown, double stall = 120, double total = 1800)
    {
        DateTime clock = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        return SteamWorkshopNative.Acquire(steam, new List<string> { "2400001", "2400002" }, delegate(string text, int percent) { shown.Add(text); },
            stall, total, delegate { clock = clock.AddSeconds(10); }, delegate { return clock; });
    }

    [Fact]
    public void AcquireSubscribesDownloadsAndReturnsReadyFolders()
    {
        var shown = new List<string>();
        var steam = new FakeSteam();
        // The second item starts in the state the class sets after a successful download, and its
        // folder is still expected in the result.
        steam.States[2400002] = 1 | 4;
        Dictionary<string, string> folders = Acquire(steam, shown);
        Assert.Equal("/steam/workshop/content/108600/2400001", folders["2400001"]);
        Assert.Equal("/steam/workshop/content/108600/2400002", folders["2400002"]);
        Assert.Contains(shown, s => s.StartsWith("Steam Workshop 1/2 | 2400001 | ") && s.EndsWith("downloading"));
    }

    [Fact]
    public void AcquireFailsOnAFailedResultAStallAndTheTimeout()
    {
        var shown = new List<string>();
        // Result 2 fails the download. Stuck keeps progress at zero past the 120-second stall
        // limit. With PumpsToFinish 50, progress keeps rising, but 50 pumps are needed while the
        // clock passes 300 seconds after 30 waits.
        Assert.Equal("Steam Workshop download failed (result 2). Check Steam Downloads.", Assert.Throws<IOException>(() => Acquire(new FakeSteam { Result = 2 }, shown)).Message);
        Assert.Equal("Steam Workshop made no progress. Check Steam Downloads and try again.", Assert.Throws<IOException>(() => Acquire(new FakeSteam { Stuck = true }, shown)).Message);
        Assert.Equal("Steam Workshop timed out. Check Steam Downloads and try again.", Assert.Throws<IOException>(() => Acquire(new FakeSteam { PumpsToFinish = 50 }, shown, 120, 300)).Message);
    }
}
