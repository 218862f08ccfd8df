/*
 * Tests IncrementalMods' console-watch helpers against temporary folders and a Loopback HTTP
 * receiver. One test steps NextConsoleSend through a simulated run, with ConsoleWatchState
 * carrying the sent flags and the last copy. One shows that an in-game log request is answered
 * once, with "disabled" while sharing is off. One checks that the uploaded console tail is
 * redacted and hashed and carries an HMAC, and that it is sent only with consent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ElvaLio;
using Xunit;

// The watch over a running game: console sends, in-game log requests and the console upload.
public class ConsoleWatchTests
{
    [Fact]
    public void NextConsoleSendFollowsTheRunThroughConsoleWatchState()
    {
        DateTime start = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        var state = new ConsoleWatchState(start);
        // Asks for the next send at a given minute and file length, then records it as the watch
        // does: the matching flag is set, and the copy time and length are stored whenever a
        // reason comes back.
        Func<double, long, string> at = delegate(double minutes, long length)
        {
            DateTime now = start.AddMinutes(minutes);
            string reason = IncrementalMods.NextConsoleSend(minutes, true, state.SentFive, state.SentTen, false, 0, state.SecondsSinceCopy(now), state.GrownBytes(length));
            if (reason == "5 minutes") state.SentFive = true;
            if (reason == "10 minutes") state.SentTen = true;
            if (reason != null) state.Copied(now, length);
            return reason;
        };
        // Before minute 5 nothing is sent; at 5 the five-minute send fires.
        Assert.Null(at(4, 100));
        Assert.Equal("5 minutes", at(5, 1000));
        // At minute 9 the file has grown to 5 MiB, yet nothing is sent before the ten-minute mark.
        Assert.Null(at(9, 5L << 20));
        Assert.Equal("10 minutes", at(10, 1L << 20));
        // At minute 14 (4 min after the last copy) nothing is sent, while at 15.5 the periodic
        // "playing" send fires.
        Assert.Null(at(14, 4L << 20));
        Assert.Equal("playing", at(15.5, 4L << 20));
        // A length of -1 at minute 20 gives no send.
        Assert.Null(at(20, -1));
        Assert.Equal("playing", at(25.5, 4L << 20));
        // With the game no longer running, the fifth argument alone picks "crash" over "closed".
        Assert.Equal("crash", IncrementalMods.NextConsoleSend(30, false, true, true, true, 1, 0, 0));
        Assert.Equal("closed", IncrementalMods.NextConsoleSend(30, false, true, true, false, 1, 0, 0));
    }

    [Fact]
    public void AnswerLogRequestAnswersEachRequestOnce()
    {
        // Each run gets its own Zomboid folder, with the request and result files in its Lua
        // subfolder.
        string zomboid = Loopback.TempDir();
        Directory.CreateDirectory(Path.Combine(zomboid, "Lua"));
        string request = Path.Combine(zomboid, "Lua", IncrementalMods.LogRequestFile);
        string result = Path.Combine(zomboid, "Lua", IncrementalMods.LogResultFile);
        DateTime now = DateTime.UtcNow;
        var state = new ConsoleWatchState(now);
        File.WriteAllText(request, "v=1\nid=1712-a3f0\nkind=player\nnote=lag");
        // Sharing is off, and the first call for a new request returns null; the second call with
        // the same state writes the "disabled" answer.
        Assert.Null(IncrementalMods.AnswerLogRequest(zomboid, "http://127.0.0.1:9/", true, now, state, "u", "m"));
        Assert.Equal(new[] { "1712-a3f0", "disabled", "Diagnostic sharing is OFF in the launcher" },
            IncrementalMods.AnswerLogRequest(zomboid, "http://127.0.0.1:9/", true, now, state, "u", "m"));
        // The result file holds v, id, status and message lines, each ending in "\n".
        Assert.Equal("v=1\nid=1712-a3f0\nstatus=disabled\nmessage=Diagnostic sharing is OFF in the launcher\n", File.ReadAllText(result));
        // Once answered, the request is not answered again, whether by the same state, by a fresh
        // state or with the fourth argument false.
        Assert.Null(IncrementalMods.AnswerLogRequest(zomboid, "http://127.0.0.1:9/", true, now, state, "u", "m"));
        Assert.Null(IncrementalMods.AnswerLogRequest(zomboid, "http://127.0.0.1:9/", true, now, new ConsoleWatchState(now), "u", "m"));
        Assert.Null(IncrementalMods.AnswerLogRequest(zomboid, "http://127.0.0.1:9/", false, now, new ConsoleWatchState(now), "u", "m"));
        Assert.Contains("1712-a3f0", state.HandledRequests);

        DiagnosticPrivacy.SetAllowed(zomboid, true);
        File.WriteAllText(Path.Combine(zomboid, "console.txt"), "LOG  : General > the game's console, long enough to send\n");
        File.WriteAllText(request, "v=1\nid=1713-b4c1\nkind=escape\n");
        using (var receiver = new Loopback())
        {
            receiver.Handler = c => { c.Response.StatusCode = 204; c.Response.Close(); return true; };
            // With sharing on and a console file present, a new request id is uploaded and
            // answered "sent".
            Assert.Equal(new[] { "1713-b4c1", "sent", IncrementalMods.LogSentText }, IncrementalMods.AnswerLogRequest(zomboid, receiver.Url, true, now.AddSeconds(1), state, "u", "m"));
            // The request id travels in the X-Valtario-Request header.
            Assert.Equal("1713-b4c1", receiver.Requests[0].Headers["X-Valtario-Request"]);
        }
        // The upload also counts as the watch's latest copy, so the periodic timer restarts from
        // that moment.
        Assert.Equal(now.AddSeconds(1), state.LastCopyUtc);
    }

    [Fact]
    public void UploadConsoleToSendsTheRedactedTailWithItsMacOnlyWithConsent()
    {
        string zomboid = Loopback.TempDir();
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string console = Path.Combine(zomboid, "console.txt");
        // The line holds the real home path and user name, so redaction can be checked.
        File.WriteAllText(console, "LOG  : General > loading " + home + "/Zomboid/mods for " + Environment.UserName + "\n");
        IncrementalMods.ConsoleRecord record = IncrementalMods.ReadConsoleTail(console, IncrementalMods.LoadOrCreateConsoleClientId(zomboid));
        record.When = "closed";
        record.NoteB64 = IncrementalMods.HeaderB64("see " + home);
        using (var receiver = new Loopback())
        {
            receiver.Handler = c => { c.Response.StatusCode = 204; c.Response.Close(); return true; };
            // Without consent the upload returns -2 and no request reaches the receiver.
            Assert.Equal(-2, IncrementalMods.UploadConsoleTo(receiver.Url, record));
            Assert.Empty(receiver.Requests);
            DiagnosticPrivacy.SetAllowed(zomboid, true);
            Assert.Equal(204, IncrementalMods.UploadConsoleTo(receiver.Url, record));
            var headers = receiver.Requests[0].Headers;
            byte[] body = receiver.Bodies[0];
            string text = Encoding.UTF8.GetString(body);
            // The home path becomes [home] and the user name becomes [user] in the sent body.
            Assert.Equal("LOG  : General > loading [home]/Zomboid/mods for [user]\n", text);
            string sha;
            using (SHA256 hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(body)).Replace("-", "").ToLowerInvariant();
            Assert.Equal(sha, headers["X-Valtario-Sha256"]);
            Assert.Equal(record.ClientId, headers["X-Valtario-Client"]);
            // The signed text is the client id, the body's SHA-256, the original size and the sent
            // length, joined with "\n".
            string signed = record.ClientId + "\n" + sha + "\n" + headers["X-Valtario-Original-Size"] + "\n" + body.Length;
            byte[] key = new byte[32];
            // Parses the hex string two digits at a time into the 32-byte HMAC key.
            for (int i = 0; i < 32; i++) key[i] = Convert.ToByte(IncrementalMods.ConsoleMacKeyHex.Substring(i * 2, 2), 16);
            using (HMACSHA256 mac = new HMACSHA256(key))
                Assert.Equal(BitConverter.ToString(mac.ComputeHash(Encoding.ASCII.GetBytes(signed))).Replace("-", "").ToLowerInvariant(), headers["X-Valtario-Mac"]);
            Assert.Equal("closed", headers["X-Valtario-When"]);
            // The base64 note header is redacted the same way as the body.
            Assert.Equal("see [home]", Encoding.UTF8.GetString(Convert.FromBase64String(headers["X-Valtario-Note-B64"])));
            record.Body[0] = (byte)'X';
            // Changing a byte of the recorded body after it was read makes the upload throw
            // IOException instead of sending.
            Assert.Throws<IOException>(() => IncrementalMods.UploadConsoleTo(receiver.Url, record));
        }
    }
}
