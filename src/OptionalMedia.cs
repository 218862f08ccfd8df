/*
 * Downloads, checks and installs optional media titles listed in a signed catalogue. Fetch pulls
 * the catalogue over HTTP and checks its RSA signature through Verify. It validates every field in
 * Parse, refuses a catalogue older than or conflicting with the saved accepted copy, and only then
 * saves the new one. Install streams each title's two files into .part files with resumable ranged
 * requests, checks size and SHA-256, moves them into place and writes ready.txt last; Installed
 * and Remove both rely on that marker naming the title's revision. Every on-disk path comes from
 * PathFor under Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
namespace ElvaLio {
public static class OptionalMedia {
    public const string BaseUrl = "https://zedhaven.example/media/";
    public const string SignaturePrefix = "Zedhaven media catalogue v1\n";
    /// <summary>
    /// Strict UTF-8: invalid byte sequences throw instead of becoming replacement characters, and
    /// no byte-order mark is emitted.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    public class MediaFile { public string name, sha256; public long size; }
    public class Title { public string id, revision, title, kind, series, sourceUrl;
        public int season, episode, width, height, fps; public long durationMs, bytes;
        public double lootWeight; public MediaFile[] files;
        /// <summary>
        /// Episodes read as series, season and episode padded to at least two digits, then title;
        /// e.g. season 1, episode 2, bytes 157286400 gives "Show S01E02 — Pilot  (150.0 MB)".
        /// </summary>
        public override string ToString() { return (kind == "episode" ? series + " S" + season.ToString("00") + "E" + episode.ToString("00") + " — " + title : title) + "  (" + (bytes / 1048576.0).ToString("N1") + " MB)"; } }
    public class Catalogue { public int schema; public long version; public Title[] entries;
        // A catalogue may also carry game packs.  The launcher reads them through GamePack.
        public object games; public GamePack.GameConsole[] GameList; }
    /// <summary>
    /// Accepts 1 to 64 lowercase letters, digits, underscores or hyphens, not starting with _ or -;
    /// \z rather than $ so a trailing newline is refused, keeping an id usable as one path segment.
    /// </summary>
    static bool Id(string s) { return s != null && Regex.IsMatch(s, "^[a-z0-9][a-z0-9_-]{0,63}\\z"); }
    /// <summary>
    /// Exactly 64 lowercase hex digits, the shape of a SHA-256 hex string.
    /// </summary>
    static bool Digest(string s) { return s != null && Regex.IsMatch(s, "^[a-f0-9]{64}\\z"); }
    /// <summary>
    /// Null, longer than max, empty when empty is false, or any control character fails.
    /// </summary>
    static bool Label(string s, int max, bool empty) { if (s == null || s.Length > max || (!empty && s.Length == 0)) return false;
        foreach (char c in s) if (char.IsControl(c)) return false; return true; }

    public static string Root { get { return IncrementalMods.ValidateAbsolutePath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid", "DratenorMedia")); } }
    /// <summary>
    /// Only the two media names, their .part forms and ready.txt are allowed, and id and revision
    /// must pass Id and Digest, so every result is root\content\id\revision\name.
    /// </summary>
    public static string PathFor(string root, Title title, string name) { if (title == null || !Id(title.id) || !Digest(title.revision) ||
        (name != "video.cmv" && name != "audio.ogg" && name != "video.cmv.part" && name != "audio.ogg.part" && name != "ready.txt")) throw new IOException("Invalid media path."); return IncrementalMods.ValidateAbsolutePath(Path.Combine(root, "content", title.id, title.revision, name)); }
    static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 2097152, RecursionLimit = 12 }; }
    /// <summary>
    /// Throws on the first bad field rather than skipping it, so a catalogue is taken whole or not
    /// at all.
    /// </summary>
    public static Catalogue Parse(byte[] payload) { if (payload == null || payload.Length > 2097152) throw new IOException("Media catalogue is too large.");
        // Only schema 1 is read, with version between 0 and 9007199254740991 and at most 512
        // entries.
        Catalogue c = Json().Deserialize<Catalogue>(Utf8.GetString(payload)); if (c == null || c.schema != 1 || c.version < 0 || c.version > 9007199254740991L || c.entries == null || c.entries.Length > 512) throw new IOException("Unsupported media catalogue.");
        HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Per title: title 1 to 160 characters, series up to 100 and may be empty, season 0 to
        // 999, episode 0 to 9999, duration up to 21600000 ms, frame at most 1280 by 720, 1 to 30
        // fps, loot weight 0 to 100 and not NaN, and exactly two files.
        foreach (Title t in c.entries) { if (t == null || !Id(t.id) || !Digest(t.revision) || !ids.Add(t.id) || !Label(t.title, 160, false) || !Label(t.series, 100, true) ||
            (t.kind != "movie" && t.kind != "episode") || t.season < 0 || t.season > 999 || t.episode < 0 || t.episode > 9999 || t.durationMs < 1 || t.durationMs > 21600000 ||
            t.width < 2 || t.width > 1280 || t.height < 2 || t.height > 720 || t.fps < 1 || t.fps > 30 || t.files == null || t.files.Length != 2 ||
            Double.IsNaN(t.lootWeight) || t.lootWeight < 0 || t.lootWeight > 100) throw new IOException("Invalid title in media catalogue."); long sum = 0; HashSet<string> names = new HashSet<string>();
            // With two entries whose names must differ, a title holds one video.cmv and one
            // audio.ogg, each 1 byte to 50 GiB.
            foreach (MediaFile f in t.files) { if (f == null || (f.name != "video.cmv" && f.name != "audio.ogg") || !names.Add(f.name) || !Digest(f.sha256) || f.size < 1 || f.size > 53687091200L) throw new IOException("Invalid media file metadata."); sum = checked(sum + f.size); }
            // bytes must equal the sum; e.g. files of 100 and 20 bytes need bytes 120. Install's
            // progress percentage divides by this total.
            if (sum != t.bytes) throw new IOException("Media size does not match its files."); }
        // A rejected pack aborts the whole catalogue: a signed catalogue that does not hold
        // together must not yield half of itself.
        c.GameList = GamePack.FromRaw(c.games);
        return c; }
    public static byte[] Verify(string text) { return VerifyWithKey(text, IncrementalMods.ReleasePublicKey); }
    /// <summary>
    /// Returns the payload bytes only when the signature matches; every other outcome throws.
    /// </summary>
    internal static byte[] VerifyWithKey(string text, string publicKey) { if (text == null || text.Length > 3145728) throw new IOException("Invalid signed media catalogue.");
        IncrementalMods.SignedEnvelope env = new JavaScriptSerializer { MaxJsonLength = 3145728, RecursionLimit = 5 }.Deserialize<IncrementalMods.SignedEnvelope>(text); if (env == null || env.payload == null || env.signature == null) throw new IOException("Missing media signature.");
        // The decoded payload keeps Parse's 2 MiB limit, and the signature must be exactly 384
        // bytes.
        byte[] payload = Convert.FromBase64String(env.payload), sig = Convert.FromBase64String(env.signature); if (payload.Length > 2097152 || sig.Length != 384) throw new IOException("Invalid media signature size.");
        // The signature covers SignaturePrefix followed by the payload, so a signature over the
        // bare payload does not verify.
        byte[] prefix = Utf8.GetBytes(SignaturePrefix), signed = new byte[prefix.Length + payload.Length]; Buffer.BlockCopy(prefix, 0, signed, 0, prefix.Length); Buffer.BlockCopy(payload, 0, signed, prefix.Length, payload.Length);
        // PersistKeyInCsp false keeps the imported key out of the key container; VerifyData checks
        // a PKCS#1 v1.5 RSA signature over the SHA-256 hash.
        using (System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider(new System.Security.Cryptography.CspParameters(24)) { PersistKeyInCsp = false }) { rsa.FromXmlString(publicKey); if (!rsa.VerifyData(signed, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), sig)) throw new IOException("Media catalogue signature did not verify."); }
        return payload; }
    /// <summary>
    /// E.g. prior version 7: current 6 fails, 7 with identical bytes passes, 7 with different bytes
    /// fails, 8 passes.
    /// </summary>
    public static void CheckOrder(Catalogue current, byte[] currentBytes, Catalogue prior, byte[] priorBytes) { if (current.version < prior.version || (current.version == prior.version && IncrementalMods.Sha256Hex(currentBytes) != IncrementalMods.Sha256Hex(priorBytes))) throw new IOException("An older or conflicting media catalogue was received."); }
    /// <summary>
    /// Redirects are not followed, so a 3xx comes back as a response that Fetch rejects as not OK;
    /// a start above zero asks for the range from that byte to the end.
    /// </summary>
    static HttpWebResponse Request(string relative, long start) { HttpWebRequest r = (HttpWebRequest)WebRequest.Create(BaseUrl + relative); r.AllowAutoRedirect = false; r.Timeout = 30000; r.ReadWriteTimeout = 30000; r.UserAgent = "Zedhaven-Media/1"; if (start > 0) r.AddRange(start); return (HttpWebResponse)r.GetResponse(); }
    public static Catalogue Fetch(string root) { string text; using (HttpWebResponse resp = Request("catalog.json", 0)) { if (resp.StatusCode != HttpStatusCode.OK) throw new IOException("Media catalogue is not available yet."); using (Stream s = resp.GetResponseStream()) using (MemoryStream m = new MemoryStream()) { IncrementalMods.CopyBounded(s, m, 3145728, false); text = Utf8.GetString(m.ToArray()); } }
        byte[] payload = Verify(text); Catalogue c = Parse(payload); string keep = GamePack.Ignored; string accepted = IncrementalMods.ValidateAbsolutePath(Path.Combine(root, "catalog.accepted.json"));
        // An accepted copy is verified and parsed again, then the new catalogue is checked against
        // it; a saved file over 3 MiB throws instead of being read.
        if (File.Exists(accepted)) { if (new FileInfo(accepted).Length > 3145728) throw new IOException("Saved media catalogue is invalid."); byte[] oldPayload = Verify(File.ReadAllText(accepted)); Catalogue old = Parse(oldPayload); CheckOrder(c, payload, old, oldPayload); }
        // Restores the value saved before both Parse calls, so Ignored ends as it was on entry.
        GamePack.Ignored = keep;
        // The signed text itself becomes the accepted copy, so later runs can verify it again.
        AtomicText(accepted, text); return c; }
    // Commit only after validation so an attack cannot erase the accepted media library.
    public static void AtomicText(string path, string text) { IncrementalMods.ValidateAbsolutePath(path); Directory.CreateDirectory(Path.GetDirectoryName(path)); string tmp = IncrementalMods.ValidateAbsolutePath(path + "." + Guid.NewGuid().ToString("N") + ".tmp"); try { File.WriteAllText(tmp, text, Utf8); IncrementalMods.ValidateAbsolutePath(path); if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); } finally { if (File.Exists(tmp)) File.Delete(tmp); } }
    /// <summary>
    /// Complete only when ready.txt is at most 100 bytes and names this revision and each file
    /// exists at its signed size; hashes are not recomputed here.
    /// </summary>
    public static bool Installed(string root, Title title) { string ready = PathFor(root, title, "ready.txt"); if (!File.Exists(ready) || new FileInfo(ready).Length > 100 || File.ReadAllText(ready).Trim() != title.revision) return false;
        foreach (MediaFile f in title.files) { string p = PathFor(root, title, f.name); if (!File.Exists(p) || new FileInfo(p).Length != f.size) return false; } return true; }
    public static void Install(string root, Title title, CancellationToken cancel, Action<string,int> status) { InstallCore(root, title, cancel, status, Request); }
    /// <summary>
    /// done counts bytes of finished files, for progress over the whole title.
    /// </summary>
    internal static void InstallCore(string root, Title title, CancellationToken cancel, Action<string,int> status, Func<string,long,HttpWebResponse> request) { long done=0; foreach (MediaFile f in title.files) { cancel.ThrowIfCancellationRequested(); string dest=PathFor(root,title,f.name); Directory.CreateDirectory(Path.GetDirectoryName(dest)); status("Checking "+title.title,0);
        // A file already in place with the right size and hash is counted and kept without
        // downloading.
        if (File.Exists(dest) && new FileInfo(dest).Length == f.size && IncrementalMods.Hash(dest) == f.sha256) { done += f.size; continue; }
        // Keep the accepted .cmv/.ogg pair readable until this revision is completely
        // verified; remove readiness before any replacement so a crash cannot match the old marker.
        string ready=PathFor(root,title,"ready.txt"); if (File.Exists(ready)) File.Delete(ready);
        // A .part larger than the signed size cannot be resumed and is dropped; a shorter one is
        // resumed.
        string part=PathFor(root,title,f.name+".part"); if (File.Exists(part) && new FileInfo(part).Length > f.size) File.Delete(part);
        // Up to three tries per file for WebException or IOException, each resuming from the
        // current .part length; InvalidDataException ends the install at once.
        int tries=0; while(true) { cancel.ThrowIfCancellationRequested(); try {
        // 200 means the whole file is coming, so writing restarts at zero; 206 must echo the range
        // exactly. E.g. size 1000, start 400 needs "bytes 400-999/1000" and a length of 600.
        long start=File.Exists(part)?new FileInfo(part).Length:0; if(start<f.size){ using(HttpWebResponse resp=request("content/"+title.id+"/"+title.revision+"/"+f.name,start)) { if(resp.StatusCode==HttpStatusCode.OK) start=0; else if(resp.StatusCode==HttpStatusCode.PartialContent){ Match m=Regex.Match(resp.Headers["Content-Range"]??"","^bytes ([0-9]+)-([0-9]+)/([0-9]+)$"); if(!m.Success || Int64.Parse(m.Groups[1].Value)!=start || Int64.Parse(m.Groups[2].Value)!=f.size-1 || Int64.Parse(m.Groups[3].Value)!=f.size) throw new InvalidDataException("Invalid media resume response."); } else throw new IOException("Unexpected media response."); if(resp.ContentLength>=0 && resp.ContentLength!=f.size-start) throw new InvalidDataException("Unexpected media download length.");
        // Progress is sent after each MiB or at the end; e.g. title 200 MB, video 150 MB done, 25
        // MB of audio gives 87 percent. A short stream throws IOException so the next try resumes.
        IncrementalMods.ValidateAbsolutePath(part); using(FileStream o=new FileStream(part,start==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.None)) using(Stream s=resp.GetResponseStream()){ byte[] buf=new byte[131072]; int r; long last=0; while((r=s.Read(buf,0,buf.Length))>0){ cancel.ThrowIfCancellationRequested(); if(r>f.size-start) throw new InvalidDataException("Media exceeds its signed size."); o.Write(buf,0,r); start+=r; if(start-last>1048576 || start==f.size){ last=start; status("Downloading "+title.title+" — "+((done+start)/1048576.0).ToString("N1")+" / "+(title.bytes/1048576.0).ToString("N1")+" MB",(int)((done+start)*100/title.bytes)); } } if(start!=f.size) throw new IOException("Download interrupted; it can resume."); } } }
        cancel.ThrowIfCancellationRequested();
        // A .part failing size or hash is deleted and not retried; a good one replaces dest, or is
        // moved there when dest is absent.
        status("Verifying "+title.title,99); if(new FileInfo(part).Length!=f.size || IncrementalMods.Hash(part)!=f.sha256){ File.Delete(part); throw new InvalidDataException("Media checksum failed; retry this download.");} cancel.ThrowIfCancellationRequested(); IncrementalMods.ValidateAbsolutePath(dest); if(File.Exists(dest)) File.Replace(part,dest,null); else File.Move(part,dest); } catch(InvalidDataException){ throw; } catch(WebException){ if(++tries>=3) throw; continue; } catch(IOException){ if(++tries>=3) throw; continue; } break; } done += f.size; }
        // ready.txt is written only after every file is verified, holding the revision Installed
        // compares.
        cancel.ThrowIfCancellationRequested(); AtomicText(PathFor(root,title,"ready.txt"),title.revision+"\n"); status("Ready: "+title.title,100); }
    /// <summary>
    /// Deletes only files still matching their signed size and hash, counts the rest as kept and
    /// returns that count; ready.txt goes only when it names this revision.
    /// </summary>
    public static int Remove(string root, Title title) { IncrementalMods.EnsureGameClosed(); int kept=0; foreach(MediaFile f in title.files){ string p=PathFor(root,title,f.name); if(File.Exists(p)){ if(new FileInfo(p).Length==f.size && IncrementalMods.Hash(p)==f.sha256) File.Delete(PathFor(root,title,f.name)); else kept++; } } string ready=PathFor(root,title,"ready.txt"); if(File.Exists(ready) && new FileInfo(ready).Length<=100 && File.ReadAllText(ready).Trim()==title.revision) File.Delete(ready); return kept; }
}
}
