/*
 * Checks mod removal against an install record. A helper writes the record and matching files
 * under a temporary root. Each test then edits or relinks that tree, calls
 * IncrementalMods.RemoveMods with no-op or log-collecting callbacks, and asserts what remains on
 * disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ElvaLio;
using Xunit;

// Remove mods: only the files the install record lists and that still match are removed.
public class RemoveModsTests
{
    /// <summary>
    /// Builds the record and the files under mods from the same three path-to-content pairs, so
    /// every listed file starts out matching; returns the ModA/42 folder that the tests alter.
    /// </summary>
    static string Installed(string root)
    {
        var files = new Dictionary<string, string> { { "ModA/42/mod.info", "id=ModA\n" }, { "ModA/42/media/a.lua", "print('a')\n" }, { "ModA/42/media/b.lua", "print('b')\n" } };
        File.WriteAllText(Path.Combine(root, ".valtario-installed.json"), ModSyncTests.Manifest(null, "101", files));
        foreach (var file in files)
        {
            string path = Path.Combine(root, "mods", file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.Value);
        }
        return Path.Combine(root, "mods", "ModA", "42");
    }

    [Fact]
    public void RemoveModsKeepsEditedAndUnrelatedFiles()
    {
        string root = Loopback.TempDir();
        string mod = Installed(root);
        // Changing b.lua makes it the one edited file; mine.lua and the Other mod are not in the
        // record, so removal must leave them alone.
        File.WriteAllText(Path.Combine(mod, "media", "b.lua"), "print('B')\n");
        File.WriteAllText(Path.Combine(mod, "media", "mine.lua"), "mine\n");
        Directory.CreateDirectory(Path.Combine(root, "mods", "Other"));
        File.WriteAllText(Path.Combine(root, "mods", "Other", "mod.info"), "id=Other\n");
        var log = new List<string>();
        IncrementalMods.RemovalResult result = IncrementalMods.RemoveMods(root, delegate { }, log.Add);
        // The two removed files are mod.info and a.lua, the listed files that still match.
        Assert.Equal(2, result.removed);
        Assert.Equal(1, result.edited);
        Assert.False(result.usedSignedList);
        Assert.False(File.Exists(Path.Combine(mod, "mod.info")));
        Assert.Equal("print('B')\n", File.ReadAllText(Path.Combine(mod, "media", "b.lua")));
        Assert.True(File.Exists(Path.Combine(mod, "media", "mine.lua")));
        Assert.True(File.Exists(Path.Combine(root, "mods", "Other", "mod.info")));
        Assert.False(File.Exists(Path.Combine(root, ".valtario-installed.json")));
        Assert.Equal(IncrementalMods.InstallationKind.Missing, IncrementalMods.InspectInstallation(root));
    }

    [Fact]
    public void RemoveModsRefusesAPathThroughALink()
    {
        string root = Loopback.TempDir(), elsewhere = Loopback.TempDir();
        string mod = Installed(root);
        // Puts a symbolic link made with the ln tool where the mod folder was, so this test needs
        // a system that provides ln.
        Directory.Move(mod, Path.Combine(elsewhere, "42"));
        Process.Start("ln", "-s " + Path.Combine(elsewhere, "42") + " " + mod).WaitForExit();
        Assert.Contains("Linked filesystem paths are not supported", Assert.Throws<IOException>(() => IncrementalMods.RemoveMods(root, delegate { }, delegate { })).Message);
        // mod.info at the link target survives the refused removal.
        Assert.True(File.Exists(Path.Combine(elsewhere, "42", "mod.info")));
    }
}
