using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace ElvaLio {
 public static class PzoptInstaller {
  const string Manifest="pzopt-installed.txt",
  Transaction=".valtario-pzopt-transaction",
  Owner="Valtario optimizer transaction v1\n";
  static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=16777216,RecursionLimit=32};
  public sealed class Row{public string path,before,after;}
  public sealed class Completion{public int schema;public string state;public Row[] rows;}
  public static Action<int,string> Fault;
  public static Action<string> CleanupFault;
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool MoveFileEx(string existing,string target,int flags);
  public static string Relative(string name){if(string.IsNullOrEmpty(name)||name.Length>240||name.Contains("\\")||name.Any(c=>c<' '))throw new IOException("Unsafe optimizer path.");foreach(string p in name.Split('/'))if(p.Length==0||p=="."||p==".."||p.EndsWith(".")||p.EndsWith(" ")||p.IndexOfAny(":<>\"|?*".ToCharArray())>=0||Regex.IsMatch(p,"^(con|prn|aux|nul|com[0-9]|lpt[0-9])(\\..*)?$",RegexOptions.IgnoreCase))throw new IOException("Unsafe optimizer path: "+name);return name;}
  static string At(string root,string name){string p=Path.Combine(root,Relative(name).Replace('/',Path.DirectorySeparatorChar));LauncherUpdater.Ordinary(p);return p;}
  static string Hash(byte[] data){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();}
  static void Write(string p,byte[] data){Directory.CreateDirectory(Path.GetDirectoryName(p));using(FileStream s=new FileStream(p,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(data,0,data.Length);s.Flush(true);}}
  static void Replace(string p,byte[] data){string t=p+".valtario-write";LauncherUpdater.Ordinary(t);Write(t,data);try{if(File.Exists(p))File.Replace(t,p,null);else File.Move(t,p);}finally{if(File.Exists(t))File.Delete(t);}}
  static bool Reserved(string name){return new[]{"projectzomboid.jar","projectzomboid64.json","pzopt.properties",Manifest}.Contains(name.ToLowerInvariant())||name.StartsWith(".valtario",StringComparison.OrdinalIgnoreCase);}
  static List<string> Strings(object value){return ((System.Collections.IEnumerable)value).Cast<object>().Select(x=>(string)x).ToList();}
  static List<string> Fix(List<string> a,bool gcOnly=false){
   if(a.Contains("-Dpzopt.gc=g1")||a.Contains("-Dpzopt.gc=g1,pause")){bool pause=a.Contains("-Dpzopt.gc=g1,pause");a=Strings(a.Where(x=>x!="-Dpzopt.gc=g1"&&x!="-Dpzopt.gc=g1,pause"&&(!pause||!x.StartsWith("-XX:MaxGCPauseMillis="))).Select(x=>x=="-XX:+UseG1GC"?"-XX:+UseZGC":x));}
   if(gcOnly)return a;
   if(a.Contains("-Dpzopt.jit=steady"))a=Strings(a.Where(x=>x!="-Dpzopt.jit=steady"&&!x.StartsWith("-XX:PerMethodTrapLimit=")&&!x.StartsWith("-XX:PerBytecodeTrapLimit=")));
   string setting=a.LastOrDefault(x=>x.StartsWith("-Dpzopt.heap="));
   if(setting!=null){string[] v=(setting.Substring("-Dpzopt.heap=".Length).Split(',').Concat(new[]{"none","none","0"})).ToArray();a=Strings(a.Where(x=>!x.StartsWith("-Dpzopt.heap=")));string[] flags={"-Xmx","-Xms"};for(int i=0;i<2;i++){int p=a.FindLastIndex(x=>x.StartsWith(flags[i]));if(p>=0){if(v[i]=="none")a.RemoveAt(p);else a[p]=flags[i]+v[i];}else if(v[i]!="none")a.Add(flags[i]+v[i]);}if(v[2]=="1")a.Remove("-XX:+AlwaysPreTouch");}
   return a;
  }
  public static byte[] Reset(byte[] config){Dictionary<string,object> root=Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(config));string before=Json.Serialize(root);
   List<string> cp=root.ContainsKey("classpath")?Strings(root["classpath"]):new List<string>();List<string> vm=root.ContainsKey("vmArgs")?Strings(root["vmArgs"]):new List<string>();
   if(cp.Contains("pzopt/aot/pzopt.jar")||vm.Any(x=>x.StartsWith("-XX:AOTCache")||x.StartsWith("-Xlog:aot=info:file=pzopt/aot/"))){cp=new[]{"."}.Concat(cp.Where(x=>x!="."&&x!="pzopt/aot/pzopt.jar")).ToList();root["classpath"]=cp;root["vmArgs"]=vm.Where(x=>!x.StartsWith("-XX:AOTCache")&&!x.StartsWith("-Xlog:aot=info:file=pzopt/aot/")).ToList();}
   if(!cp.Contains(".")||!cp.Contains("projectzomboid.jar")||cp.IndexOf(".")>=cp.IndexOf("projectzomboid.jar"))throw new IOException("Game classpath must put '.' before projectzomboid.jar.");
   if(root.ContainsKey("vmArgs"))root["vmArgs"]=Fix(Strings(root["vmArgs"]));
   foreach(object item in root.Values.ToArray()){Dictionary<string,object> sub=item as Dictionary<string,object>;if(sub!=null){if(sub.ContainsKey("vmArgs"))sub["vmArgs"]=Fix(Strings(sub["vmArgs"]));foreach(object value in sub.Values.ToArray()){Dictionary<string,object> nested=value as Dictionary<string,object>;if(nested!=null&&nested.ContainsKey("vmArgs"))nested["vmArgs"]=Fix(Strings(nested["vmArgs"]),true);}}}
   string after=Json.Serialize(root);return after==before?config:Encoding.UTF8.GetBytes(after);
  }
  static void Publish(string file,byte[] data){string p=file+".pending";LauncherUpdater.Ordinary(p);if(File.Exists(p))File.Delete(p);Write(p,data);if(Environment.OSVersion.Platform==PlatformID.Win32NT){if(!MoveFileEx(p,file,8))throw new IOException("Could not publish durable optimizer journal.",new Win32Exception(Marshal.GetLastWin32Error()));}else File.Move(p,file);}
  static void Cleanup(string root){string t=At(root,Transaction);foreach(string e in Directory.GetFileSystemEntries(t)){if(Path.GetFileName(e)!="complete.json"){LauncherUpdater.Ordinary(e);if(Directory.Exists(e))Directory.Delete(e,true);else File.Delete(e);if(CleanupFault!=null)CleanupFault(Path.GetFileName(e));}}File.Delete(At(t,"complete.json"));Directory.Delete(t);}
  static void Complete(string root,Row[] rows,string state){Publish(At(At(root,Transaction),"complete.json"),Encoding.UTF8.GetBytes(Json.Serialize(new Completion{schema=1,state=state,rows=rows})));Cleanup(root);}
  public static void Recover(string root){string t=At(root,Transaction);if(!Directory.Exists(t))return;if(Directory.GetFileSystemEntries(t).Length==0){Directory.Delete(t);return;}string c=At(t,"complete.json");
   if(File.Exists(c)){Completion done=Json.Deserialize<Completion>(File.ReadAllText(c));if(done==null||done.schema!=1||(done.state!="before"&&done.state!="after")||done.rows==null||done.rows.Length>25000)throw new IOException("Invalid optimizer completion record.");
    foreach(Row row in done.rows){string p=At(root,row.path),want=done.state=="before"?row.before:row.after,actual=File.Exists(p)?Hash(File.ReadAllBytes(p)):null;if(actual!=want)throw new IOException("Completed optimizer state changed: "+row.path);}Cleanup(root);return;}
   if(!File.Exists(At(t,"owner"))||File.ReadAllText(At(t,"owner"))!=Owner)throw new IOException("Unknown optimizer transaction directory: recover it explicitly.");
   string plan=At(t,"plan.json");if(!File.Exists(plan)){Complete(root,new Row[0],"before");return;}Row[] planned=Json.Deserialize<Row[]>(File.ReadAllText(plan));if(planned==null||planned.Length>25000)throw new IOException("Invalid optimizer recovery journal.");
   foreach(Row row in planned){string p=At(root,row.path),tmp=p+".valtario-write";if(File.Exists(p)){string now=Hash(File.ReadAllBytes(p));if(now!=row.before&&now!=row.after)throw new IOException("Optimizer recovery conflict: "+row.path);}LauncherUpdater.Ordinary(tmp);if(File.Exists(tmp))File.Delete(tmp);if(row.before!=null&&Hash(File.ReadAllBytes(At(t,"backup/"+row.path)))!=row.before)throw new IOException("Optimizer recovery backup changed.");}
   foreach(Row row in planned.Where(x=>x.before==null).OrderBy(x=>x.path.StartsWith("pzopt/"))){string p=At(root,row.path);if(File.Exists(p))File.Delete(p);}
   foreach(Row row in planned.Where(x=>x.before!=null).OrderBy(x=>x.path.StartsWith("pzopt/")==false))Replace(At(root,row.path),File.ReadAllBytes(At(t,"backup/"+row.path)));
   Complete(root,planned,"before");
  }
  public static void Install(string game,string archive,string revision){string root=Path.GetFullPath(game);LauncherUpdater.Ordinary(root);using(new FileStream(At(root,".valtario-pzopt.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){Recover(root);InstallLocked(root,archive,revision);}}
  static void InstallLocked(string root,string archive,string revision){
   Dictionary<string,byte[]> files=new Dictionary<string,byte[]>(StringComparer.Ordinal);HashSet<string> cases=new HashSet<string>(StringComparer.OrdinalIgnoreCase),filePaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase),dirs=new HashSet<string>(StringComparer.OrdinalIgnoreCase);Dictionary<string,string> exact=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);long total=0;
   using(ZipArchive za=ZipFile.OpenRead(archive)){if(za.Entries.Count>20000)throw new IOException("Too many optimizer entries.");foreach(ZipArchiveEntry en in za.Entries){string n=Relative(en.FullName.TrimEnd('/'));At(root,n);if(!cases.Add(n))throw new IOException("Optimizer case collision: "+n);string[] parts=n.Split('/');for(int i=1;i<=parts.Length;i++){string p=string.Join("/",parts.Take(i));if(exact.TryGetValue(p,out string oldCase)&&oldCase!=p)throw new IOException("Optimizer directory case collision: "+n);exact[p]=p;if(i<parts.Length||en.FullName.EndsWith("/")){if(filePaths.Contains(p))throw new IOException("Optimizer file/directory collision.");dirs.Add(p);}else{if(dirs.Contains(p))throw new IOException("Optimizer file/directory collision.");filePaths.Add(p);}}int type=(en.ExternalAttributes>>16)&0xF000;if(type!=0&&type!=0x8000&&type!=0x4000||(en.ExternalAttributes&0x400)!=0)throw new IOException("Optimizer archive contains links.");
     if(!en.FullName.EndsWith("/")){if(Reserved(n)&&n!="pzopt.properties")throw new IOException("Reserved optimizer path: "+n);total+=en.Length;if(en.Length>67108864||total>268435456)throw new IOException("Optimizer archive expands too far.");using(Stream s=en.Open()){using(MemoryStream ms=new MemoryStream()){byte[] b=new byte[81920];int r;while((r=s.Read(b,0,b.Length))>0){if(ms.Length+r>en.Length)throw new IOException("Invalid optimizer entry size.");ms.Write(b,0,r);}if(ms.Length!=en.Length)throw new IOException("Incomplete optimizer entry.");if(n!="pzopt.properties")files.Add(n,ms.ToArray());}}}}}
   if(!files.TryGetValue("pzopt/build-info.properties",out byte[] buildInfo)||Regex.Matches(Encoding.UTF8.GetString(buildInfo),@"(?m)^revision=(.*)\r?$").Count!=1||!Regex.IsMatch(Encoding.UTF8.GetString(buildInfo),"(?m)^revision="+Regex.Escape(revision)+"\\r?$"))throw new IOException("Optimizer archive game revision mismatch.");
   string jsonPath=At(root,"ProjectZomboid64.json");byte[] before=File.ReadAllBytes(jsonPath),after=Reset(before);Dictionary<string,string> oldHashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);string oldManifest=At(root,Manifest);
   if(File.Exists(oldManifest)){string text=File.ReadAllText(oldManifest);if(text.ToLowerInvariant().Contains("unfinished")||!Regex.IsMatch(text,@"(?m)^# revision=\S+ installed=\S+"))throw new IOException("Unfinished legacy optimizer install: restore or uninstall it explicitly before retrying.");foreach(string line in text.Split('\n')){string rec=line.Trim();if(rec.Length==0||rec.StartsWith("#"))continue;string[] p=rec.Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);if(p.Length!=2||!Regex.IsMatch(p[1],"^[a-f0-9]{64}$")||Reserved(Relative(p[0]))||oldHashes.ContainsKey(p[0]))throw new IOException("Invalid previous optimizer manifest.");string actual=At(root,p[0]);if(!File.Exists(actual)||Hash(File.ReadAllBytes(actual))!=p[1])throw new IOException("Modified or missing optimizer file: "+p[0]+". Restore the previous install before retrying.");oldHashes.Add(p[0],p[1]);}}
   if(!File.Exists(oldManifest)&&(File.Exists(At(root,"pzopt-files.txt"))||File.Exists(At(root,"pzopt/build-info.properties"))))throw new IOException("Unfinished legacy optimizer install: recover it explicitly.");
   foreach(string file in files.Keys)if((File.Exists(At(root,file))||Directory.Exists(At(root,file)))&&!oldHashes.ContainsKey(file))throw new IOException("Unowned optimizer conflict: "+file+". Remove the conflicting mod or recover the legacy install explicitly.");
   Dictionary<string,byte[]> changes=oldHashes.Keys.ToDictionary(x=>x,x=>(byte[])null,StringComparer.Ordinal);foreach(var pair in files)changes[pair.Key]=pair.Value;string cache=At(root,"pzopt/aot");if(Directory.Exists(cache))AddCache(root,cache,changes);if(!before.SequenceEqual(after))changes["ProjectZomboid64.json"]=after;string date=DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),release="",commit="";if(files.TryGetValue("pzopt/build-info.properties",out byte[] infoBytes)){string info=Encoding.UTF8.GetString(infoBytes);Match m=Regex.Match(info,@"(?m)^release=(\S+)");if(m.Success)release=" release="+m.Groups[1].Value;m=Regex.Match(info,@"(?m)^commit=(\S+)");if(m.Success)commit=" commit="+m.Groups[1].Value;}changes[Manifest]=Encoding.UTF8.GetBytes("# files written by Valtario native installer — do not edit\n# revision="+revision+" installed="+date+release+commit+"\n"+string.Concat(files.OrderBy(x=>x.Key,StringComparer.Ordinal).Select(x=>x.Key+" "+Hash(x.Value)+"\n")));
   string tx=At(root,Transaction);Directory.CreateDirectory(tx);Write(At(tx,"owner"),Encoding.UTF8.GetBytes(Owner));List<Row> rows=new List<Row>();
   try{
    foreach(var pair in changes){string file=At(root,pair.Key);byte[] old=File.Exists(file)?File.ReadAllBytes(file):null;if(old!=null)Write(At(tx,"backup/"+pair.Key),old);if(pair.Value!=null)Write(At(tx,"stage/"+pair.Key),pair.Value);rows.Add(new Row{path=pair.Key,before=old==null?null:Hash(old),after=pair.Value==null?null:Hash(pair.Value)});}
    Publish(At(tx,"plan.json"),Encoding.UTF8.GetBytes(Json.Serialize(rows)));
    foreach(string path in oldHashes.Keys.OrderBy(x=>x.StartsWith("pzopt/")))File.Delete(At(root,path));
    int index=0;
    foreach(string path in changes.Keys.Where(x=>x!=Manifest).OrderBy(x=>!x.StartsWith("pzopt/")).Concat(new[]{Manifest})){string file=At(root,path);byte[] data=changes[path];if(data==null){if(File.Exists(file))File.Delete(file);}else Replace(file,data);if(Fault!=null)Fault(index++,path);}
   }catch{Recover(root);throw;}
   Complete(root,rows.ToArray(),"after");
  }
  static void AddCache(string root,string directory,Dictionary<string,byte[]> changes){LauncherUpdater.Ordinary(directory);foreach(string file in Directory.GetFiles(directory)){LauncherUpdater.Ordinary(file);changes[file.Substring(root.Length+1).Replace(Path.DirectorySeparatorChar,'/')]=null;}foreach(string d in Directory.GetDirectories(directory))AddCache(root,d,changes);}
 }
}
