/*
 * Builds fixtures for mod sync and signed documents, and checks several IncrementalMods rules.
 * Manifest zips each mod's files in memory and records per-file and per-archive SHA-256. It can
 * also publish the archives into a Loopback's Files, so the sync downloads them locally once
 * ArchiveUrlForTests is set by reflection. Signed makes the payload-and-signature envelope that
 * the media and launcher tests share. The remaining tests feed crafted releases, install records
 * and release lists to the verification, cleanup and asset-selection methods, and hold PlayLock to
 * check that installs are refused while the game folder is locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using ElvaLio;
using Xunit;

// Play's mods step: the sync against a loopback archive server, the signed release check, the
// stray mod.info cleanup and PZ Optimization's release choice.
public class ModSyncTests
{
    /// <summary>
    /// Lowercase hex SHA-256, the form every manifest, release and catalogue in these tests
    /// carries.
    /// </summary>
    internal static string Sha(byte[] data)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    // A manifest of the given mods ({id, {path, text}}) and the archive of each, keyed by URL path.
    internal static string Manifest(Dictionary<string, byte[]> archives, params object[] mods)
    {
        // mods alternates an id string and a dictionary of path to text, so the loop steps by two.
        var items = new List<string>();
        for (int m = 0; m < mods.Length; m += 2)
        {
            var files = (Dictionary<string, string>)mods[m + 1];
            var entries = new List<string>();
            var zip = new MemoryStream();
            // leaveOpen true keeps zip usable after the archive is disposed; disposing writes the
            // zip's central directory, so ToArray must come after this block.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                foreach (var file in files)
                {
                    byte[] data = Encoding.UTF8.GetBytes(file.Value);
                    using (Stream s = archive.CreateEntry(file.Key).Open()) s.Write(data, 0, data.Length);
                    entries.Add("{\"path\":\"" + file.Key + "\",\"sha256\":\"" + Sha(data) + "\",\"size\":" + data.Length + "}");
                }
            byte[] bytes = zip.ToArray();
            string id = (string)mods[m], sha = Sha(bytes);
            // The archive is stored under the path the rewritten URL will request:
            // "/items/{id}/{sha}.zip".
            if (archives != null) archives["/items/" + id + "/" + sha + ".zip"] = bytes;
            items.Add("{\"id\":\"" + id + "\",\"sha256\":\"" + sha + "\",\"size\":" + bytes.Length + ",\"url\":\"https://mod-archives.example/chadtopia/items/"
                + id + "/" + sha + ".zip\",\"files\":[" + string.Join(",", entries) + "]}");
        }
        // The release value is the SHA-256 of the joined item JSON, so any change to any mod gives
        // a new release.
        return "{\"schemaVersion\":1,\"release\":\"" + Sha(Encoding.UTF8.GetBytes(string.Join(",", items))) + "\",\"items\":[" + string.Join(",", items) + "]}";
    }

    /// <summary>
    /// Turns path/text pairs into a dictionary; a repeated path keeps its last text.
    /// </summary>
    static Dictionary<string, string> Files(params string[] pairs)
    {
        var files = new Dictionary<string, string>();
        for (int i = 0; i < pairs.Length; i += 2) files[pairs[i]] = pairs[i + 1];
        return files;
    }

    [Fact]
    public void SyncInstallsTrustsUnchangedModsAndRepairsADamagedFile()
    {
        string root = Loopback.TempDir();
        using (var server = new Loopback())
        {
            // Maps each production archive URL to the loopback server by cutting off the base
            // prefix and prepending server.Url. SteamRootsForTests is set to an empty array.
            Loopback.SetStatic(typeof(IncrementalMods), "ArchiveUrlForTests", new Func<string, string>(url => server.Url + url.Substring("https://mod-archives.example/chadtopia/".Length)));
            Loopback.SetStatic(typeof(IncrementalMods), "SteamRootsForTests", new string[0]);
            // A zero pause between retries keeps the failing sync at the end quick.
            IncrementalMods.DownloadRetryPauseMs = 0;
            string manifest = Manifest(server.Files,
                "101", Files("ModA/42/mod.info", "id=ModA\n", "ModA/42/media/lua/a.lua", "print('a')\n"),
                "102", Files("ModB/42/mod.info", "id=ModB\n"));
            var log = new List<string>();
            Action<string, int> status = delegate { };
            IncrementalMods.SyncFromManifest(root, manifest, status, log.Add);
            string lua = Path.Combine(root, "mods", "ModA", "42", "media", "lua", "a.lua");
            Assert.Equal("print('a')\n", File.ReadAllText(lua));
            Assert.Equal("id=ModB\n", File.ReadAllText(Path.Combine(root, "mods", "ModB", "42", "mod.info")));
            Assert.Equal(IncrementalMods.InstallationKind.Managed, IncrementalMods.InspectInstallation(root));
            // The request count after the full sync; a changed-only sync of the same manifest must
            // add no requests.
            int fetched = server.Requests.Count;

            IncrementalMods.SyncChangedFromManifest(root, manifest, status, log.Add);
            Assert.Equal(fetched, server.Requests.Count);

            // After a hand edit, the full sync finds the hash difference and downloads the archive
            // again to restore the file.
            File.WriteAllText(lua, "print('edited by hand')\n");
            IncrementalMods.SyncFromManifest(root, manifest, status, log.Add);
            Assert.Equal("print('a')\n", File.ReadAllText(lua));
            Assert.True(server.Requests.Count > fetched);

            // With Files emptied and the file deleted, the repair download gets 404 and the sync
            // throws.
            server.Files.Clear();
            File.Delete(lua);
            Assert.ThrowsAny<Exception>(() => IncrementalMods.SyncFromManifest(root, manifest, status, log.Add));
        }
    }

    /// <summary>
    /// Signs the prefix followed by the UTF-8 payload with RSA and SHA-256, but only the payload
    /// goes into the envelope, so the verifier must supply the same prefix. Media uses
    /// SignaturePrefix, the launcher uses its release prefix, and mod releases use an empty one.
    /// </summary>
    internal static string Signed(RSACryptoServiceProvider key, byte[] prefix, string payload)
    {
        byte[] body = Encoding.UTF8.GetBytes(payload);
        byte[] message = new byte[prefix.Length + body.Length];
        Buffer.BlockCopy(prefix, 0, message, 0, prefix.Length); Buffer.BlockCopy(body, 0, message, prefix.Length, body.Length);
        return "{\"payload\":\"" + Convert.ToBase64String(body) + "\",\"signature\":\"" + Convert.ToBase64String(key.SignData(message, CryptoConfig.MapNameToOID("SHA256"))) + "\"}";
    }

    /// <summary>
    /// A release valid for 24 hours from issued, whose manifest URL sits under the first allowed
    /// base; the manifest hash is 64 'c' characters.
    /// </summary>
    static string Release(RSACryptoServiceProvider key, string release, DateTime issued)
    {
        string manifest = new string('c', 64);
        return Signed(key, new byte[0], "{\"schemaVersion\":1,\"release\":\"" + release + "\",\"manifestSha256\":\"" + manifest + "\",\"manifestSize\":1000,\"manifestUrl\":\""
            + IncrementalMods.AllowedBases[0] + "manifests/" + manifest + ".json\",\"issuedUtc\":\"" + issued.ToString("yyyy-MM-ddTHH:mm:ssZ")
            + "\",\"expiresUtc\":\"" + issued.AddHours(24).ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"}");
    }

    /// <summary>
    /// Calls the non-public VerifyReleaseCore by reflection with an explicit clock, so expiry can
    /// be tested against a fixed now.
    /// </summary>
    static IncrementalMods.ReleaseDescriptor Verify(string text, string key, DateTime now)
    {
        return (IncrementalMods.ReleaseDescriptor)Loopback.CallStatic(typeof(IncrementalMods), "VerifyReleaseCore", text, key, now, true);
    }

    [Fact]
    public void ReleaseCheckAcceptsAGoodReleaseAndRefusesBadSignaturesExpiryAndRollback()
    {
        using (var key = new RSACryptoServiceProvider(3072))
        {
            string pub = key.ToXmlString(false);
            DateTime now = DateTime.UtcNow;
            IncrementalMods.ReleaseDescriptor newer = Verify(Release(key, new string('a', 64), now.AddHours(-1)), pub, now);
            Assert.Equal(new string('a', 64), newer.release);
            string good = Release(key, new string('a', 64), now.AddHours(-1)), other = Release(key, new string('b', 64), now.AddHours(-1));
            // Joins good's payload to other's signature, so the signature covers different bytes
            // and must not verify.
            string swapped = good.Substring(0, good.IndexOf("\",\"signature\"")) + other.Substring(other.IndexOf("\",\"signature\""));
            Assert.Contains("did not verify", Verify2(swapped, pub, now).Message);
            // Issued 30 hours ago with a 24-hour lifetime, so it expired 6 hours before now.
            Assert.Contains("expired", Verify2(Release(key, new string('a', 64), now.AddHours(-30)), pub, now).Message);
            IncrementalMods.ReleaseDescriptor older = Verify(Release(key, new string('b', 64), now.AddHours(-2)), pub, now);
            // older was issued an hour before newer. CheckReleaseOrder(candidate, accepted)
            // refuses moving back to it, while the reverse order passes.
            Assert.Contains("older", Assert.Throws<IOException>(() => IncrementalMods.CheckReleaseOrder(older, newer)).Message);
            IncrementalMods.CheckReleaseOrder(newer, older);
        }
    }

    /// <summary>
    /// Returns the thrown exception so the caller can check its message.
    /// </summary>
    static Exception Verify2(string text, string key, DateTime now)
    {
        return Assert.ThrowsAny<Exception>(() => Verify(text, key, now));
    }

    [Fact]
    public void CleanupsSkippedMovesAStrayModInfoUsingTheInstallRecord()
    {
        string root = Loopback.TempDir();
        // The install record lists ModA/42/mod.info, so a mod.info one level up that claims the
        // same id is treated as stray.
        File.WriteAllText(Path.Combine(root, ".valtario-installed.json"), Manifest(null, "101", Files("ModA/42/mod.info", "id=ModA\n")));
        Directory.CreateDirectory(Path.Combine(root, "mods", "ModA", "42"));
        File.WriteAllText(Path.Combine(root, "mods", "ModA", "42", "mod.info"), "id=ModA\n");
        File.WriteAllText(Path.Combine(root, "mods", "ModA", "mod.info"), "id=ModA\n");
        var log = new List<string>();
        // The first run moves the stray file, logs it and returns false; a second run on the
        // cleaned folder returns true.
        Assert.False(IncrementalMods.CleanupsSkipped(root, log.Add));
        Assert.False(File.Exists(Path.Combine(root, "mods", "ModA", "mod.info")));
        Assert.True(File.Exists(Path.Combine(root, "mods", "ModA", "42", "mod.info")));
        Assert.Contains(log, line => line.StartsWith("Moved a stray mod.info that claimed a server mod's id out of the mods folder: ModA/mod.info"));
        Assert.True(IncrementalMods.CleanupsSkipped(root, log.Add));
    }

    /// <summary>
    /// A release list in the GitHub API shape, built from triples of publish date, download URL and
    /// digest; each release has one asset named for revision 0123456789.
    /// </summary>
    static string Releases(params string[] assets)
    {
        var list = new List<string>();
        for (int i = 0; i < assets.Length; i += 3)
            list.Add("{\"draft\":false,\"prerelease\":false,\"published_at\":\"" + assets[i] + "\",\"assets\":[{\"name\":\"pzopt-0123456789-classes.zip\",\"browser_download_url\":\""
                + assets[i + 1] + "\",\"digest\":\"" + assets[i + 2] + "\"}]}");
        return "[" + string.Join(",", list) + "]";
    }

    [Fact]
    public void PzoptAssetIsTheNewestMatchingReleaseWithATrustedAddressAndChecksum()
    {
        string good = "https://github.com/xD3I/PZ_Optimization/releases/download/v2/pzopt-0123456789-classes.zip", digest = "sha256:" + new string('d', 64);
        // Of two matching releases from the same repository, the later published v2 is chosen, and
        // the "sha256:" prefix is stripped from its digest.
        IncrementalMods.PzoptAsset asset = IncrementalMods.SelectPzoptAsset(Releases("2026-01-01T00:00:00Z", good.Replace("v2", "v1"), digest, "2026-02-01T00:00:00Z", good, digest), "0123456789");
        Assert.Equal(good, asset.Url);
        Assert.Equal(new string('d', 64), asset.Sha256);
        // When the newest matching asset's URL is under a different account path, selection throws
        // rather than falling back to the older release.
        Assert.Equal("PZ Optimization download address was rejected.", Assert.Throws<IOException>(() => IncrementalMods.SelectPzoptAsset(
            Releases("2026-01-01T00:00:00Z", good, digest, "2026-02-01T00:00:00Z", good.Replace("xD3I", "someone-else"), digest), "0123456789")).Message);
        // An md5 digest counts as no checksum.
        Assert.Equal("PZ Optimization release has no checksum.", Assert.Throws<IOException>(() => IncrementalMods.SelectPzoptAsset(Releases("2026-01-01T00:00:00Z", good, "md5:00"), "0123456789")).Message);
        // Revision 9876543210 matches no asset name, so selection throws.
        Assert.Equal("No PZ Optimization release matches this game revision.", Assert.Throws<IOException>(() => IncrementalMods.SelectPzoptAsset(Releases("2026-01-01T00:00:00Z", good, digest), "9876543210")).Message);
        Assert.StartsWith("https://api.github.com/repos/xD3I/PZ_Optimization/", IncrementalMods.PzoptReleasesUrl);
    }

    [Fact]
    public void InstallPzoptRefusesWhilePlayHoldsTheGameFolder()
    {
        string game = Loopback.TempDir();
        // While the lock is held, the folder reports as running even with a trailing separator, a
        // second PlayLock throws, and InstallPzopt refuses with this message. After disposal the
        // install still fails in the empty folder, but not with that message.
        using (new PlayLock(game))
        {
            Assert.True(PlayLock.GameRunningIn(game + Path.DirectorySeparatorChar));
            Assert.Throws<IOException>(() => new PlayLock(game));
            Assert.Equal("Project Zomboid is already running. Close it first.",
                Assert.Throws<IOException>(() => IncrementalMods.InstallPzopt(game, delegate { }, delegate { })).Message);
        }
        Assert.False(PlayLock.GameRunningIn(game));
        Assert.NotEqual("Project Zomboid is already running. Close it first.",
            Assert.ThrowsAny<Exception>(() => IncrementalMods.InstallPzopt(game, delegate { }, delegate { })).Message);
    }
}
