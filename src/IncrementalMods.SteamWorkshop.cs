/*
 * Downloads pack archives with resume support, reuses Workshop content Steam has already
 * installed, and reads Steam's own state files and registry keys to decide whether that content
 * can be used. A download appends to a partial file only after the server's range, size and
 * optional ETag match what is already on disk. Steam reuse first finds the library roots, then
 * reads per-item install state, then checks the account and hashes before copying anything. Files
 * are hashed into a per-attempt stage folder before anything in mods changes. A JSON record,
 * replaced by a same-directory rename, tracks which items Steam serves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
namespace ElvaLio {
 public static partial class IncrementalMods {
  /// <summary>
  /// Reports progress as downloaded and total megabytes plus an overall percentage spread over 95
  /// points, so for n=3 and count=10 the percentage is (3-1)*95/10 = 19.
  /// </summary>
  static void Download(Item item,string part,Action<string,int> status,int n,int count){
   DownloadBytes(item,part,received=>status(string.Format("Downloading mod {0}/{1}: {2:N1} / {3:N1} MB",n,count,received/1048576.0,item.size/1048576.0),(n-1)*95/count),null);
  }
  /// <summary>
  /// Resumes or restarts the download into part so that it ends up exactly item.size bytes long; a
  /// null entityTag skips the ETag check, and failures throw IOException while leaving the partial
  /// file in place.
  /// </summary>
  static void DownloadBytes(Item item,string part,Action<long> progress,string entityTag){
   part=ValidateAbsolutePath(part);
   long have=File.Exists(part)?new FileInfo(part).Length:0;
   // A partial file longer than the manifest size cannot be a prefix of the archive, so it is
   // deleted and the download restarts from zero.
   if(have>item.size){File.Delete(part);have=0;}
   // A file that is already complete needs no request; the caller still gets one progress report.
   if(have==item.size){progress(have);return;}
   Trace(string.Format(System.Globalization.CultureInfo.InvariantCulture,
    "mod {0}: requesting from byte {1:N0} of {2:N0}",item.id,have,item.size));
   // The response is checked before any byte is written, so a mismatched reply never touches the
   // partial file.
   using(var r=RequestBound(item.url,have,entityTag)){
    // When a tag is given, the bytes being appended must come from the same archive version as the
    // bytes already on disk.
    if(entityTag!=null && r.Headers["ETag"]!=entityTag)throw new IOException("The full pack changed during download. Retry to resume the current pack.");
    if(r.StatusCode==HttpStatusCode.OK && have>0)
     Trace(string.Format(System.Globalization.CultureInfo.InvariantCulture,
      "mod {0}: server sent the whole file instead of resuming at byte {1:N0}; starting again from 0",
      item.id,have));
    // A 200 reply means the server ignored the resume offset and sent the whole body, so have is
    // reset and the file is truncated by FileMode.Create below.
    if(r.StatusCode==HttpStatusCode.OK)have=0;
    else if(r.StatusCode!=HttpStatusCode.PartialContent)throw new IOException("Unexpected archive response.");
    if(r.StatusCode==HttpStatusCode.PartialContent){
     // The range must be exactly what is missing. For example, with have=1000 and size=5000 only
     // "bytes 1000-4999/5000" is accepted.
     var m=Regex.Match(r.Headers["Content-Range"]??"","^bytes ([0-9]+)-([0-9]+)/([0-9]+)$");
     if(!m.Success || long.Parse(m.Groups[1].Value)!=have || long.Parse(m.Groups[3].Value)!=item.size ||
       long.Parse(m.Groups[2].Value)!=item.size-1)throw new IOException("Invalid resume response. Retry the update.");
    }
    // ContentLength is -1 when the server sends no length. Otherwise it must equal the remaining
    // byte count.
    if(r.ContentLength>=0 && r.ContentLength!=item.size-have)throw new IOException("Archive download size changed.");
    ValidateAbsolutePath(part);
    // Writing starts from zero with Create, or continues after the existing bytes with Append.
    // FileShare.None keeps other writers out while the download runs.
    using(var response=r.GetResponseStream())using(var file=new FileStream(part,have==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.None)){
     var buf=new byte[1048576];int k;long cur=have;
     var clock=Stopwatch.StartNew();
     // Starting at -200 makes the first chunk report progress at once. After that, reports come at
     // most once every 200 ms.
     long last=-200;
     while((k=response.Read(buf,0,buf.Length))>0){
      cur+=k;
      // The size check runs before the write, so the file never grows past the manifest size.
      if(cur>item.size)throw new IOException("Archive is larger than its manifest.");
      file.Write(buf,0,k);
      if(clock.ElapsedMilliseconds-last>=200){last=clock.ElapsedMilliseconds;progress(cur);}
     }
     // A stream that ends early keeps the partial file, so the next run resumes from its length.
     if(cur!=item.size)throw new IOException("Download interrupted. Open Valtario again to resume.");
     progress(cur);
    }
   }
  }
  // --- Steam Workshop reuse ----------------------------------------------
  // Install folders come from the registry roots and libraryfolders.vdf. Each
  // managed file is streamed through one reusable buffer, hashed against the
  // manifest, and copied to a fresh generated cache file before a byte reaches mods.
  public static string[] SteamWorkshopRoots(){
   // The test override replaces all registry and disk discovery.
   if(SteamRootsForTests!=null)return SteamRootsForTests;
   var libs=new List<string>();
   // Both hives and both registry views are tried, each with two value names, so the same folder
   // can be added several times. Duplicates are dropped later when roots are built.
   foreach(var hive in new[]{Registry.CurrentUser,Registry.LocalMachine})foreach(var view in new[]{"Software\\Valve\\Steam","Software\\WOW6432Node\\Valve\\Steam"}){
    try{using(var k=hive.OpenSubKey(view)){if(k==null)continue;foreach(var value in new[]{"SteamPath","InstallPath"}){
     var steam=k.GetValue(value) as string;if(!string.IsNullOrEmpty(steam))libs.Add(steam);
    }}}catch(System.Security.SecurityException){}
   }
   // The default install folder is always added as a candidate, even if the registry has no Steam
   // entries.
   libs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"Steam"));
   // The loop runs over a snapshot because it adds further libraries to libs. Each quoted "path"
   // value is taken, with doubled backslashes collapsed to single ones.
   foreach(var steam in libs.ToArray()){
    var vdf=Path.Combine(steam,"steamapps","libraryfolders.vdf");
    try{if(File.Exists(vdf))foreach(Match p in Regex.Matches(File.ReadAllText(vdf),"\"path\"\\s+\"([^\"]+)\""))libs.Add(p.Groups[1].Value.Replace("\\\\","\\"));}
    catch(IOException){}catch(UnauthorizedAccessException){}
   }
   var roots=new List<string>();
   foreach(var steam in libs){
    // GetFullPath normalises each candidate so the Contains check removes repeats of the same
    // folder. Malformed paths raise ArgumentException and are skipped.
    try{var r=Path.GetFullPath(Path.Combine(steam,"steamapps","workshop","content","108600"));
     if(Directory.Exists(r) && !roots.Contains(r)){
      ValidateAbsolutePath(r);
      roots.Add(r);
     }}catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}
   }
   return roots.ToArray();
  }
  /// <summary>
  /// True as soon as any pack item has a mods folder under any root.
  /// </summary>
  public static bool HasSteamItems(Pack pack,string[] roots){foreach(var r in roots)foreach(var i in pack.items)if(Directory.Exists(Path.Combine(r,i.id,"mods")))return true;return false;}
  /// <summary>
  /// Tries each root in turn: sizes are checked, every file is hashed into a fresh stage folder,
  /// and then the staged files are moved into mods. The method returns true after the first root
  /// whose copy matches every manifest hash, and false if none does. Errors during the install
  /// phase are not caught here.
  /// </summary>
  public static bool TryReuseSteamItem(Item item,string[] roots,string cache,string mods,Action<string,int> status,int progress){
   foreach(var root in roots){
    string src;
    try{src=SafePath(root,item.id+"/mods");if(!Directory.Exists(src))continue;}
    catch(IOException){continue;}catch(UnauthorizedAccessException){continue;}
    // Each root attempt gets its own uniquely named stage folder, which the finally block removes.
    string stage=SafePath(cache,"stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
    try{
     var staged=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
     bool ok=true;
     var clock=Stopwatch.StartNew();long last=-200;
     var buf=new byte[131072];
     try{
      foreach(var e in item.files){
       // A size-only pass runs first, so a root with missing or wrong-sized files fails before any
       // bytes are copied.
       var p=VerifiedEntryPath(src,e);
       if(!File.Exists(p) || new FileInfo(p).Length!=e.size){ok=false;break;}
      }
      if(ok)foreach(var e in item.files){
       var p=VerifiedEntryPath(src,e);
       // Stage files are numbered by staging order, so the first entry becomes 00000000.bin and
       // the second 00000001.bin.
       var s=SafePath(stage,staged.Count.ToString("D8")+".bin");
       string digest;
       using(var input=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read))
       using(var output=new FileStream(s,FileMode.CreateNew,FileAccess.Write,FileShare.None))
        digest=CopyHashBounded(input,output,e.size,buf,bytes=>{
         if(clock.ElapsedMilliseconds-last>=200){last=clock.ElapsedMilliseconds;
          status(string.Format("Reusing Steam mod {0}: file {1}/{2}",item.id,staged.Count+1,item.files.Length),progress);}});
       // A single hash mismatch rejects the whole root, and nothing from it is installed.
       if(digest!=e.sha256){ok=false;break;}
       staged.Add(e.path,s);
      }
     }catch(IOException){ok=false;}catch(UnauthorizedAccessException){ok=false;}
     // The continue still runs the finally block, so the stage folder is cleaned up before the
     // next root is tried.
     if(!ok)continue;
     // Every target path is validated before the first file moves, so an invalid entry aborts
     // before mods changes.
     foreach(var e in item.files)VerifiedEntryPath(mods,e);
     EnsureGameClosed();
     int n=0;clock.Restart();long closed=0;last=0;
     foreach(var e in item.files){
      n++;
      // The game-closed check is repeated at most every 200 ms during install, as well as once
      // before it starts.
      if(clock.ElapsedMilliseconds-closed>=200){EnsureGameClosed();closed=clock.ElapsedMilliseconds;}
      if(clock.ElapsedMilliseconds-last>=200){last=clock.ElapsedMilliseconds;
       status(string.Format("Installing Steam mod {0}: file {1}/{2}",item.id,n,item.files.Length),progress);}
      var target=VerifiedEntryPath(mods,e);
      Directory.CreateDirectory(Path.GetDirectoryName(target));
      // The reserved name sits in the target's own directory, so the staged file is renamed next
      // to the target before it replaces or becomes it.
      var reserved=SafePath(Path.GetDirectoryName(target),".ct-"+Guid.NewGuid().ToString("N").Substring(0,12)+".tmp");
      try{
       File.Move(staged[e.path],reserved);
       // The continue skips the Move, and the finally block still deletes any leftover reserved
       // file.
       if(File.Exists(target)){File.Replace(reserved,target,null);continue;}
       File.Move(reserved,target);
      }finally{if(File.Exists(reserved))File.Delete(reserved);}
     }
     status("Reused Steam mod "+item.id+"; no download needed.",progress);return true;
    }finally{ManagedFiles(cache,Path.GetFileName(stage),null);Directory.Delete(stage,true);}
   }
   return false;
  }
  /// <summary>
  /// Prefers the CNG SHA-256 implementation and falls back to SHA256.Create when it cannot be
  /// constructed.
  /// </summary>
  internal static HashAlgorithm NewSha256(){
   try{return new SHA256Cng();}catch(PlatformNotSupportedException){}catch(CryptographicException){}
   return SHA256.Create();
  }
  // --- Minimal, bounded Valve KeyValues parser ------------------------------
  // Nesting deeper than 16 levels is rejected.
  static Dictionary<string,object> ParseVdf(string text){int i=0;return VdfBlock(text,ref i,0);}
  /// <summary>
  /// Quoted strings alternate between key and value. A brace opens a child block stored under the
  /// pending key, a closing brace returns the block, "//" skips to the end of the line, and any
  /// other character is ignored. For example, "a" { "b" "c" } yields {a:{b:c}}. Repeated keys keep
  /// the last value, and keys are compared case-insensitively.
  /// </summary>
  static Dictionary<string,object> VdfBlock(string text,ref int i,int depth){
   if(depth>16)throw new IOException("Steam file nests too deeply.");
   var d=new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase);string key=null;
   while(i<text.Length){
    char c=text[i];
    // A backslash makes the next character literal. An unterminated string stops at the end of the
    // text.
    if(c=='"'){var s=new StringBuilder();i++;while(i<text.Length && text[i]!='"'){if(text[i]=='\\' && i+1<text.Length)i++;s.Append(text[i]);i++;}i++;
     if(key==null)key=s.ToString();else{d[key]=s.ToString();key=null;}}
    else if(c=='{'){i++;var child=VdfBlock(text,ref i,depth+1);if(key!=null){d[key]=child;key=null;}}
    else if(c=='}'){i++;return d;}
    else if(c=='/' && i+1<text.Length && text[i+1]=='/'){while(i<text.Length && text[i]!='\n')i++;}
    else i++;
   }
   return d;
  }
  /// <summary>
  /// Returns null for a null block, a missing key or a string value, so lookups can be chained
  /// without checks.
  /// </summary>
  static Dictionary<string,object> VdfChild(Dictionary<string,object> block,string key){
   object v;return block!=null && block.TryGetValue(key,out v)?v as Dictionary<string,object>:null;
  }
  static string VdfText(Dictionary<string,object> block,string key){
   object v;return block!=null && block.TryGetValue(key,out v)?v as string:null;
  }
  /// <summary>
  /// Opens the file while letting Steam keep writing to it or deleting it. An IOException is
  /// retried after 300 ms, up to four attempts in all, and the fourth failure is rethrown.
  /// </summary>
  static string ReadSharedText(string path){
   for(int attempt=0;;attempt++){
    try{using(var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))
      using(var reader=new StreamReader(file,new UTF8Encoding(false)))return reader.ReadToEnd();}
    catch(IOException){if(attempt>=3)throw;Thread.Sleep(300);}
   }
  }
  // {folder,manifest,subscribedby} per numeric workshop id, first library wins.
  public static Dictionary<string,SteamItemState> ReadSteamItems(string[] roots){
   var result=new Dictionary<string,SteamItemState>(StringComparer.Ordinal);
   foreach(var root in roots){
    try{
     // The .acf file is read two levels above the root; for a root of
     // steamapps/workshop/content/<id>, it lives in steamapps/workshop.
     var acf=Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(root)),"appworkshop_108600.acf");
     // Files larger than 64 MiB are skipped without being parsed.
     if(!File.Exists(acf) || new FileInfo(acf).Length>64*1048576)continue;
     var workshop=VdfChild(ParseVdf(ReadSharedText(acf)),"AppWorkshop");
     var installed=VdfChild(workshop,"WorkshopItemsInstalled");
     var details=VdfChild(workshop,"WorkshopItemDetails");
     if(installed==null)continue;
     foreach(var kv in installed){
      var v=kv.Value as Dictionary<string,object>;
      // Keys must be 1 to 20 digits. The first root listing an id keeps it, and later roots cannot
      // override it.
      if(v==null || result.ContainsKey(kv.Key) || !Regex.IsMatch(kv.Key,"^[0-9]{1,20}\\z"))continue;
      result[kv.Key]=new SteamItemState{Folder=Path.Combine(root,kv.Key),Manifest=VdfText(v,"manifest"),
       SubscribedBy=VdfText(VdfChild(details,kv.Key),"subscribedby")};
     }
    }catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}
   }
   return result;
  }
  // ActiveUser 0 is Steam's Offline Mode. A nonzero pid is only current while
  // that process itself still exists. Unreadable data yields -1.
  public static int SteamSignInState(object activeUser,object pid,Func<int,bool> alive){
   if(!(activeUser is int) || !(pid is int))return -1;
   if((int)activeUser==0)return 0;
   return alive((int)pid) ? 1 : 0;
  }
  public static int SteamSignInState(){
   try{using(var k=Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam\\ActiveProcess")){
    if(k==null)return -1;
    return SteamSignInState(k.GetValue("ActiveUser"),k.GetValue("pid"),SteamProcessAlive);
   }}catch(System.Security.SecurityException){}catch(IOException){}catch(UnauthorizedAccessException){}
   return -1;
  }
  /// <summary>
  /// A Win32Exception means the process was found but its state could not be read, so it is counted
  /// as alive.
  /// </summary>
  static bool SteamProcessAlive(int pid){
   if(pid<=0)return false;
   try{using(var p=Process.GetProcessById(pid))return !p.HasExited;}
   catch(ArgumentException){return false;}
   catch(InvalidOperationException){return false;}
   catch(Win32Exception){return true;}
  }
  /// <summary>
  /// Polls every 500 ms and returns the first nonzero state, which is either 1 or -1. The waiting
  /// callback runs once, and only if the first state was 0. With timeoutMs=2000, at most four
  /// sleeps happen before 0 is returned.
  /// </summary>
  public static int WaitForSteamSignIn(Func<int> state,int timeoutMs,Action waiting,Action<int> sleep){
   int s=state();if(s!=0)return s;
   if(waiting!=null)waiting();
   for(int elapsed=0;elapsed<timeoutMs;elapsed+=500){sleep(500);s=state();if(s!=0)return s;}
   return 0;
  }
  // The registry supplies the active account. The loginusers.vdf fallback is
  // accepted only for an account with MostRecent=1, or when it has exactly one
  // non-sentinel account.
  public static string SteamAccount(){
   // The presence of the roots override also switches account lookup to its test value.
   if(SteamRootsForTests!=null)return SteamAccountForTests;
   try{
    using(var active=Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam\\ActiveProcess")){
     object au=active==null?null:active.GetValue("ActiveUser");
     // The DWORD is read as a signed int and reinterpreted as unsigned, so -1 becomes
     // "4294967295".
     if(au is int && (int)au!=0){uint a=unchecked((uint)(int)au);return a.ToString(System.Globalization.CultureInfo.InvariantCulture);}
    }
    using(var steam=Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam")){
     var root=steam==null?null:steam.GetValue("SteamPath") as string;
     var vdf=root==null?null:Path.Combine(root,"config","loginusers.vdf");
     if(vdf!=null && File.Exists(vdf)){
      var users=VdfChild(ParseVdf(File.ReadAllText(vdf)),"users");
      ulong only=0;int n=0;
      if(users!=null)foreach(var kv in users){
       ulong id;
       // Ids at or below the fixed offset are skipped. A kept id is returned as its difference
       // from the offset, so offset+5 gives "5". The first account with MostRecent=1 wins
       // immediately.
       if(!ulong.TryParse(kv.Key,out id) || id<=76561197960265728UL)continue;
       if(VdfText(kv.Value as Dictionary<string,object>,"MostRecent")=="1")
        return(id-76561197960265728UL).ToString(System.Globalization.CultureInfo.InvariantCulture);
       only=id;n++;
      }
      // Several accounts with none marked MostRecent give null rather than a guess.
      if(n==1)return(only-76561197960265728UL).ToString(System.Globalization.CultureInfo.InvariantCulture);
     }
    }
   }catch(System.Security.SecurityException){}catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}
   return null;
  }
  // SubscribedBy absent/0 means Workshop content downloaded anonymously; only a
  // nonempty non-zero account matching Steam's current account is served.
  public static bool SteamUsable(SteamItemState state,string account){
   // A null account accepts any nonzero subscriber.
   return state!=null && !string.IsNullOrEmpty(state.Manifest) &&
    !string.IsNullOrEmpty(state.SubscribedBy) && state.SubscribedBy!="0" &&
    (account==null || state.SubscribedBy==account);
  }
  // sizesOnly compares the file list and sizes only. A full pass also hashes
  // the files with sequential reads on up to four worker threads.
  public static bool SteamItemMatches(Item item,string folder,bool sizesOnly,Action<string,int> status,int progress,out bool contentDiffers){
   var paths=new List<string>();var exp=new List<Entry>();contentDiffers=false;
   try{
    var info=new DirectoryInfo(Path.Combine(folder,"mods"));
    if(!info.Exists || (info.Attributes&FileAttributes.ReparsePoint)!=0)return false;
    var expect=new Dictionary<string,Entry>(StringComparer.OrdinalIgnoreCase);
    foreach(var e in item.files)expect[e.path.Replace('/','\\')]=e;
    // The relative path starts after the folder name and its separator. For C:\x\mods (length 9),
    // a file's key begins at index 10.
    int root=info.FullName.TrimEnd('\\').Length+1;
    foreach(var fsi in info.EnumerateFileSystemInfos("*",SearchOption.AllDirectories)){
     if((fsi.Attributes&FileAttributes.ReparsePoint)!=0)return false;
     if(fsi is DirectoryInfo)continue;
     Entry e;
     if(!expect.TryGetValue(fsi.FullName.Substring(root),out e) || ((FileInfo)fsi).Length!=e.size)return false;
     paths.Add(fsi.FullName);exp.Add(e);
    }
    // Every found file was already matched to an expected key, so equal counts mean the two sets
    // are identical.
    if(paths.Count!=expect.Count)return false;
   }catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}
   catch(System.Security.SecurityException){return false;}catch(ArgumentException){return false;}
   catch(NotSupportedException){return false;}
   if(sizesOnly)return true;
   // next starts at -1 so the first Interlocked.Increment hands out index 0, and each file goes to
   // exactly one worker. After any failure, workers stop taking new files.
   int next=-1,done=0;bool bad=false;
   var ts=new List<Thread>();
   for(int t=0;t<Math.Min(HashThreads,paths.Count);t++){var th=new Thread(()=>{var b=new byte[131072];int i;
    while(!bad && (i=Interlocked.Increment(ref next))<paths.Count){
     try{using(var f=new FileStream(paths[i],FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete,4096,FileOptions.SequentialScan))
       using(var h=NewSha256()){
      long rem=0;int k;
      // Reading stops once more bytes than expected arrive, and the length mismatch then marks the
      // item bad.
      while((k=f.Read(b,0,b.Length))>0){rem+=k;if(rem>exp[i].size)break;h.TransformBlock(b,0,k,b,0);}
      h.TransformFinalBlock(new byte[0],0,0);
      if(rem!=exp[i].size || BitConverter.ToString(h.Hash).Replace("-","").ToLowerInvariant()!=exp[i].sha256)bad=true;
     }}catch(Exception){bad=true;}
     Interlocked.Increment(ref done);
    }});th.IsBackground=true;th.Start();ts.Add(th);
   }
   // The calling thread waits on each worker in turn and reports the done count every 200 ms while
   // it waits.
   foreach(var th in ts){while(!th.Join(200))status(string.Format("Checking Steam mod {0}: file {1:N0} / {2:N0}",item.id,done,paths.Count),progress);}
   contentDiffers=bad;return !bad;
  }
  // Mod ids declared by the item's mod.info files.
  static string[] ItemModIds(Item item,string modsFolder){
   var ids=new List<string>();
   foreach(var e in item.files)if(e.path.EndsWith("/mod.info",StringComparison.OrdinalIgnoreCase))
    foreach(var id in ModInfoIds(Path.Combine(modsFolder,e.path.Replace('/','\\')))) if(!ids.Contains(id))ids.Add(id);
   return ids.ToArray();
  }
  /// <summary>
  /// Distinct top-level folders of the item's files, in manifest order.
  /// </summary>
  static string[] ItemTops(Item item){var r=new List<string>();foreach(var e in item.files){var t=TopFolder(e.path);if(!r.Contains(t))r.Add(t);}return r.ToArray();}
  // Launcher record of Steam-served items, replaced by a same-directory rename.
  static SteamServedRecord ReadSteamServed(string root){
   try{
    var p=SafePath(root,SteamServedFile);
    if(!File.Exists(p) || new FileInfo(p).Length>16*1048576)return null;
    var r=Json().Deserialize<SteamServedRecord>(File.ReadAllText(p,new UTF8Encoding(false,true)));
    if(r==null || r.items==null)return null;
    foreach(var kv in r.items){
     if(kv.Value==null || !Regex.IsMatch(kv.Key,"^[0-9]{1,20}\\z") || !Digest(kv.Value.sha256) ||
       string.IsNullOrEmpty(kv.Value.manifest) || string.IsNullOrEmpty(kv.Value.folder) ||
       kv.Value.tops==null || kv.Value.ids==null)return null;
    }
    return r;
   }catch(Exception){return null;}
  }
  static SteamServedRecord ReadSteamOwnership(string root){
   var r=ReadSteamServed(root);var p=SafePath(root,SteamServedFile);
   // Here a damaged record is told apart from a missing one: only a missing file yields null, so
   // repair and uninstall stop instead of treating damage as "no ownership".
   if(r==null && File.Exists(p))throw new IOException("Steam mod ownership record is damaged: "+p+
    ". Restore this record from a backup before repairing or uninstalling mods. Existing mod files were preserved.");
   return r;
  }
  public static string[] SteamServedModsFolders(string root){
   var r=new List<string>();var s=ReadSteamServed(root);
   // Each served item contributes its Steam folder's mods subfolder.
   if(s!=null)foreach(var v in s.items.Values)r.Add(Path.Combine(v.folder,"mods"));
   return r.ToArray();
  }
  static void WriteSteamServed(string root,SteamServedRecord record){
   var p=SafePath(root,SteamServedFile);
   // The JSON is written to a temporary file in the same folder and then replaces or becomes the
   // record. The finally block removes the temporary file if a step failed.
   var tmp=SafePath(root,".valtario-steam-"+Guid.NewGuid().ToString("N")+".tmp");
   try{File.WriteAllText(tmp,Json().Serialize(record),new UTF8Encoding(false));
    if(File.Exists(p)){File.Replace(tmp,p,null);return;}
    File.Move(tmp,p);
   }finally{if(File.Exists(tmp))File.Delete(tmp);}
  }
  /// <summary>
  /// Still served only when the account check passes, the manifest is unchanged, the folder is the
  /// same by full path ignoring case, and its mods folder still exists.
  /// </summary>
  static bool SteamStillServes(SteamServed served,SteamItemState state,string account){
   return served!=null && SteamUsable(state,account) && state.Manifest==served.manifest &&
     string.Equals(Path.GetFullPath(state.Folder),Path.GetFullPath(served.folder),StringComparison.OrdinalIgnoreCase) &&
     Directory.Exists(Path.Combine(served.folder,"mods"));
  }
  /// <summary>
  /// Moves every existing top folder that Steam now supplies out of mods into a single backup
  /// folder, created only when the first move is needed. A failed move is logged and skipped.
  /// </summary>
  static void ClearShadowingCopies(string root,string mods,IEnumerable<string> tops,Action<string> log){
   int folders=0,files=0;string backup=null;
   foreach(var t in tops){
    string p=SafePath(mods,t);
    if(!Directory.Exists(p))continue;
    try{
     var n=ManagedFiles(mods,t,null).Count;
     // The backup name combines "s", a UTC timestamp and six random hex characters, so repeated
     // runs do not collide.
     if(backup==null){backup=SafePath(root,".valtario-backups/s"+DateTime.UtcNow.ToString("yyMMddHHmmss")+Guid.NewGuid().ToString("N").Substring(0,6));Directory.CreateDirectory(backup);}
     Directory.Move(p,SafePath(backup,t));folders++;files+=n;
    }catch(IOException ex){log("Could not move the old copy of "+t+" out of the way ("+ex.Message+"); the Steam copy is used anyway.");
    }catch(UnauthorizedAccessException ex){log("Could not move the old copy of "+t+" out of the way ("+ex.Message+"); the Steam copy is used anyway.");}
   }
   if(folders>0)log("Moved "+files.ToString()+" old files ("+folders.ToString()+" folders) out of mods folders that Steam now supplies (kept in "+backup+").");
  }
  // A large pack whose missing items add up to a big download, or one with a
  // resumable whole-pack cache already present, uses the whole pack instead of
  // per-item downloads.
  static bool PreferFullPack(Pack pack,string mods,string cache){
   if(pack.items.Length<100)return false;
   if(File.Exists(SafePath(cache,FullPackCache)))return true;
   long missing=0;
   var exists=new Dictionary<string,bool>(StringComparer.OrdinalIgnoreCase);
   foreach(var i in pack.items){
    bool lacks=false;
    foreach(var e in i.files){
     // Each entry path must contain a '/'. The text before the first one is its top folder.
     var top=e.path.Substring(0,e.path.IndexOf('/'));
     bool have;
     // Each top folder's existence is checked only once and then cached for the rest of the loop.
     if(!exists.TryGetValue(top,out have)){have=Directory.Exists(SafePath(mods,top));exists[top]=have;}
     if(!have)lacks=true;
    }
    // The checked addition throws instead of wrapping if the sizes overflow.
    if(lacks)missing=checked(missing+i.size);
   }
   return missing>FullPackSize/2;
  }
 }
}
