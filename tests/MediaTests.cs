/*
 * Tests the optional media catalogue and the two downloaders. Catalogue JSON is built by string
 * concatenation, signed with a throwaway key through ModSyncTests.Signed, then passed through
 * VerifyWithKey, Parse and CheckOrder. Downloads run against Loopback or a delegate standing in
 * for HTTP. That lets the tests control the partial ".part" files, the range replies and the bytes
 * served, and assert how resume, restart and checksum failures leave the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using ElvaLio;
using Xunit;

// Movies & TV and the Game Pack: the signed catalogue and the resumable, checked downloads.
public class MediaTests
{
    /// <summary>
    /// Fixed bodies whose SHA-256 and sizes (5000 and 3000) go into every title; their sum is the
    /// title's "bytes" value of 8000.
    /// </summary>
    static readonly byte[] Video = Encoding.ASCII.GetBytes(new string('v', 5000)), Audio = Encoding.ASCII.GetBytes(new string('a', 3000));

    /// <summary>
    /// One title as JSON. The 8001 case below shows Parse rejects a "bytes" total that does not
    /// match the file sizes.
    /// </summary>
    static string Title(string id, string revision)
    {
        return "{\"id\":\"" + id + "\",\"revision\":\"" + revision + "\",\"title\":\"Night Shift\",\"kind\":\"movie\",\"series\":\"\",\"sourceUrl\":\"\",\"season\":0,\"episode\":0,"
            + "\"durationMs\":60000,\"width\":640,\"height\":360,\"fps\":24,\"lootWeight\":1,\"bytes\":8000,\"files\":[{\"name\":\"video.cmv\",\"sha256\":\"" + ModSyncTests.Sha(Video)
            + "\",\"size\":5000},{\"name\":\"audio.ogg\",\"sha256\":\"" + ModSyncTests.Sha(Audio) + "\",\"size\":3000}]}";
    }

    /// <summary>
    /// games is spliced in raw, so "null" and "[]" give two payloads with the same version but
    /// different bytes.
    /// </summary>
    static string Catalogue(long version, string games)
    {
        return "{\"schema\":1,\"version\":" + version + ",\"entries\":[" + Title("night-shift", new string('1', 64)) + "],\"games\":" + games + "}";
    }

    [Fact]
    public void CatalogueIsVerifiedParsedAndNeverOlderThanTheAcceptedOne()
    {
        using (var key = new RSACryptoServiceProvider(3072))
        {
            string pub = key.ToXmlString(false);
            byte[] prefix = Encoding.UTF8.GetBytes(OptionalMedia.SignaturePrefix);
            // VerifyWithKey accepts a payload signed with SignaturePrefix in front; the same
            // payload signed with an empty prefix fails.
            byte[] payload = OptionalMedia.VerifyWithKey(ModSyncTests.Signed(key, prefix, Catalogue(3, "null")), pub);
            OptionalMedia.Catalogue current = OptionalMedia.Parse(payload);
            Assert.Equal("Night Shift", current.entries[0].title);
            // A "games" value of null leaves GameList null.
            Assert.Null(current.GameList);
            Assert.ThrowsAny<Exception>(() => OptionalMedia.VerifyWithKey(ModSyncTests.Signed(key, new byte[0], Catalogue(3, "null")), pub));
            Assert.Throws<IOException>(() => OptionalMedia.Parse(Encoding.UTF8.GetBytes(Catalogue(3, "null").Replace("\"bytes\":8000", "\"bytes\":8001"))));
            byte[] older = Encoding.UTF8.GetBytes(Catalogue(2, "null")), changed = Encoding.UTF8.GetBytes(Catalogue(3, "[]"));
            // CheckOrder takes the candidate and its bytes, then the accepted one and its bytes. A
            // lower version is refused, as is the same version with different bytes; version 3
            // after an accepted version 2 passes.
            Assert.ThrowsAny<Exception>(() => OptionalMedia.CheckOrder(OptionalMedia.Parse(older), older, current, payload));
            Assert.ThrowsAny<Exception>(() => OptionalMedia.CheckOrder(OptionalMedia.Parse(changed), changed, current, payload));
            OptionalMedia.CheckOrder(current, payload, OptionalMedia.Parse(older), older);
        }
    }

    /// <summary>
    /// The fetch delegate given to InstallCore: the relative path is appended to the server Url,
    /// and a Range header is added only for a positive start.
    /// </summary>
    static Func<string, long, HttpWebResponse> Requests(Loopback server)
    {
        return delegate(string relative, long start)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(server.Url + relative);
            if (start > 0) request.AddRange(start);
            return (HttpWebResponse)request.GetResponse();
        };
    }

    [Fact]
    public void MediaInstallResumesAPartialFileAndRefusesABadRangeOrChecksum()
    {
        // Deserializing the title JSON directly gives InstallCore its input without going through
        // a signed catalogue.
        OptionalMedia.Title title = new JavaScriptSerializer().Deserialize<OptionalMedia.Title>(Title("night-shift", new string('1', 64)));
        string root = Loopback.TempDir();
        using (var server = new Loopback())
        {
            server.Files["/content/night-shift/" + title.revision + "/video.cmv"] = Video;
            server.Files["/content/night-shift/" + title.revision + "/audio.ogg"] = Audio;
            string part = OptionalMedia.PathFor(root, title, "video.cmv.part");
            Directory.CreateDirectory(Path.GetDirectoryName(part));
            // A 2000-byte partial video makes InstallCore resume. The first request carries
            // "bytes=2000-", and the joined file must still pass its checksum for Installed to be
            // true.
            File.WriteAllBytes(part, Encoding.ASCII.GetBytes(new string('v', 2000)));
            OptionalMedia.InstallCore(root, title, CancellationToken.None, delegate { }, Requests(server));
            Assert.True(OptionalMedia.Installed(root, title));
            Assert.Equal("bytes=2000-", server.Requests[0].Headers["Range"]);
            Assert.Equal(0, OptionalMedia.Remove(root, title));
            Assert.False(OptionalMedia.Installed(root, title));

            File.WriteAllBytes(part, Encoding.ASCII.GetBytes(new string('v', 2000)));
            // This handler answers any ranged request with a Content-Range starting at 1000
            // although 2000 was asked, and InstallCore rejects that reply.
            server.Handler = c =>
            {
                if (c.Request.Headers["Range"] == null) return false;
                c.Response.StatusCode = 206; c.Response.AddHeader("Content-Range", "bytes 1000-4999/5000");
                c.Response.ContentLength64 = 3000; c.Response.OutputStream.Write(Video, 2000, 3000); c.Response.Close();
                return true;
            };
            Assert.Equal("Invalid media resume response.", Assert.Throws<InvalidDataException>(() => OptionalMedia.InstallCore(root, title, CancellationToken.None, delegate { }, Requests(server))).Message);
            server.Handler = null;
            File.Delete(part);
            // With no partial file and wrong bytes on the server, the hash check fails and the
            // ".part" file is removed so a retry starts clean.
            server.Files["/content/night-shift/" + title.revision + "/video.cmv"] = Encoding.ASCII.GetBytes(new string('x', 5000));
            Assert.Equal("Media checksum failed; retry this download.", Assert.Throws<InvalidDataException>(() => OptionalMedia.InstallCore(root, title, CancellationToken.None, delegate { }, Requests(server))).Message);
            Assert.False(File.Exists(part));
        }
    }

    /// <summary>
    /// A console entry for one file, using a lowercase hex SHA-1 of data and a URL under
    /// GamePack.BaseUrl in the given folder.
    /// </summary>
    static string Console(string system, string folder, string name, byte[] data)
    {
        string sha1;
        using (SHA1 sha = SHA1.Create()) sha1 = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        return "{\"system\":\"" + system + "\",\"files\":[{\"name\":\"" + name + "\",\"sha1\":\"" + sha1 + "\",\"size\":" + data.Length + ",\"url\":\"" + GamePack.BaseUrl + folder + "/" + name + "\"}]}";
    }

    [Fact]
    public void GamePackKeepsTheValidConsolesOfTheCatalogue()
    {
        byte[] game = Encoding.ASCII.GetBytes("game");
        // Three consoles go in: nes in its own folder, gb whose URL points into the nes folder,
        // and psx, which this launcher does not know. FromRaw keeps only nes and joins the reasons
        // for the others into GamePack.Ignored.
        object raw = new JavaScriptSerializer().Deserialize<OptionalMedia.Catalogue>("{\"games\":[" + Console("nes", "nes", "zombie-run.nes", game) + ","
            + Console("gb", "nes", "knox.gb", game) + "," + Console("psx", "psx", "x.bin", game) + "]}").games;
        GamePack.GameConsole[] consoles = GamePack.FromRaw(raw);
        Assert.Single(consoles);
        Assert.Equal("nes", consoles[0].system);
        Assert.Equal("console gb skipped (Untrusted game file address.); console psx skipped (unknown to this launcher)", GamePack.Ignored);
        // Validate refuses a list holding the same console twice.
        Assert.Throws<IOException>(() => GamePack.Validate(new[] { consoles[0], consoles[0] }));
    }

    [Fact]
    public void GamePackInstallResumesRestartsABadResumeOnceAndGivesUpAfterThreeBadChecksums()
    {
        byte[] data = Encoding.ASCII.GetBytes(new string('g', 4000));
        GamePack.GameConsole nes = new JavaScriptSerializer().Deserialize<GamePack.GameConsole>(Console("nes", "nes", "zombie-run.nes", data));
        string cache = Loopback.TempDir(), part = GamePack.PathFor(cache, "nes", "zombie-run.nes.part");
        var asked = new List<long>();
        // The fake transport records each start offset. It returns 206 for a positive start and
        // 200 from zero, with the body sliced from data at start and the caller's Content-Range
        // text.
        Func<long, string, GamePack.Reply> reply = delegate(long start, string range)
        {
            asked.Add(start);
            return new GamePack.Reply { Status = start > 0 ? 206 : 200, ContentRange = range, ContentLength = data.Length - start, Body = new MemoryStream(data, (int)start, data.Length - (int)start) };
        };
        Directory.CreateDirectory(Path.GetDirectoryName(part));
        File.WriteAllBytes(part, Encoding.ASCII.GetBytes(new string('g', 1000)));
        // With a 1000-byte part and a matching "bytes 1000-3999/4000", one request at 1000
        // completes the file and InstallCore returns 1. A second call on the installed file
        // returns 0.
        Assert.Equal(1, GamePack.InstallCore(cache, nes, CancellationToken.None, delegate { }, (url, start) => reply(start, "bytes " + start + "-3999/4000")));
        Assert.Equal(new long[] { 1000 }, asked.ToArray());
        Assert.True(GamePack.Installed(cache, nes));
        Assert.Equal(0, GamePack.InstallCore(cache, nes, CancellationToken.None, delegate { }, (url, start) => reply(start, "")));

        File.Delete(GamePack.PathFor(cache, "nes", "zombie-run.nes"));
        File.WriteAllBytes(part, Encoding.ASCII.GetBytes(new string('g', 1000)));
        asked.Clear();
        // A reply claiming "bytes 0-3999/4000" to a request from 1000 does not match, so the
        // download restarts from 0 and asked becomes {1000, 0}.
        GamePack.InstallCore(cache, nes, CancellationToken.None, delegate { }, (url, start) => reply(start, "bytes 0-3999/4000"));
        Assert.Equal(new long[] { 1000, 0 }, asked.ToArray());

        File.Delete(GamePack.PathFor(cache, "nes", "zombie-run.nes"));
        asked.Clear();
        // Replacing data after the console's SHA-1 was taken makes every download fail its
        // checksum. After three requests InstallCore throws, and no part file is left.
        data = Encoding.ASCII.GetBytes(new string('h', 4000));
        Assert.Contains("failed its checksum 3 times", Assert.Throws<InvalidDataException>(() => GamePack.InstallCore(cache, nes, CancellationToken.None, delegate { }, (url, start) => reply(start, ""))).Message);
        Assert.Equal(3, asked.Count);
        Assert.False(File.Exists(part));
    }
}
