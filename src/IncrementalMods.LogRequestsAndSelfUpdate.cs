/*
 * Gathers crash evidence, answers log-upload requests from the game, and carries out the
 * launcher's self-update. For log requests, AnswerLogRequest polls the request file through
 * PollLogRequest and ParseLogRequest and uploads the console tail when sharing is allowed. It then
 * atomically writes a result file whose id PollLogRequest reads back, so each request is answered
 * once; ConsoleWatchState carries handled ids and a possibly torn request between polls.
 * Self-update runs in order: TryReadLauncherVersion verifies a signed release against a saved
 * checkpoint, InstallLauncherUpdate downloads, bounds and hash-checks the file and stages it as
 * "<exe>.new", StartStagedLauncher runs it, and FinishLauncherUpdate copies it over the target.
 * SafePath and ValidateAbsolutePath confine relative paths to a root and refuse reparse points.
 */
namespace ElvaLio {
 using System;
 using System.Collections.Generic;
 using System.IO;
 using System.Net;
 using System.Net.Cache;
 using System.Diagnostics;
 using System.Security.Cryptography;
 using System.Text;
 using System.Text.RegularExpressions;
 using System.Threading;
 using System.Web.Script.Serialization;

 public static partial class IncrementalMods {
  // The JVM writes hs_err_pid*.log when it really dies, so the real cause is in that file.
  // Collects it, with the tail of the game's output log, for the report's "what just happened".
  public static List<string> CrashFacts(string gameDir, string zomboidDir, DateTime startedUtc) {
   List<string> facts = new List<string>();
   // Reset first, so a run that finds no crash report does not leave the previous run's path
   // behind for the caller.
   LastKeptReport = null;
   try {
    string gameLog = SafePath(zomboidDir, "valtario-pzexe.log");
    if (System.IO.File.Exists(gameLog)) {
     string[] gameLines = System.IO.File.ReadAllLines(gameLog);
     for (int i = Math.Max(0, gameLines.Length - 40); i < gameLines.Length; i++) if (gameLines[i].Trim().Length > 0) facts.Add("game output: " + gameLines[i]);
    }
   } catch (Exception) { facts.Add("game output: unavailable"); }
   try {
    string best = null; DateTime bestWhen = DateTime.MinValue;
    if (!String.IsNullOrEmpty(gameDir) && Directory.Exists(gameDir)) {
     foreach (string report in Directory.GetFiles(gameDir, "hs_err_pid*.log")) {
      DateTime written = File.GetLastWriteTimeUtc(report);
      // A report counts only if it was written no earlier than 5 seconds before startedUtc; among
      // those the newest wins. One stamped 3 s before the start qualifies, while one left 10
      // minutes earlier by another run does not.
      if (written >= startedUtc.AddSeconds(-5) && written > bestWhen) { best = report; bestWhen = written; }
     }
    }
    if (best == null) { facts.Add("no hs_err_pid*.log from this run in the game folder"); }
    else {
     // The report is bundled the NEXT launcher run, a different folder - keep the real file.
     LastKeptReport = KeepFullCrashReport(best, zomboidDir) ?? best;
     facts.Add("JVM crash report " + Path.GetFileName(best) + ":");
     string[] reportLines = File.ReadAllLines(best);
     // Only the first 70 non-blank lines go into the facts; the full file is what LastKeptReport
     // points at.
     for (int i = 0; i < Math.Min(70, reportLines.Length); i++) if (reportLines[i].Trim().Length > 0) facts.Add("  " + reportLines[i]);
    }
   } catch (Exception) { }
   // Errors in the crash-report search are swallowed, so the facts gathered up to that point are
   // still returned.
   return facts;
  }
  // What, if anything, to copy from Zomboid's console.txt now: once at about 5 and 10
  // minutes in, then every 10 minutes, or after 5 when the console grew by 3 MB.
  // A stopped game reports a crash or a close.
  public static string NextConsoleSend(double elapsedMinutes, bool gameAlive,
    bool sentFive, bool sentTen, bool exitKnown, int exitCode, double secondsSinceCopy, long grownBytes) {
   // Checked first: a game that is no longer running never triggers a timed send. An unknown exit
   // code counts as "closed", not "crash".
   if (!gameAlive) return exitKnown && exitCode != 0 ? "crash" : "closed";
   if (!sentFive && elapsedMinutes >= ConsoleFirstSendMinutes) return "5 minutes";
   if (!sentTen && elapsedMinutes >= ConsoleSecondSendMinutes) return "10 minutes";
   // Until the ten-minute send has been made, the periodic rules below do not apply, so between
   // the two marks this returns null.
   if (!sentTen) return null;
   if (secondsSinceCopy >= ConsolePlayingSeconds) return "playing";
   // Growth alone is not enough: at least ConsoleGrowthFloorSeconds must also have passed since
   // the last copy.
   if (grownBytes >= ConsoleGrowthBytes && secondsSinceCopy >= ConsoleGrowthFloorSeconds) return "playing";
   return null;
  }
  // Length of Zomboid's live console.txt, or -1 when that cannot be established.
  public static long ConsoleLength(string zomboidDir) {
   try {
    System.IO.FileInfo fi = new System.IO.FileInfo(Path.Combine(zomboidDir, "console.txt"));
    // -1 separates a missing or unreadable console from an empty one, which reports 0.
    return fi.Exists ? fi.Length : -1;
   } catch (Exception) { return -1; }
  }
 public static string LogUploadFailedText(int code) {
  return "upload failed (HTTP " + code.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
 }
 // Strict parser for the Lua mod's request file: the id shape-checks before it is ever
 // used to build a filename.
 public static LogRequest ParseLogRequest(string text) {
  if (String.IsNullOrEmpty(text)) return null;
  string version = null; LogRequest r = new LogRequest();
  foreach (string raw in text.Split('\n')) {
   // Accepts both LF and CRLF line endings.
   string line = raw.EndsWith("\r", StringComparison.Ordinal) ? raw.Substring(0, raw.Length - 1) : raw;
   int eq = line.IndexOf('=');
   // Skips lines without '=' and lines that start with '=', which would have an empty key. A later
   // duplicate key overwrites an earlier one.
   if (eq <= 0) continue;
   // The value is everything after the first '=', so a note may itself contain '='.
   string k = line.Substring(0, eq), v = line.Substring(eq + 1);
   if (k == "v") version = v; else if (k == "id") r.Id = v; else if (k == "kind") r.Kind = v;
   else if (k == "user") r.User = v; else if (k == "note") r.Note = v; else if (k == "reason") r.Reason = v;
  }
  // The id must be digits, a hyphen and exactly four lowercase hex characters. "\z" also rejects a
  // trailing newline, which "$" would let through. "1700-a3f0" passes; "1700-A3F0" and "1700-a3f"
  // fail.
  if (version != "1" || r.Id == null || !Regex.IsMatch(r.Id, "^[0-9]+-[0-9a-f]{4}\\z")) return null;
  if (r.Kind != "player" && r.Kind != "escape") return null;
  return r;
 }
 public static string HeaderB64(string value) {
  // Null or empty gives "", not the encoding of an empty string; the encoder writes no BOM.
  if (String.IsNullOrEmpty(value)) return "";
  return Convert.ToBase64String(new UTF8Encoding(false).GetBytes(value));
 }
 public static string LogResultText(string id, string status, string message) {
  return "v=1\nid=" + id + "\nstatus=" + status + "\nmessage=" + message + "\n";
 }
 // Atomic replace - the game-side Lua must never read a half-written result.
 public static void WriteLogResult(string zomboidDir, string id, string status, string message) {
  string luaDir = Path.Combine(zomboidDir, "Lua");
  Directory.CreateDirectory(luaDir);
  string dest = SafePath(luaDir, LogResultFile);
  // The temp file sits in the same folder with a GUID-unique name, so the final replace or move
  // stays within one volume and concurrent writers do not collide.
  string tmp = SafePath(luaDir, LogResultFile + "-" + Guid.NewGuid().ToString("N") + ".tmp");
  File.WriteAllBytes(tmp, new UTF8Encoding(false).GetBytes(LogResultText(id, status, message)));
  try {
   for (int attempt = 0; ; attempt++) {
    try {
     // File.Replace needs an existing destination, so the first write uses Move instead.
     if (File.Exists(dest)) File.Replace(tmp, dest, null); else File.Move(tmp, dest);
     break;
    } catch (IOException) {
     // Up to 10 attempts, 100 ms apart, while the game may hold the file open; the tenth failure
     // is rethrown.
     if (attempt >= 9) throw; Thread.Sleep(100);
    } catch (UnauthorizedAccessException) {
     if (attempt >= 9) throw; Thread.Sleep(100);
    }
   }
  } finally {
   // After a successful replace the temp file is gone; this removes it only when every attempt
   // failed.
   try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
  }
 }
 /// <summary>
 /// Reads back the id of the last written result, so a request already answered before the launcher
 /// restarted is not uploaded again. Any read error gives null.
 /// </summary>
 private static string ReadLogResultId(string zomboidDir) {
  try {
   string path = Path.Combine(Path.Combine(zomboidDir, "Lua"), LogResultFile);
   if (!File.Exists(path)) return null;
   // The first line starting with "id=" wins.
   foreach (string raw in File.ReadAllText(path, new UTF8Encoding(false)).Split('\n'))
    if (raw.StartsWith("id=", StringComparison.Ordinal)) return raw.Substring(3).Trim();
  } catch (Exception) { }
  return null;
 }
 // The request file is untrusted: its size and age are capped, and each request id is
 // answered once.
 public static LogRequest PollLogRequest(string zomboidDir, DateTime nowUtc, ConsoleWatchState state) {
  string path = Path.Combine(Path.Combine(zomboidDir, "Lua"), LogRequestFile);
  FileInfo fi = new FileInfo(path);
  // Size and age are checked before opening, so an oversized or stale file is never read.
  if (!fi.Exists || fi.Length > LogRequestMaxBytes) return null;
  if ((nowUtc - fi.LastWriteTimeUtc).TotalSeconds > LogRequestMaxAgeSeconds) return null;
  byte[] data;
  // The share flags let the game keep writing or deleting the file while it is read.
  using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
   // Rechecked on the open stream, because the file may have grown between the FileInfo check and
   // opening.
   if (fs.Length > LogRequestMaxBytes) return null;
   data = new byte[fs.Length];
   int n = 0;
   while (n < data.Length) { int r = fs.Read(data, n, data.Length - n); if (r <= 0) break; n += r; }
   // A short read gives null; the next poll tries again.
   if (n < data.Length) return null;
  }
  string text = new UTF8Encoding(false).GetString(data);
  // Drops a UTF-8 BOM, which would otherwise become part of the first key.
  if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
  LogRequest request = ParseLogRequest(text);
  // An unparsable file also clears the pending torn-request text.
  if (request == null) { state.UnfinishedRequest = null; return null; }
  // Without a final newline, the first sighting stores the text and returns null. If the next poll
  // sees the same text, the request is accepted; if the text changed, it is stored again and the
  // wait restarts.
  if (!text.EndsWith("\n", StringComparison.Ordinal)) {
   // A torn Lua write may still lack its final newline. Give one later poll to observe
   // completion before judging it.
   if (state.UnfinishedRequest != text) { state.UnfinishedRequest = text; return null; }
  }
  state.UnfinishedRequest = null;
  // HandledRequests lives only in memory; the result-file check below covers ids answered by an
  // earlier launcher run.
  if (state.HandledRequests.Contains(request.Id)) return null;
  // An id already present in the result file is recorded as handled without uploading.
  if (request.Id == ReadLogResultId(zomboidDir)) { state.HandledRequests.Add(request.Id); return null; }
  return request;
 }
 // Returns {id,status,message} for diagnostics, or null when nothing was requested.
 public static string[] AnswerLogRequest(string zomboidDir, string uploadUrl, bool gameAlive,
   DateTime nowUtc, ConsoleWatchState state, string user, string machine) {
  // Requests are only answered while the game runs, and nothing is polled otherwise.
  if (!gameAlive) return null;
  LogRequest request;
  try { request = PollLogRequest(zomboidDir, nowUtc, state); } catch (Exception) { return null; }
  if (request == null) return null;
  // Marked as handled before the upload, so a failed upload is reported once and not retried for
  // the same id.
  state.HandledRequests.Add(request.Id);
  string status = "failed", message = LogNoGameLogText;
  // Measured before the tail is read and handed to state.Copied only on success, so growth during
  // the attempt still counts toward the next automatic send.
  long lengthBeforeAttempt = ConsoleLength(zomboidDir);
  ConsoleRecord rec = null;
  // Any failure reading the tail leaves rec null, which gives the "no game log" message.
  try { string p = Path.Combine(zomboidDir, "console.txt"); if (File.Exists(p)) rec = ReadConsoleTail(p, LoadOrCreateConsoleClientId(zomboidDir)); } catch (Exception) { rec = null; }
  // The privacy switch takes precedence over whether a log exists.
  if (!DiagnosticPrivacy.Allowed(zomboidDir)) { status = "disabled"; message = "Diagnostic sharing is OFF in the launcher"; }
  else if (rec == null) { message = LogNoGameLogText; }
  else {
   rec.WindowsUser = ConsoleIdentityLabel(user); rec.Machine = ConsoleIdentityLabel(machine);
   rec.When = request.Kind; rec.Request = request.Id;
   // The free-text note and reason are sent as base64 of their UTF-8 bytes.
   rec.NoteB64 = HeaderB64(request.Note); rec.ReasonB64 = HeaderB64(request.Reason);
   int code = -1;
   try { code = UploadConsoleTo(uploadUrl, rec); } catch (Exception) { code = -1; }
   // Both 200 and 204 count as delivered.
   if (code == 200 || code == 204) {
    status = "sent"; message = LogSentText;
    state.Copied(nowUtc, lengthBeforeAttempt);
    // Failing to remember the hash does not change the "sent" result.
    try { RememberConsoleSha(zomboidDir, rec.Sha256); } catch (Exception) { }
   } else if (code == DiagnosticPrivacy.Disabled) { status = "disabled"; message = "Diagnostic sharing is OFF in the launcher";
   } else message = code < 0 ? LogNoConnectionText : LogUploadFailedText(code);
  }
  // A failed result write is only traced; the outcome is still logged and returned.
  try { WriteLogResult(zomboidDir, request.Id, status, message); }
  catch (Exception ex) { Trace("Log request " + request.Id + ": the result file was not written. " + ex.Message); }
  Trace("Log request " + request.Id + " (" + request.Kind + "): " + status + (status == "sent" ? "" : ", " + message));
  return new string[] { request.Id, status, message };
 }
 // ------------------------------------------------------------------
 // SELF-UPDATE. The launcher replaces itself only with a signed, size-capped and
 // hash-verified download, staged beside it as "<exe>.new".
 private static System.Web.Script.Serialization.JavaScriptSerializer Json() {
  return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = LauncherUpdateMaxBytes, RecursionLimit = 64 };
 }
 // Lowercase hex SHA-256 of a file. Shared by the mod-file and launcher verifiers.
 public static string Hash(string path) {
  // Hashes the whole file in one pass; the result is 64 lowercase hex characters without
  // separators.
  using (FileStream fs = File.OpenRead(path))
  using (HashAlgorithm h = NewSha256()) return BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
 }
 private static string HashReading(string path, byte[] buffer, Action<long> progress) {
  using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
  using (HashAlgorithm h = NewSha256()) {
   int n; long total = 0;
   // progress gets the running byte total after each block.
   while ((n = fs.Read(buffer, 0, buffer.Length)) > 0) { h.TransformBlock(buffer, 0, n, buffer, 0); total += n; progress(total); }
   // An empty final block completes the hash after the last real block.
   h.TransformFinalBlock(new byte[0], 0, 0);
   return BitConverter.ToString(h.Hash).Replace("-", "").ToLowerInvariant();
  }
 }
 private static bool Digest(string value) {
  // Exactly 64 lowercase hex characters; uppercase digests are rejected.
  return value != null && Regex.IsMatch(value, "^[0-9a-f]{64}\\z");
 }
 // Resolve a server-supplied relative path strictly INSIDE root. The textual checks reject
 // `..`, separators and drive/stream forms; the canonical containment check below is what
 // actually holds, and ValidateAbsolutePath refuses linked components.
 public static string SafePath(string root, string relative) { return ResolvePath(root, relative, true); }
 private static string ResolvePath(string root, string relative, bool checkLinks) {
  // Rejects backslashes, any ':' (drive letters and alternate streams), a leading '/' and NUL.
  // Only '/' may separate parts.
  if (String.IsNullOrEmpty(relative) || relative.IndexOf('\\') >= 0 || relative.IndexOf(':') >= 0 || relative.StartsWith("/") || relative.IndexOf('\0') >= 0)
   throw new IOException("Unsafe mod path.");
  string[] parts = relative.Split('/');
  foreach (char c in relative) if (c < ' ' || c == 127) throw new IOException("Control characters in mod paths are not supported.");
  foreach (string part in parts) {
   // Device names open the device even with an extension: "CON.txt" opens the console.
   if (Regex.IsMatch(part.Split('.')[0].TrimEnd(' '), "^(CON|PRN|AUX|NUL|CONIN\\$|CONOUT\\$|COM[0-9¹²³]|LPT[0-9¹²³])\\z", RegexOptions.IgnoreCase))
    throw new IOException("Reserved Windows device path: " + relative);
  }
  foreach (string part in parts) {
   // An empty part also rejects "a//b" and a trailing '/'. Names ending in '.' or ' ' are refused
   // because Windows would strip those characters.
   if (part == "" || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") ||
    part.IndexOfAny(new char[] { '<', '>', '"', '|', '?', '*' }) >= 0 || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])($|\\.)", RegexOptions.IgnoreCase))
    throw new IOException("Unsafe mod filename: " + relative);
  }
  string rootFull = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar);
  string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relative.Replace('/', System.IO.Path.DirectorySeparatorChar)));
  // The separator appended to the root stops a sibling folder from passing. With root "C:\Mods",
  // "C:\ModsX\f" fails while "C:\Mods\f" passes.
  if (!full.StartsWith(rootFull + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Mod path escaped its folder.");
  if (checkLinks) ValidateAbsolutePath(full);
  return full;
 }
 internal static string VerifiedEntryPath(string mods, Entry entry) {
  // Only the link check is applied here; the textual checks of ResolvePath are not.
  return ValidateAbsolutePath(Path.Combine(mods, entry.path.Replace('/', Path.DirectorySeparatorChar)));
 }
 // Windows also has links reached through a hijackable directory route. Every existing component is inspected,
 // including the Mods root itself.
 public static string ValidateAbsolutePath(string path) {
  string full = System.IO.Path.GetFullPath(path);
  // Walks from the full path up to the drive root, where GetDirectoryName returns null. Components
  // that do not exist yet are skipped, so a file about to be created passes if no existing
  // ancestor is a reparse point.
  for (string current = full; current != null; current = System.IO.Path.GetDirectoryName(current)) {
   try {
    FileAttributes attributes = File.GetAttributes(current);
    if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked filesystem paths are not supported: " + path);
   } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
  }
  return full;
 }
 // Zomboid keeps its mod files open for its whole run, so any change to game or mod
 // files must wait for a closed game.
 public static void EnsureGameClosed() {
  foreach (System.Diagnostics.Process p in Process.GetProcesses()) {
   using (p) {
    string name;
    // A process whose name cannot be read is skipped.
    try { name = p.ProcessName.ToLowerInvariant(); } catch { continue; }
    // Matching is on the lowercased name, so any case of the "projectzomboid" prefix blocks.
    if (name.StartsWith("projectzomboid") || name == "zomboid")
     throw new IOException("Close Project Zomboid before Valtario changes game or mod files.");
   }
  }
 }
 // Copies at most maximum bytes; with exact, requires exactly that many.
 public static long CopyBounded(Stream input, Stream output, long maximum, bool exact) {
  if (maximum < 0) throw new IOException("Invalid content size.");
  byte[] buffer = new byte[81920]; long total = 0; int n;
  while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
   // Checked before writing, so output never exceeds maximum. Comparing n with maximum - total
   // avoids overflow. With maximum 100, total 90 and n 20, it throws without writing the 20 bytes.
   if (n > maximum - total) throw new IOException("Content exceeds its permitted size.");
   output.Write(buffer, 0, n); total += n;
  }
  // With exact, a stream that ends early fails here; without it, any total up to maximum is
  // returned.
  if (exact && total != maximum) throw new IOException("Content is shorter than its declared size.");
  return total;
 }
 private static string CopyHashBounded(Stream input, Stream output, long length, byte[] buffer, Action<long> progress) {
  if (length < 0) throw new InvalidDataException("Invalid expanded file size.");
  using (HashAlgorithm h = NewSha256()) {
   long total = 0; int n;
   while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
    if (n > length - total) throw new InvalidDataException("Expanded file exceeds its signed size.");
    // The same bytes are written and hashed, so the digest matches exactly what reached the
    // output.
    output.Write(buffer, 0, n); h.TransformBlock(buffer, 0, n, buffer, 0); total += n; progress(total);
   }
   if (total != length) throw new InvalidDataException("Expanded file is shorter than its signed size.");
   h.TransformFinalBlock(new byte[0], 0, 0);
   return BitConverter.ToString(h.Hash).Replace("-", "").ToLowerInvariant();
  }
 }
 public static string ReadBoundedManifest(Stream input) {
  // Capped at 64 MiB. The decoder is strict and throws on invalid UTF-8 instead of substituting
  // characters.
  using (MemoryStream ms = new MemoryStream()) { CopyBounded(input, ms, 64L * 1024 * 1024, false); return new UTF8Encoding(false, true).GetString(ms.ToArray()); }
 }
 // The staged "<name>.exe.new" replaces "<name>.exe" in its own folder; any other
 // path is not an update and gives null.
 public static string LauncherUpdateTarget(string runningPath) {
  // A ".." anywhere in the path rejects it outright.
  if (String.IsNullOrEmpty(runningPath) || runningPath.IndexOf("..", StringComparison.Ordinal) >= 0) return null;
  string leaf = Path.GetFileName(runningPath);
  if (String.IsNullOrEmpty(leaf) || !leaf.EndsWith(".exe.new", StringComparison.OrdinalIgnoreCase)) return null;
  // Removes ".new" (4 characters): "Valtario.exe.new" gives "Valtario.exe".
  string name = leaf.Substring(0, leaf.Length - 4);
  // StartsWith(".") rejects a bare ".exe.new", whose target would be ".exe".
  if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.StartsWith(".", StringComparison.Ordinal)) return null;
  string dir = Path.GetDirectoryName(runningPath);
  if (String.IsNullOrEmpty(dir)) return null;
  string target = Path.GetFullPath(Path.Combine(dir, name));
  string dirFull = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
  // The target must lie directly inside the folder of the running copy.
  if (!target.StartsWith(dirFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
  return target;
 }
 // Parses a version file of one line "<64-hex> <size>"; false unless it is well formed
 // and the size plausible.
 public static bool TryParseLauncherVersion(string text, out string sha256, out int size) {
  sha256 = ""; size = 0;
  if (String.IsNullOrEmpty(text)) return false;
  string first = text.Trim();
  int eol = first.IndexOfAny(new char[] { '\r', '\n' });
  // Only the first line counts; later lines are ignored.
  if (eol >= 0) first = first.Substring(0, eol).Trim();
  string[] parts = first.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
  if (parts.Length != 2 || !Digest(parts[0])) return false;
  int declared;
  // A version manifest is tiny text; never trust its size line as an allocation request.
  if (!Int32.TryParse(parts[1], System.Globalization.NumberStyles.None,
       System.Globalization.CultureInfo.InvariantCulture, out declared)) return false;
  // An oversized declaration still reports its size through the out parameter while failing.
  if (declared > LauncherUpdateMaxBytes) { size = declared; return false; }
  // A real launcher is megabytes; anything tiny is a capture frame or a truncation.
  if (declared < 100000) return false;
  // sha256 is set only on success.
  sha256 = parts[0]; size = declared;
  return true;
 }
 internal static string LauncherVerificationKey { get { return ReleasePublicKey; } }
 public static PairedLauncherRelease VerifyLauncherRelease(string text, string publicKey) {
  if (text == null || text.Length > 16384) throw new IOException("Invalid launcher release size.");
  JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 12 };
  SignedEnvelope envelope = serializer.Deserialize<SignedEnvelope>(text);
  if (envelope == null || envelope.payload == null || envelope.signature == null) throw new IOException("Missing launcher signature.");
  // FromBase64String throws on malformed input, which ends verification with an exception.
  byte[] payload = Convert.FromBase64String(envelope.payload);
  byte[] signature = Convert.FromBase64String(envelope.signature);
  // A 384-byte signature corresponds to a 3072-bit RSA key.
  if (payload.Length > 12000 || signature.Length != 384) throw new IOException("Invalid launcher signature size.");
  // The signature covers this fixed context line followed by the payload, so a signature over the
  // bare payload or with another prefix does not verify.
  byte[] context = Encoding.UTF8.GetBytes("Valtario launcher release v1\n");
  byte[] message = new byte[context.Length + payload.Length];
  Buffer.BlockCopy(context, 0, message, 0, context.Length); Buffer.BlockCopy(payload, 0, message, context.Length, payload.Length);
  // Provider type 24 is the RSA/AES provider, which supports SHA-256; PersistKeyInCsp false keeps
  // the imported public key out of any key container.
  using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24))) {
   rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey);
   if (!rsa.VerifyData(message, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new IOException("Launcher release signature did not verify.");
  }
  // The payload is parsed only after the signature holds, and is decoded as strict UTF-8.
  PairedLauncherRelease release = serializer.Deserialize<PairedLauncherRelease>(new UTF8Encoding(false, true).GetString(payload));
  // 9007199254740991 is 2^53-1, the largest integer a JSON number holds exactly.
  if (release == null || release.schema != 1 || release.version < 1 || release.version > 9007199254740991L || release.platforms == null)
   throw new IOException("Invalid paired launcher release.");
  string[] platformNames = new string[] { "windows-x86_64", "linux-x86_64" };
  string[] expectedUrls = new string[] { LauncherFileUrl, "https://valtario.example/downloads/LandaVel-Linux" };
  // Both platforms must be present, each with a lowercase digest, a size from 1025 bytes to 150
  // MiB, and exactly the expected URL.
  for (int i = 0; i < platformNames.Length; i++) { LauncherAsset a; if (!release.platforms.TryGetValue(platformNames[i], out a) || a == null || !Digest(a.sha256) || a.size <= 1024 || a.size > 150L * 1024 * 1024 || a.url != expectedUrls[i]) throw new IOException("Invalid paired launcher asset."); }
  LauncherAsset selected = release.platforms["windows-x86_64"];
  // The Windows asset must also fit the same bounds that TryParseLauncherVersion and
  // InstallLauncherUpdate use.
  if (selected.size < 100000 || selected.size > LauncherUpdateMaxBytes) throw new IOException("Windows launcher exceeds update limits.");
  if (release.features == null || release.features.Length < 1 || release.features.Length > 64) throw new IOException("Invalid launcher features.");
  foreach (string feature in release.features) if (feature == null || feature.Length > 80) throw new IOException("Invalid launcher feature.");
  // PayloadHash is what CheckLauncherReleaseOrder compares for equal versions.
  using (SHA256 hash = SHA256.Create()) release.PayloadHash = BitConverter.ToString(hash.ComputeHash(payload)).Replace("-", "").ToLowerInvariant();
  return release;
 }
 // A signed advert can still be captured or replayed. Once a release has been accepted,
 // refuse any later one with a lower version, or the same version with a different
 // payload. First run has no checkpoint and is exempt.
 public static void CheckLauncherReleaseOrder(PairedLauncherRelease current, PairedLauncherRelease previous) {
  // With a previous version of 5: 4 is refused, 5 with another payload is refused, 5 with the same
  // payload and 6 are accepted.
  if (previous != null && (current.version < previous.version || current.version == previous.version && current.PayloadHash != previous.PayloadHash))
   throw new IOException("Refusing an older or conflicting launcher update.");
 }
 public static bool TryReadLauncherVersion(out string sha256, out int size, int timeoutMs = 20000) {
  sha256 = ""; size = 0;
  try {
   string text;
   using (HttpWebResponse response = (HttpWebResponse)LauncherRequest(PairedLauncherUrl, timeoutMs).GetResponse()) {
    // A ContentLength of -1 (unknown) passes this check; CopyBounded still caps the body at 16384
    // bytes.
    if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 16384) throw new IOException("Invalid launcher release response.");
    using (Stream stream = response.GetResponseStream()) using (MemoryStream ms = new MemoryStream()) {
     CopyBounded(stream, ms, 16384, false); text = new UTF8Encoding(false, true).GetString(ms.ToArray());
    }
   }
   PairedLauncherRelease current = VerifyLauncherRelease(text, ReleasePublicKey);
   string launcherAppData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Valtario");
   Directory.CreateDirectory(launcherAppData);
   string checkpoint = Path.Combine(launcherAppData, "accepted-launcher.json");
   if (File.Exists(checkpoint)) {
    FileInfo info = new FileInfo(checkpoint); if (info.Length > 16384) throw new IOException("Invalid launcher checkpoint.");
    // The checkpoint is verified with the same key before comparing, so an altered checkpoint
    // throws and the whole check fails.
    CheckLauncherReleaseOrder(current, VerifyLauncherRelease(File.ReadAllText(checkpoint), ReleasePublicKey));
   }
   // Saved only after the order check passes, so the checkpoint never moves back to an older
   // release.
   SaveReleaseCheckpoint(launcherAppData, checkpoint, text);
   // selected.size is already capped at LauncherUpdateMaxBytes, so the int cast does not overflow.
   LauncherAsset selected = current.platforms["windows-x86_64"]; sha256 = selected.sha256; size = (int)selected.size; return true;
  } catch (Exception ex) { Trace("Authenticated launcher update check failed: " + ex.Message); return false; }
 }
 private static HttpWebRequest LauncherRequest(string url, int timeoutMs = 20000) {
  // TLS 1.2 forced for this request, keeping TLS 1.0/1.1 off.
  ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
  // Redirects are off, so only the given URL can answer. The cache is bypassed, and the byte
  // limits apply to the raw, undecompressed body.
  HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
  request.Method = "GET"; request.Timeout = timeoutMs; request.ReadWriteTimeout = timeoutMs;
  request.AllowAutoRedirect = false; request.UserAgent = "Valtario/3";
  request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
  request.AutomaticDecompression = DecompressionMethods.None;
  return request;
 }
 public static void DeleteLauncherLeftovers(string exePath) {
  // Does nothing while running as the staged copy, whose own file is one of these leftovers.
  if (String.IsNullOrEmpty(exePath) || LauncherUpdateTarget(exePath) != null) return;
  string dir = Path.GetDirectoryName(exePath), leaf = Path.GetFileName(exePath);
  if (String.IsNullOrEmpty(dir) || String.IsNullOrEmpty(leaf)) return;
  foreach (string suffix in new string[] { leaf + ".new", leaf + ".download" }) {
   try { string path = Path.Combine(dir, suffix); if (File.Exists(path)) File.Delete(path); }
   catch (Exception) { /* a locked leftover belongs to an old launcher, which is harmless */ }
  }
 }
 // Fetch the launcher copy, stream it to "<exe>.download" enforcing
 // LauncherUpdateMaxBytes WHILE reading so a hostile or runaway server cannot fill the
 // disk, then prove the digest matches BEFORE it ever becomes the staged "<exe>.new".
 // Returns the staged path. Throws on any failure and removes its temp files.
 public static string InstallLauncherUpdate(string exePath, string expectedSha, int expectedSize) {
  if (LauncherUpdateTarget(exePath) != null) throw new IOException("An update is already applying.");
  // Revalidated here because callers pass the digest and size on.
  if (!Digest(expectedSha) || expectedSize < 100000 || expectedSize > LauncherUpdateMaxBytes) throw new IOException("Invalid launcher update.");
  LauncherUpdater.Ordinary(exePath);
  string dest = exePath + ".download", staged = exePath + ".new";
  LauncherUpdater.Ordinary(dest); LauncherUpdater.Ordinary(staged);
  // Download and hash check happen on ".download"; only then is an old staged file replaced by the
  // rename and checked by LauncherUpdater.Verify. Any failure deletes both files and rethrows.
  try { DownloadLauncherFile(dest, expectedSha, expectedSize); if (File.Exists(staged)) File.Delete(staged); File.Move(dest, staged); LauncherUpdater.Verify(staged); return staged; }
  catch { try { if (File.Exists(dest)) File.Delete(dest); } catch (Exception) { } try { if (File.Exists(staged)) File.Delete(staged); } catch (Exception) { } throw; }
 }
 private static void DownloadLauncherFile(string dest, string expectedSha, int expectedSize) {
  // Removed first because the stream below uses FileMode.CreateNew, which fails on an existing
  // file.
  if (File.Exists(dest)) File.Delete(dest);
  using (HttpWebResponse response = (HttpWebResponse)LauncherRequest(LauncherFileUrl, 20000).GetResponse()) {
   if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Launcher update was not available.");
   using (Stream input = response.GetResponseStream()) using (FileStream output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
    byte[] buffer = new byte[81920]; int total = 0, n;
    while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
     // Written as total > max - n so the sum cannot overflow an int.
     if (total > LauncherUpdateMaxBytes - n) throw new IOException("Launcher update was too large.");
     output.Write(buffer, 0, n); total += n;
     // Stops as soon as the body exceeds the published size, without waiting for the end.
     if (total > expectedSize) throw new IOException("Launcher update was larger than published.");
    }
    if (total != expectedSize) throw new IOException("Launcher update was incomplete.");
   }
  }
  // Hashed after the file is closed, so every byte written is included.
  if (!String.Equals(Hash(dest), expectedSha, StringComparison.OrdinalIgnoreCase)) {
   try { File.Delete(dest); } catch (Exception) { }
   throw new IOException("Launcher update did not match.");
  }
 }
 public static void CopyLauncherOver(string runningNew, string target) {
  LauncherUpdater.Apply(runningNew, target);
 }
 public static bool FinishLauncherUpdate(string[] args) {
  // target is null when this process is not a staged "<exe>.new" copy; Handoff still runs first.
  string running = System.Windows.Forms.Application.ExecutablePath, target = LauncherUpdateTarget(running);
  int old = LauncherUpdater.Handoff(running, args);
  if (target == null) return false;
  // Wait, bounded, for the old launcher to exit before overwriting it.
  if (old > 0) { try { using (Process previous = Process.GetProcessById(old)) if (!previous.WaitForExit(15000)) throw new IOException("Close the previous launcher before applying its update."); } catch (ArgumentException) { } }
  // It overwrites a launcher that may still be exiting, so retry a number of times.
  IOException lost = null;
  // Up to 60 attempts, 250 ms apart (about 15 s); only IOException is retried, and the last one is
  // rethrown.
  for (int i = 0; i < 60; i++) { try { CopyLauncherOver(running, target); lost = null; break; } catch (IOException io) { lost = io; System.Threading.Thread.Sleep(250); } }
  if (lost != null) throw lost;
  // The play flag is passed on only when there are exactly three arguments and the third is that
  // flag.
  LauncherUpdater.Launch(target, args.Length == 3 && args[2] == PlayUpdate.Flag ? PlayUpdate.Flag : "");
  return true;
 }
 public static void StartStagedLauncher(string stagedPath, bool playAfterUpdate = false) {
  if (LauncherUpdateTarget(stagedPath) == null) throw new IOException("Refusing to start an unexpected updater.");
  // The staged copy gets "--apply-update", this process id and optionally the play flag, which
  // FinishLauncherUpdate reads through Handoff.
  LauncherUpdater.Launch(stagedPath, "--apply-update " + Process.GetCurrentProcess().Id.ToString() + (playAfterUpdate ? " " + PlayUpdate.Flag : ""));
 }
}
}
