/*
 * Exercises the Optimizations page against marker files in a temp folder. A switch reads as off
 * when its ".off" marker exists. Set returns whether anything changed, and Reset removes markers
 * and the join opt-in and returns the names it deleted. The texture cache mode comes from two
 * marker files, and clearing the depth cache goes through a replaceable EnsureClosed delegate.
 */
using System;
using System.IO;
using ElvaLio;
using Xunit;

// The Optimizations page's rules: the switch files, the texture cache markers and the depth cache.
public class OptimizationsTests
{
    [Fact]
    public void SetStateAndResetFollowTheSwitchFiles()
    {
        string zomboid = Loopback.TempDir();
        Optimization boot = Optimizations.Find("DratenorBootFast"), jit = Optimizations.Find("DratenorKahluaJit");
        Assert.Equal(Optimizations.OnText, Optimizations.State(zomboid, boot));
        // Turning boot off creates its marker and returns true; asking again returns false because
        // nothing changed.
        Assert.True(Optimizations.Set(zomboid, boot, false));
        Assert.True(File.Exists(Path.Combine(zomboid, "dratenor-bootfast.off")));
        Assert.Equal(Optimizations.OffText, Optimizations.State(zomboid, boot));
        Assert.False(Optimizations.Set(zomboid, boot, false));
        Assert.Contains("boot scan off", Optimizations.PlayLine(zomboid));
        Assert.True(Optimizations.Set(zomboid, boot, true));
        Assert.False(File.Exists(Path.Combine(zomboid, "dratenor-bootfast.off")));

        // The JIT switch reports ReleaseOffText, and Set throws InvalidOperationException when
        // asked to turn it on.
        Assert.Equal(Optimizations.ReleaseOffText, Optimizations.State(zomboid, jit));
        Assert.Throws<InvalidOperationException>(() => Optimizations.Set(zomboid, jit, true));

        Optimizations.Set(zomboid, Optimizations.Find("DriveNotice"), false);
        Optimizations.Set(zomboid, Optimizations.Find("SimLod"), false);
        JoinProfile.SetOptIn(zomboid, true);
        // A folder bearing the marker name still reads as off. Reset throws on it, but the asserts
        // after show the other markers and the opt-in were already gone.
        Directory.CreateDirectory(Path.Combine(zomboid, "dratenor-zgate.off"));
        Assert.Equal(Optimizations.OffText, Optimizations.State(zomboid, Optimizations.Find("DratenorZombieGate")));
        Assert.Contains("is a folder", Assert.Throws<IOException>(() => Optimizations.Reset(zomboid)).Message);
        Assert.False(File.Exists(Path.Combine(zomboid, "dratenor-drivenotice.off")));
        Assert.False(JoinProfile.IsOptedIn(zomboid));
        Directory.Delete(Path.Combine(zomboid, "dratenor-zgate.off"));
        Optimizations.Set(zomboid, boot, false);
        // With the folder removed, Reset returns only the one marker it deleted.
        Assert.Equal(new[] { "dratenor-bootfast.off" }, Optimizations.Reset(zomboid));
    }

    [Fact]
    public void TextureCacheMarkersSetTheMode()
    {
        string zomboid = Loopback.TempDir();
        Assert.Equal("auto", IncrementalMods.TexCacheMode(zomboid));
        // With no marker the mode is "auto". Turning off writes TexCacheOffFile with
        // TexCacheOffText, and TexCacheOnFile alone means "legacy". Turning off from legacy
        // removes the on marker, and a folder in its place makes SetTexCache throw.
        Assert.True(IncrementalMods.SetTexCache(zomboid, false));
        Assert.Equal("off", IncrementalMods.TexCacheMode(zomboid));
        Assert.Equal(IncrementalMods.TexCacheOffText, File.ReadAllText(Path.Combine(zomboid, IncrementalMods.TexCacheOffFile)));
        Assert.False(IncrementalMods.SetTexCache(zomboid, false));
        Assert.True(IncrementalMods.SetTexCache(zomboid, true));
        Assert.Equal("auto", IncrementalMods.TexCacheMode(zomboid));
        File.WriteAllText(Path.Combine(zomboid, IncrementalMods.TexCacheOnFile), "");
        Assert.Equal("legacy", IncrementalMods.TexCacheMode(zomboid));
        Assert.True(IncrementalMods.SetTexCache(zomboid, false));
        Assert.False(File.Exists(Path.Combine(zomboid, IncrementalMods.TexCacheOnFile)));
        Directory.CreateDirectory(Path.Combine(zomboid, IncrementalMods.TexCacheOnFile));
        Assert.Throws<IOException>(() => IncrementalMods.SetTexCache(zomboid, false));
    }

    [Fact]
    public void DepthCacheClearRefusesWhileTheGameRunsAndDeletesOnlyCacheFiles()
    {
        string zomboid = Loopback.TempDir(), folder = Path.Combine(zomboid, DepthCacheFiles.Dir);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "a.cdepth"), new byte[3000000]);
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "keep");
        // EnsureClosed is a static delegate, so the original is saved here and restored in finally
        // for other tests.
        Action closed = DepthCacheFiles.EnsureClosed;
        try
        {
            // While EnsureClosed throws, Clear refuses but Label still reports the size. 3,000,000
            // bytes shows as "3.0 MB", so a megabyte here is 1,000,000 bytes (1,048,576 would give
            // 2.9).
            DepthCacheFiles.EnsureClosed = delegate { throw new IOException("Close Project Zomboid before Valtario changes game or mod files."); };
            Assert.Throws<IOException>(() => DepthCacheFiles.Clear(zomboid));
            Assert.Equal("3.0 MB on disk", DepthCacheFiles.Label(zomboid).Split(';')[0]);
            DepthCacheFiles.EnsureClosed = delegate { };
            // Clear returns the bytes freed and removes the ".cdepth" file, leaving notes.txt in
            // place.
            Assert.Equal(3000000, DepthCacheFiles.Clear(zomboid));
            Assert.Equal(new[] { "notes.txt" }, Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName));
        }
        finally { DepthCacheFiles.EnsureClosed = closed; }
    }
}
