/*
 * Gets Steam Workshop items onto disk through the installed game's own steam_api64.dll and returns
 * a map from each requested item id string to its install folder. Prepare opens a Native session,
 * which loads the DLL, sets the Steam app environment variables, initializes Steam and resolves
 * the UGC, User and Utils interfaces, then hands it to Acquire and disposes it afterwards. Acquire
 * takes the items one at a time through a polling loop: pump callbacks, read the item's state
 * bits, subscribe if needed, request a download if needed, report status, and stop once the item
 * is ready and has a folder. Stall and total timeouts, failed results and a final recheck of the
 * found folders become IOException messages meant for the user. Sleep and clock are passed in, and
 * the IApi interface lets Acquire run against something other than the native library.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;

namespace ElvaLio
{
    public static class SteamWorkshopNative
    {
        public const string Mismatch = "Steam and server mod versions differ; try again after the server pack refresh.";

        /// <summary>
        /// Maps the Win32 error from a failed load to a short explanation; codes other than 126, 5
        /// and 193 get the generic hint.
        /// </summary>
        public static string LoadFailureHint(int error)
        {
            switch (error)
            {
                case 126: return "a DLL it depends on is missing";
                case 5: return "access denied, or antivirus is blocking it";
                case 193: return "wrong architecture: the launcher and the DLL are not both 64-bit";
                default: return "see the Windows error code";
            }
        }

        /// <summary>
        /// A non-null blockedPath means a DLL file existed but would not load, and that message
        /// wins; otherwise every probed path is listed, and a null missingPaths is treated as
        /// empty.
        /// </summary>
        public static string LoadFailureMessage(IList<string> missingPaths, string blockedPath, int error)
        {
            if (blockedPath != null) return "Found the installed game's Steam API at " + blockedPath + " but Windows could not load it (error " + error + ": " + LoadFailureHint(error) + "). Verify Project Zomboid in Steam.";
            return "Could not find the installed game's Steam API (steam_api64.dll). Checked: " + string.Join("; ", new List<string>(missingPaths ?? new string[0]).ToArray()) + ". Verify Project Zomboid in Steam.";
        }

        /// <summary>
        /// Uses a 120 s stall limit, a 1800 s overall limit and a 250 ms pause between polls; the
        /// native session is disposed even when Acquire throws.
        /// </summary>
        public static Dictionary<string, string> Prepare(string game, IEnumerable<string> ids, Action<string, int> status)
        {
            using (Native api = new Native(game))
            {
                return Acquire(api, new List<string>(ids), status, 120.0, 1800.0, delegate { System.Threading.Thread.Sleep(250); }, delegate { return DateTime.UtcNow; });
            }
        }

        /// <summary>
        /// The stall limit restarts whenever the observed state changes, while the total limit
        /// counts from the first call and covers all items together. The progress value passed to
        /// status is (ordinal - 1) * 90 / ids.Count, so with 3 ids the second item reports 30. Each
        /// id must parse as an unsigned decimal, and a repeated id makes folders.Add throw.
        /// </summary>
        public static Dictionary<string, string> Acquire(IApi api, List<string> ids, Action<string, int> status, double stall, double total, Action sleep, Func<DateTime> now)
        {
            Dictionary<string, string> folders = new Dictionary<string, string>();
            DateTime started = now();
            int ordinal = 0;
            foreach (string item in ids)
            {
                ulong id = ulong.Parse(item, System.Globalization.CultureInfo.InvariantCulture);
                // pending holds the subscribe call handle; pendingSeen stops a second subscribe
                // once that call has completed, even if bit 1 is still clear.
                ulong pending = 0;
                bool pendingSeen = false;
                bool downloaded = false;
                // resultSeen is set only by a result received after this code asked for a
                // download, so a download started elsewhere can't satisfy it.
                bool resultSeen = false;
                string lastProgress = null;
                // Start of the stall window for this item; it moves forward each time the progress
                // string changes.
                DateTime movement = now();
                ordinal++;
                while (true)
                {
                    if ((now() - started).TotalSeconds > total) throw new IOException("Steam Workshop timed out. Check Steam Downloads and try again.");
                    Dictionary<ulong, int> results = api.Pump();
                    int result;
                    // Results are checked only after a download was requested; any result other
                    // than 1 aborts the whole run.
                    if (downloaded && results.TryGetValue(id, out result))
                    {
                        if (result != 1) throw new IOException("Steam Workshop download failed (result " + result + "). Check Steam Downloads.");
                        resultSeen = true;
                    }
                    uint state = api.State(id);
                    // Subscribes only when bit 1 is clear and no subscribe call is outstanding or
                    // finished; a zero handle counts as failure to start.
                    if ((state & 1) == 0 && pending == 0 && !pendingSeen)
                    {
                        pending = api.Subscribe(id);
                        if (pending == 0) throw new IOException("Steam could not start the Workshop subscription.");
                    }
                    if (pending != 0)
                    {
                        // While the call is outstanding the loop only reports and waits, so the
                        // download and folder steps never run before the subscription completes.
                        if (api.Subscribed(pending)) { pending = 0; pendingSeen = true; }
                        else
                        {
                            status("Steam Workshop " + ordinal + "/" + ids.Count + " | " + item + " | waiting for subscription | " + (int)(now() - started).TotalSeconds + "s elapsed", (ordinal - 1) * 90 / ids.Count);
                            if ((now() - movement).TotalSeconds > stall) throw new IOException("Steam subscription stalled. Check Steam and try again.");
                            sleep(); continue;
                        }
                    }
                    ulong done, totalBytes;
                    // Ready means bits 1 and 4 are set and none of bits 8, 16 or 32 (mask 56) is,
                    // and, if this loop requested a download, its result has arrived. An empty
                    // folder string keeps the loop polling.
                    if (((state & 5) == 5) && ((state & 56) == 0) && (!downloaded || resultSeen))
                    {
                        string folder = api.Folder(id);
                        if (!string.IsNullOrEmpty(folder)) { folders.Add(item, folder); break; }
                    }
                    // Requests a download at most once per item: the item must be subscribed, bits
                    // 16 and 32 must be clear, and either bit 4 is clear or bit 8 is set.
                    if ((state & 1) != 0 && (state & 48) == 0 && ((state & 4) == 0 || (state & 8) != 0) && !downloaded)
                    {
                        if (!api.Download(id)) throw new IOException("Steam could not start the Workshop download. Check Steam Downloads.");
                        downloaded = true;
                    }
                    api.Progress(id, out done, out totalBytes);
                    // The state, byte counts and resultSeen are folded into one string so that any
                    // change in them counts as movement for the stall check.
                    string progress = state + ":" + done + ":" + totalBytes + ":" + resultSeen;
                    if (progress != lastProgress) { lastProgress = progress; movement = now(); }
                    status("Steam Workshop " + ordinal + "/" + ids.Count + " | " + item + " | " + done + "/" + totalBytes + " bytes | " + (int)(now() - started).TotalSeconds + "s elapsed | " + (((state & 16) != 0) ? "downloading" : "waiting for Steam"), (ordinal - 1) * 90 / ids.Count);
                    if ((now() - movement).TotalSeconds > stall) throw new IOException("Steam Workshop made no progress. Check Steam Downloads and try again.");
                    sleep();
                }
            }
            // Rechecks each found item after all items are done, because an earlier item could
            // change state or folder while later ones were downloading.
            foreach (KeyValuePair<string, string> found in folders)
            {
                ulong id = ulong.Parse(found.Key, System.Globalization.CultureInfo.InvariantCulture);
                uint state = api.State(id);
                if ((state & 5) != 5 || (state & 56) != 0 || api.Folder(id) != found.Value)
                    throw new IOException("Steam Workshop readiness changed. Try again before launching.");
            }
            return folders;
        }

        /// <summary>
        /// Binds to steam_api64.dll by name at runtime instead of static imports, so the DLL found
        /// in the game folder is the one that gets used.
        /// </summary>
        private sealed class Native : IApi
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
            [DllImport("kernel32.dll")] private static extern IntPtr GetProcAddress(IntPtr module, string name);
            [DllImport("kernel32.dll")] private static extern bool FreeLibrary(IntPtr module);

            /// <summary>
            /// library, ugc, user and utils are native handles, and pipe is the Steam pipe for
            /// manual callback dispatch; initialized and environmentChanged tell Dispose which
            /// steps to undo.
            /// </summary>
            private IntPtr library, ugc, user, utils; private int pipe; private bool initialized, environmentChanged;
            private string oldApp, oldGame;
            /// <summary>
            /// Looks up the export on every call, so each API method pays a GetProcAddress; a
            /// missing export becomes an IOException naming it.
            /// </summary>
            private T Fn<T>(string name) where T : class
            {
                IntPtr address = GetProcAddress(library, "SteamAPI_" + name);
                if (address == IntPtr.Zero) throw new IOException("Installed Steam API lacks " + name + ". Update Project Zomboid in Steam.");
                return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
            }
            /// <summary>
            /// Tries versioned accessors from newest down to oldest, zero-padded to three digits;
            /// for UGC that is _v021 through _v016. A found export returning null also moves on to
            /// the next version.
            /// </summary>
            private IntPtr Interface(string name, int newest, int oldest)
            {
                for (int version = newest; version >= oldest; version--)
                {
                    IntPtr address = GetProcAddress(library, "SteamAPI_Steam" + name + "_v" + version.ToString("000"));
                    if (address == IntPtr.Zero) continue;
                    IntPtr result = ((GetInterface)Marshal.GetDelegateForFunctionPointer(address, typeof(GetInterface))).Invoke();
                    if (result != IntPtr.Zero) return result;
                }
                throw new IOException("Installed Steam API lacks " + name + ". Update Project Zomboid in Steam.");
            }

            /// <summary>
            /// Probes four locations under the game folder in order and keeps the first that loads;
            /// the catch disposes whatever was set up before rethrowing, so a failed constructor
            /// leaves no library loaded or environment changed.
            /// </summary>
            public Native(string game)
            {
                try
                {
                    List<string> missingPaths = new List<string>(); string blocked = null; int blockedError = 0;
                    var paths = new[] {
                        "steam_api64.dll", "natives\\steam_api64.dll",
                        "natives\\win64\\steam_api64.dll", "win64\\steam_api64.dll"
                    };
                    library = IntPtr.Zero;
                    foreach (string value in paths)
                    {
                        string path = Path.GetFullPath(Path.Combine(game, value));
                        if (!File.Exists(path)) { missingPaths.Add(path); continue; }
                        library = LoadLibraryEx(path, IntPtr.Zero, 0x00000008);
                        if (library != IntPtr.Zero) break;
                        // Records only the first file that existed but failed to load, with its
                        // error read right after LoadLibraryEx.
                        if (blocked == null) { blockedError = Marshal.GetLastWin32Error(); blocked = path; }
                    }
                    if (library == IntPtr.Zero) throw new IOException(LoadFailureMessage(missingPaths, blocked, blockedError));
                    // The previous values are saved before overwriting so Dispose can put them
                    // back.
                    oldApp = Environment.GetEnvironmentVariable("SteamAppId");
                    oldGame = Environment.GetEnvironmentVariable("SteamGameId");
                    environmentChanged = true;
                    Environment.SetEnvironmentVariable("SteamAppId", "108600");
                    Environment.SetEnvironmentVariable("SteamGameId", "108600");
                    // A 1024-byte buffer is handed to InitFlat and freed right after the call,
                    // whether Init succeeds or not.
                    IntPtr error = Marshal.AllocHGlobal(1024);
                    try { if (Fn<Init>("InitFlat").Invoke(error) != 0) throw new IOException("Steam could not connect. Start Steam, sign in, and try again."); }
                    finally { Marshal.FreeHGlobal(error); }
                    // Set before the interface lookups so that any later failure still reaches
                    // Shutdown in Dispose.
                    initialized = true;
                    ugc = Interface("UGC", 21, 16); user = Interface("User", 23, 19); utils = Interface("Utils", 10, 9);
                    if (!Fn<Bool>("ISteamUser_BLoggedOn").Invoke(user)) throw new IOException("Sign in to Steam before checking mods.");
                    // Fails if Steam reports an app id other than
                    // IncrementalMods.ProjectZomboidAppId, even after the environment variables
                    // above were set.
                    if (Fn<UInt>("ISteamUtils_GetAppID").Invoke(utils) != IncrementalMods.ProjectZomboidAppId) throw new IOException("Steam connected to the wrong game. Restart Steam and try again.");
                    // Manual dispatch must be on before GetHSteamPipe and before Pump or
                    // Subscribed use the pipe.
                    Fn<Void>("ManualDispatch_Init").Invoke();
                    pipe = Fn<Pipe>("GetHSteamPipe").Invoke();
                }
                catch { Dispose(); throw; }
            }

            public uint State(ulong id) { return Fn<ItemState>("ISteamUGC_GetItemState").Invoke(ugc, id); }
            public ulong Subscribe(ulong id) { return Fn<Subscription>("ISteamUGC_SubscribeItem").Invoke(ugc, id); }
            /// <summary>
            /// Returns false while the call is still running; once it completes it either returns
            /// true or throws, reading a 16-byte result whose first int must be 1.
            /// </summary>
            public bool Subscribed(ulong call)
            {
                bool failed;
                if (!Fn<CallComplete>("ISteamUtils_IsAPICallCompleted").Invoke(utils, call, out failed)) return false;
                if (failed) throw new IOException("Steam subscription failed. Try again in Steam.");
                IntPtr result = Marshal.AllocHGlobal(16);
                try
                {
                    if (!Fn<CallResult>("ManualDispatch_GetAPICallResult").Invoke(pipe, call, result, 16, 1313, out failed) || failed || Marshal.ReadInt32(result) != 1)
                        throw new IOException("Steam rejected the Workshop subscription. Try again in Steam.");
                }
                finally { Marshal.FreeHGlobal(result); }
                return true;
            }
            public bool Download(ulong id) { return Fn<DownloadItem>("ISteamUGC_DownloadItem").Invoke(ugc, id, true); }
            /// <summary>
            /// Runs one dispatch frame, then drains every queued callback. Only callback 3406 with
            /// at least 24 bytes and the expected app id is kept, read as item id at offset 8 and
            /// result at offset 16. A later callback for the same id overwrites the earlier one.
            /// </summary>
            public Dictionary<ulong, int> Pump()
            {
                Fn<Frame>("ManualDispatch_RunFrame").Invoke(pipe);
                Dictionary<ulong, int> results = new Dictionary<ulong, int>();
                Callback callback;
                while (Fn<Next>("ManualDispatch_GetNextCallback").Invoke(pipe, out callback))
                {
                    try
                    {
                        if (callback.callback == 3406 && callback.size >= 24 && Marshal.ReadInt32(callback.data) == IncrementalMods.ProjectZomboidAppId)
                            results[(ulong)Marshal.ReadInt64(callback.data, 8)] = Marshal.ReadInt32(callback.data, 16);
                    }
                    finally { Fn<Frame>("ManualDispatch_FreeLastCallback").Invoke(pipe); }
                }
                return results;
            }
            public void Progress(ulong id, out ulong done, out ulong total) { Fn<Info>("ISteamUGC_GetItemDownloadInfo").Invoke(ugc, id, out done, out total); }
            /// <summary>
            /// Returns null when Steam has no install info. The path is cut at the first zero byte,
            /// or the whole buffer if none, and decoded as strict UTF-8, which throws on invalid
            /// bytes. A reported folder that doesn't exist throws.
            /// </summary>
            public string Folder(ulong id)
            {
                ulong size; uint stamp; byte[] path = new byte[32768];
                if (!Fn<InstallInfo>("ISteamUGC_GetItemInstallInfo").Invoke(ugc, id, out size, path, 32768, out stamp)) return null;
                int end = Array.IndexOf(path, (byte)0); string resolved = new UTF8Encoding(false, true).GetString(path, 0, end < 0 ? path.Length : end);
                if (!Directory.Exists(resolved)) throw new IOException("Steam reports this mod installed, but its folder is missing. Repair it in Steam and try again.");
                return resolved;
            }
            /// <summary>
            /// Shutdown runs only after a successful Init, while the finally block always restores
            /// the saved environment variables and frees the library, even if Shutdown throws.
            /// </summary>
            public void Dispose()
            {
                try { if (initialized) Fn<Void>("Shutdown").Invoke(); }
                finally
                {
                    initialized = false;
                    if (environmentChanged) { Environment.SetEnvironmentVariable("SteamAppId", oldApp); Environment.SetEnvironmentVariable("SteamGameId", oldGame); environmentChanged = false; }
                    if (library != IntPtr.Zero) { FreeLibrary(library); library = IntPtr.Zero; }
                }
            }

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr GetInterface();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Init(IntPtr error);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private delegate bool Bool(IntPtr self);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint UInt(IntPtr self);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Void();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Pipe();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Frame(int pipe);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private delegate bool Next(int pipe, out Callback message);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate ulong Subscription(IntPtr self, ulong id);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private delegate bool CallComplete(IntPtr self, ulong call, [MarshalAs(UnmanagedType.I1)] out bool failed);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private delegate bool CallResult(int pipe, ulong call, IntPtr data, int size, int callback, [MarshalAs(UnmanagedType.I1)] out bool failed);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private delegate bool DownloadItem(IntPtr self, ulong id, [MarshalAs(UnmanagedType.I1)] bool high);
            /// <summary>
            /// Mirrors the native callback message as read by Pump: user and callback id, a pointer
            /// to the payload, and its size in bytes.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 8)] private struct Callback { public int user, callback; public IntPtr data; public int size; }
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private delegate bool InstallInfo(IntPtr self, ulong id, out ulong size, [Out] byte[] folder, uint length, out uint stamp);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private delegate bool Info(IntPtr self, ulong id, out ulong done, out ulong total);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint ItemState(IntPtr self, ulong id);
        }

        /// <summary>
        /// The calls Acquire makes, so a substitute can stand in for Native; Acquire itself never
        /// calls Dispose.
        /// </summary>
        public interface IApi : IDisposable
        {
            uint State(ulong id);
            ulong Subscribe(ulong id);
            bool Subscribed(ulong call);
            bool Download(ulong id);
            Dictionary<ulong, int> Pump();
            void Progress(ulong id, out ulong done, out ulong total);
            string Folder(ulong id);
        }
    }
}
