/*
 * Holds the shared data shapes, settings and fixed Lua text for the partial IncrementalMods class.
 * Most types are plain public-field records for packs, items, file entries, Steam item state,
 * release lists, signed envelopes and log requests. The Lua strings come in pairs: the vanilla
 * fill and connect snippets, and longer variants that match host aliases, prefer saved accounts
 * and record whether a prefilled password was reused. The static values set retry pauses, metadata
 * timeouts, segment size and a semaphore that caps parallel segment work. FinalizationProgress
 * times named phases and throttles status updates; callers call Phase for each step, Tick per
 * entry and Finish once.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
namespace ElvaLio
{
    public static partial class IncrementalMods
    {
        /// <summary>
        /// Lists exactly the two base constants ProductionBase and FallbackBase, with
        /// ProductionBase first.
        /// </summary>
        public static readonly string[] AllowedBases = { ProductionBase, FallbackBase };

        /// <summary>
        /// All counters start at zero and usedSignedList starts false, so a fresh instance reports
        /// that nothing was done.
        /// </summary>
        public class RemovalResult { public int removed = 0, edited = 0; public bool usedSignedList = false; public long bytesRead=0; }
        public class Pack
        {
            public int schemaVersion;
            public string release;
            public Item[] items;
            /// <summary>
            /// Typed as object, so this field's shape is not fixed here.
            /// </summary>
            public object menuMods;
        }
        public class Item
        {
            public string id, sha256, url, steamManifest;
            public long size;
            public Entry[] files;
            /// <summary>
            /// Typed as object, like menuMods, so the chunk layout is not fixed by this class.
            /// </summary>
            public object chunks;
        }
        public class Entry { public string path, sha256; public long size; }
        public sealed class SteamItemState { public string Folder, Manifest; public string SubscribedBy; }
        public sealed class SteamServed { public string sha256, manifest, folder; public string[] tops, ids; }
        public sealed class SteamServedRecord { public string release; public Dictionary<string, SteamServed> items; }
        public sealed class PzoptAsset { public string Name, Url, Sha256; }
        public sealed class PzoptReleaseList { public bool draft, prerelease; public string published_at; public PzoptReleaseAsset[] assets; }
        public sealed class PzoptReleaseAsset { public string name, browser_download_url, digest; }
        public sealed class ConsoleRecord { public string ZomboidDir, ClientId; public byte[] Body; public long OriginalSize; public string Sha256; public bool Truncated; public string Mac, WindowsUser, Machine, When, Request, PlayerB64, NoteB64, ReasonB64; }
        public sealed class LogRequest { public string Id, Kind, User="", Note="", Reason=""; }
        public sealed class LauncherAsset { public string sha256, url; public long size; }
        /// <summary>
        /// ScriptIgnore keeps PayloadHash out of anything JavaScriptSerializer writes or reads, so
        /// it can hold a locally computed value without appearing in the serialized release.
        /// </summary>
        public sealed class PairedLauncherRelease { public int schema; public long version; public Dictionary<string, LauncherAsset> platforms; public string[] features; [ScriptIgnore] public string PayloadHash; }
        public class SignedEnvelope { public string payload, signature; }
        public class ReleaseDescriptor { public int schemaVersion; public string release, manifestSha256, manifestUrl, issuedUtc, expiresUtc; public long manifestSize; }
        /// <summary>
        /// Defaults to an empty delegate, so callers can invoke Trace without a null check until a
        /// real sink is assigned.
        /// </summary>
        public static Action<string> Trace = delegate(string a){};
         private static readonly object launcherLogGate = new object();
        /// <summary>
        /// Matches one textureCompression line with optional leading spaces, tabs or form feeds.
        /// Group 1 is the raw value and group 2 the line ending, if any. For "
        /// textureCompression=true\r\n", group 1 is "true" and group 2 is "\r\n". With Singleline,
        /// on multi-line input group 1 takes in everything up to the final line break.
        /// </summary>
        private static readonly Regex TexKey=new Regex(@"^[ \t\f]*textureCompression[ \t\f]*=(.*?)(\r\n|\r|\n)?$",RegexOptions.Singleline);
        /// <summary>
        /// Accepts only digits between optional blanks, so "version = 7\n" captures "7", while
        /// "version=7a" or an empty value does not match.
        /// </summary>
        private static readonly Regex OptionsVersion=new Regex(@"^[ \t\f]*version[ \t\f]*=[ \t\f]*(\d+)[ \t\f]*(?:\r\n|\r|\n)?$");
        /// <summary>
        /// Copies servers' password fields from the first-level server record whenever ip and port
        /// compare equal with ==. It has no host aliasing and no account lookup.
        /// </summary>
        private static readonly string oldFill="    local servers = getServerList();\n    for _,server in ipairs(servers) do\n        if server:getIp() == self.ip and server:getPort() == self.port then\n            self.serverPasswordEntry:setText(server:getServerPassword())\n            self.usernameEntry:setText(server:getUserName())\n            self.passwordEntry:setText(server:getPwd())\n            if getSteamModeActive() then\n                self.connectTypeEntry.selected[1] = server:getUseSteamRelay()\n            end\n        end\n    end";
        /// <summary>
        /// Sets valtarioSavedPwd only when a non-empty saved password was put into the field, so the
        /// connect snippet can tell a reused password from a typed one. The port is compared with
        /// tostring on both sides because one side may be a number and the other text.
        /// </summary>
        private static readonly string legacyFill="    -- ValtarioRememberAccount: the saved port is a number and +connect passes text.\n    self.valtarioSavedPwd = nil\n    local servers = getServerList();\n    for _,server in ipairs(servers) do\n        local ip = server:getIp()\n        local sameHost = ip == self.ip or (self.ip == \"valtario.example\" and ip == \"203.0.113.10\") or (self.ip == \"203.0.113.10\" and ip == \"valtario.example\")\n        if sameHost and tostring(server:getPort()) == tostring(self.port) then\n            self.serverPasswordEntry:setText(server:getServerPassword())\n            local account = nil\n            if server.getAccounts ~= nil then\n                local accounts = server:getAccounts()\n                if accounts ~= nil and accounts.size ~= nil then\n                    local savedAccount = nil\n                    for i = 0, accounts:size() - 1 do\n                        local candidate = accounts:get(i)\n                        if candidate ~= nil then\n                            account = candidate\n                            if candidate.isSavePwd ~= nil and candidate:isSavePwd() then savedAccount = candidate end\n                        end\n                    end\n                    if savedAccount ~= nil then account = savedAccount end\n                end\n            end\n            if account ~= nil and account.getUserName ~= nil then\n                self.usernameEntry:setText(account:getUserName())\n                if account.isSavePwd ~= nil and account:isSavePwd() and account.getPwd ~= nil then\n                    local saved = account:getPwd()\n                    if saved ~= nil and saved ~= \"\" then\n                        self.passwordEntry:setText(saved)\n                        self.valtarioSavedPwd = saved\n                    end\n                end\n                if getSteamModeActive() and account.getUseSteamRelay ~= nil and self.connectTypeEntry ~= nil then\n                    self.connectTypeEntry.selected[1] = account:getUseSteamRelay()\n                end\n            else\n                self.usernameEntry:setText(server:getUserName())\n                local saved = server:getPwd()\n                if saved ~= nil and saved ~= \"\" then\n                    self.passwordEntry:setText(saved)\n                    self.valtarioSavedPwd = saved\n                end\n                if getSteamModeActive() and self.connectTypeEntry ~= nil then\n                    self.connectTypeEntry.selected[1] = server:getUseSteamRelay()\n                end\n            end\n        end\n    end";
        /// <summary>
        /// Passes the entry's password straight through and a literal true as the tenth argument to
        /// connect.
        /// </summary>
        private static readonly string oldConnect="            ConnectToServer.instance:connect(self, \"\", self.usernameEntry:getText(), self.passwordEntry:getInternalText(),\n                self.ip, localIP, self.port, self.serverPasswordEntry:getInternalText(), useSteamRelay, true, 1);";
        /// <summary>
        /// Replaces the literal true passed to connect with "not reuse". When the typed password
        /// equals the one prefilled from a saved account, the flag is false and
        /// ValtarioRememberLogin is skipped. pcall keeps a failing helper from stopping the connect.
        /// </summary>
        private static readonly string legacyConnect="            local typed = self.passwordEntry:getInternalText()\n            local reuse = self.valtarioSavedPwd ~= nil and self.valtarioSavedPwd ~= \"\" and typed == self.valtarioSavedPwd\n            if not reuse then pcall(ValtarioRememberLogin, self) end\n            ConnectToServer.instance:connect(self, \"\", self.usernameEntry:getText(), typed,\n                self.ip, localIP, self.port, self.serverPasswordEntry:getInternalText(), useSteamRelay, not reuse, 1);";
        /// <summary>
        /// Defines ValtarioRememberLogin. It returns early on a nil popup, a blank trimmed username
        /// or an empty password. It then takes the last listed server whose host (or its fixed
        /// alias) and port match. If none matches, it creates one named Valtario, with port 16261
        /// when tonumber(popup.port) fails. An account is then looked up by exact username, again
        /// taking the last match. A new account is saved with savePwd true and authType 1. An
        /// existing one has its password re-encrypted and its last logon refreshed. The leading
        /// newline keeps the function off the end of whatever text precedes it.
        /// </summary>
        private static readonly string legacyHelper="\nfunction ValtarioRememberLogin(popup)\n    if popup == nil then return end\n    local username = popup.usernameEntry:getText()\n    if username == nil then return end\n    username = username:trim()\n    if username == \"\" then return end\n    local password = popup.passwordEntry:getInternalText()\n    if password == nil or password == \"\" then return end\n    local servers = getServerList()\n    local found = nil\n    for _,server in ipairs(servers) do\n        local ip = server:getIp()\n        local sameHost = ip == popup.ip or (popup.ip == \"valtario.example\" and ip == \"203.0.113.10\") or (popup.ip == \"203.0.113.10\" and ip == \"valtario.example\")\n        if sameHost and tostring(server:getPort()) == tostring(popup.port) then found = server end\n    end\n    if found == nil then\n        found = Server.new()\n        found:setName(\"Valtario\")\n        found:setIp(popup.ip)\n        found:setPort(tonumber(popup.port) or 16261)\n        found:setServerPassword(popup.serverPasswordEntry:getInternalText())\n        addServerToAccountList(found)\n    end\n    local account = nil\n    if found.getAccounts ~= nil then\n        local accounts = found:getAccounts()\n        if accounts ~= nil and accounts.size ~= nil then\n            for i = 0, accounts:size() - 1 do\n                local candidate = accounts:get(i)\n                if candidate ~= nil and candidate:getUserName() == username then account = candidate end\n            end\n        end\n    end\n    if account == nil then\n        account = Account.new()\n        account:setUserName(username)\n        account:encryptPwd(password)\n        account:setSavePwd(true)\n        account:setAuthType(1)\n        if getSteamModeActive() and account.setUseSteamRelay ~= nil and popup.connectTypeEntry ~= nil then\n            account:setUseSteamRelay(popup.connectTypeEntry.selected[1] == true)\n        end\n        account:setLastLogonNow()\n        addAccountToAccountList(found, account)\n    else\n        account:setUserName(username)\n        account:encryptPwd(password)\n        account:setSavePwd(true)\n        account:setLastLogonNow()\n        updateAccountToAccountList(account)\n    end\nend\n";
        /// <summary>
        /// Pause between download retries, in milliseconds. It is internal and mutable, so other
        /// code can shorten it.
        /// </summary>
        internal static int DownloadRetryPauseMs = 2000;
        private static readonly object VanillaLuaGate = new object();
        /// <summary>
        /// Pairs a file path with its byte content so both can be carried together.
        /// </summary>
        private class RetiredLuaFile { public string Path; public byte[] Bytes; }
        /// <summary>
        /// Keeps the causing exception as InnerException so the underlying failure stays available.
        /// </summary>
        internal sealed class FatalDownloadException : Exception { public FatalDownloadException(string message, Exception inner) : base(message, inner) {} }
        private sealed class RangesRefusedException : Exception { public RangesRefusedException(string m) : base(m) {} }
        private static readonly string[] RejoinHistory=new string[]{"f3a5ed419f283d8f642ae0b875358f6611d2b18bef3ae6eb64694440884f40c0","331dc4f650b4bd271dc6293473160a8713d48ff9e714195b678e5c7e6dc0050d","74cc24ab4448d7635e289ef88598fd949e9f39a2efcabf3a60324b67567664df","171020f37198d6f9ca720abc9b9b670a495679065cde1ba5eb904d6c19542db0"};
        private static readonly string[] LeanJoinHistory=new string[]{"00c33c4082aa1b3cb9db0728e24c858dd6417fe6b021726403551276994194fd","ccd3f54fbcf401db6521a2978d02fd1da93a496f0506e27ad1a7d49d2546878e"};
        /// <summary>
        /// Accepts 1 to 200 characters drawn from letters, digits, space and the punctuation
        /// listed. \z requires true end of input, so a trailing newline is rejected. For example,
        /// "My Mod (v2)" passes, while "a/b" and "" fail.
        /// </summary>
        private static readonly Regex MenuModId=new Regex(@"^[A-Za-z0-9 _.'()&+\-\[\]!]{1,200}\z");
        /// <summary>
        /// N and Progress are plain ints and default to zero until set.
        /// </summary>
        private sealed class PendingDownload { public Item Item; public int N, Progress; public string Archive; }
        /// <summary>
        /// 64 × 1024 × 1024 = 67,108,864 bytes per segment. It is public and mutable.
        /// </summary>
        public static long SegmentBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Starts with all SegmentThreads slots free and can never hold more than that, so at most
        /// SegmentThreads callers can hold a slot at once.
        /// </summary>
        private static readonly Semaphore segmentSlots = new Semaphore(SegmentThreads, SegmentThreads);

        /// <summary>
        /// Metadata timings in milliseconds: a 20 s stall limit, a 180 s overall cap and a 1 s
        /// pause between retries.
        /// </summary>
        public static int MetadataStallMs = 20000;
        public static int MetadataCapMs = 180 * 1000;
        public static int MetadataRetryPauseMs = 1000;
        /// <summary>
        /// Separate allow-lists for API requests and for zip downloads. Only hosts named here
        /// appear in each list.
        /// </summary>
        private static readonly string[] PzoptApiHosts = new string[] { "api.github.com" };
        private static readonly string[] PzoptZipHosts = new string[] { "mods.valtario.example", "mirror.valtario.example", "github.com", "objects.githubusercontent.com", "release-assets.githubusercontent.com", "github-releases.githubusercontent.com" };
        /// <summary>
        /// Missing is the default value, so an unassigned InstallationKind reads as Missing.
        /// </summary>
        public enum InstallationKind { Missing, NeedsVerification, Managed }
        private class FullPackInfo { public string tag; public long size; }
        /// <summary>
        /// The stopwatch starts at construction, so Finish reports total time since the object was
        /// created, not since the first Phase.
        /// </summary>
        private sealed class FinalizationProgress
        {
            private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            private readonly Action<string,int> status;
            private readonly Action<string> log;
            private string label;
            /// <summary>
            /// last starts at -1000 so the first Show after construction or Phase always passes the
            /// 250 ms check, because now is never negative.
            /// </summary>
            private long phaseStart, last = -1000, count;
            public FinalizationProgress(Action<string,int> status,Action<string> log){this.status=status;this.log=log;}
            /// <summary>
            /// Logs the finished phase's duration and entry count, except on the first call when
            /// label is null. It then resets the timer, throttle and counter and shows the new
            /// label at once. For example, a phase started at 1,200 ms and ended at 3,450 ms logs
            /// "2.25 s".
            /// </summary>
            public void Phase(string next){if(label!=null)log(string.Format(System.Globalization.CultureInfo.InvariantCulture,"Finalization: {0} completed in {1:F2} s ({2} entries)",label,(clock.ElapsedMilliseconds-phaseStart)/1000.0,count));label=next;phaseStart=clock.ElapsedMilliseconds;last=-1000;count=0;Show();}
            public void Tick(){count++;Show();}
            /// <summary>
            /// Updates the status at most once per 250 ms, always with progress 95. After Phase
            /// shows at 0 ms, a Tick at 100 ms is skipped and one at 260 ms is shown. The count
            /// still rises on every Tick.
            /// </summary>
            private void Show(){long now=clock.ElapsedMilliseconds;if(now-last<250)return;last=now;status(string.Format(System.Globalization.CultureInfo.InvariantCulture,"Finishing: {0} · {1:N0} entries checked · {2:F0} s elapsed",label,count,clock.Elapsed.TotalSeconds),95);}
            /// <summary>
            /// Show may be throttled here, but both log lines are always written. If Phase was
            /// never called, the label is empty in the first line.
            /// </summary>
            public void Finish(){Show();log(string.Format(System.Globalization.CultureInfo.InvariantCulture,"Finalization: {0} completed in {1:F2} s ({2} entries)",label,(clock.ElapsedMilliseconds-phaseStart)/1000.0,count));log(string.Format(System.Globalization.CultureInfo.InvariantCulture,"Finalization completed in {0:F2} s",clock.Elapsed.TotalSeconds));}
        }
    }
}
