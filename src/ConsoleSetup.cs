/*
 * Turns a playable-console feature on or off by editing the game's JSON launch settings and
 * installing embedded helper files. Each settings editor reads the raw text, deserializes it,
 * walks every nested object and array for "vmArgs" (and sometimes "classpath") arrays, and edits
 * them in place. It writes only when something changed, and only after re-reading the file and
 * confirming it still matches the raw text. Prepare works through Decide (may consoles run?),
 * Install (copy pinned files and write properties), and Arguments (put the agent into, or take it
 * out of, the launch copy). Disable undoes the agent edits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ElvaLio {
  public static class ConsoleSetup {
    /// <summary>
    /// The option after '=' names DratenorConsole.properties, the file that Install writes next to
    /// the agent jar.
    /// </summary>
    private const string Agent = "-javaagent:DratenorConsoleAgent.jar=DratenorConsole.properties";

    public const string LaunchSettings = "ProjectZomboid64.valtario.json";
    public const string OffFile = "dratenor-consoles.off";
    public const string AgentJar = "DratenorConsoleAgent.jar";
    public const string BridgeFile = "dratenor-console-bridge.exe";
    public const string NoHelperLine = "Consoles off: Windows helper not available yet";

    /// <summary>
    /// Every path built from a root and a file name goes through SafePath, including temporary and
    /// backup names.
    /// </summary>
    private static string Safe(string root,string name){return IncrementalMods.SafePath(root,name);}
    /// <summary>
    /// Writes through a temporary file in the target's own directory, so File.Replace or File.Move
    /// stays on one volume. The finally block removes the temporary file if the swap throws.
    /// </summary>
    internal static void Write(string path,byte[] bytes){
      IncrementalMods.EnsureGameClosed();
      IncrementalMods.ValidateAbsolutePath(path);
      string temporary=Safe(Path.GetDirectoryName(path),".console-"+Guid.NewGuid().ToString("N")+".tmp");
      File.WriteAllBytes(temporary,bytes);
      // EnsureGameClosed runs again here because the game may have started while the bytes were
      // being written.
      try{IncrementalMods.EnsureGameClosed();if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);}finally{if(File.Exists(temporary))File.Delete(temporary);}
    }

    private static void Property(StringBuilder result,string key,string value){
      result.Append(key).Append('=');foreach(char ch in value.Replace('\\','/')){
        if(ch=='\n'||ch=='\r'||ch=='\t'||ch>127){result.Append("\\u").Append(((int)ch).ToString("x4"));continue;}
        result.Append(ch);
      }
      result.Append('\n');
    }

    /// <summary>
    /// Shorthand that matches only this tool's own console agent jar.
    /// </summary>
    private static bool IsAgent(string value){return IsAgent(value,AgentJar);}
    /// <summary>
    /// Matches on the jar's file name only, ignoring case and ignoring the directory and any
    /// "=options" part. For example, "-javaagent:\"C:\\x\\DratenorConsoleAgent.jar=p\"" matches
    /// AgentJar.
    /// </summary>
    public static bool IsAgent(string value,string jar){var trimmed=value.Trim().Trim('"');if(!trimmed.StartsWith("-javaagent:",StringComparison.OrdinalIgnoreCase))return false;string path=trimmed.Substring(11).Split('=')[0].Trim().Trim('"').Replace('\\','/');return path.Substring(path.LastIndexOf('/')+1).Equals(jar,StringComparison.OrdinalIgnoreCase);}

    /// <summary>
    /// Appends argument to each vmArgs array that has no -javaagent entry for jar. Arrays that
    /// already have one are left alone. Returns false and writes nothing when no array needed the
    /// argument.
    /// </summary>
    public static bool AddAgent(string path,string argument,string jar){
      string raw=File.ReadAllText(path);var s=new JavaScriptSerializer();var o=s.DeserializeObject(raw);
      int added=0;Add(o,argument,jar,ref added);if(added==0)return false;
      // Guards against another writer changing the file between the read and this write.
      if(File.ReadAllText(path)!=raw)throw new IOException("Game settings changed during setup.");
      Write(path,Encoding.UTF8.GetBytes(s.Serialize(o)));return true;
    }

    private static void Add(object value,string argument,string jar,ref int added){
      var dict=value as Dictionary<string,object>;if(dict!=null){foreach(string key in new List<string>(dict.Keys)){
        var arr=dict[key] as object[];
        // The key list is copied first because the loop replaces values in dict. Non-string items
        // are ignored when looking for an existing agent.
        if(key=="vmArgs"&&arr!=null){bool present=false;foreach(object item in arr){string text=item as string;if(text!=null&&IsAgent(text,jar))present=true;}if(!present){var values=new List<object>(arr);values.Add(argument);dict[key]=values.ToArray();added++;}}
        else Add(dict[key],argument,jar,ref added);
      }return;}
      var list=value as object[];if(list!=null)foreach(object item in list)Add(item,argument,jar,ref added);
    }

    public static bool AddVmArg(string path,string argument){return EditVmArg(path,argument,true);}
    public static bool StripVmArg(string path,string argument){return File.Exists(path)&&EditVmArg(path,argument,false);}
    /// <summary>
    /// When adding, every exact match (after trimming quotes) is removed and one copy is appended
    /// at the end. When removing, every match is dropped.
    /// </summary>
    private static bool EditVmArg(string path,string argument,bool add){
      string raw=File.ReadAllText(path);var s=new JavaScriptSerializer();var o=s.DeserializeObject(raw);int changed=0;
      EditVmArg(o,argument,add,ref changed);if(changed==0)return false;
      if(File.ReadAllText(path)!=raw)throw new IOException("Game settings changed during setup.");
      Write(path,Encoding.UTF8.GetBytes(s.Serialize(o)));return true;
    }
    private static void EditVmArg(object value,string argument,bool add,ref int changed){
      var dict=value as Dictionary<string,object>;if(dict!=null){foreach(string key in new List<string>(dict.Keys)){
        object[] arr=dict[key] as object[];
        if(key=="vmArgs"&&arr!=null){
          var args=new List<object>();int count=0;
          foreach(object item in arr){string text=item as string;if(text!=null&&text.Trim().Trim('\"').Trim()==argument){count++;continue;}args.Add(item);}
          // Precedence reads as (add && count==1) || (!add && count==0). For example, adding "-x"
          // to ["-a","-x","-x"] gives count 2, so the result is ["-a","-x"].
          if(add&&count==1||(!add&&count==0))continue;
          if(add)args.Add(argument);dict[key]=args.ToArray();changed++;
        }else EditVmArg(dict[key],argument,add,ref changed);
      }return;}
      var list=value as object[];if(list!=null)foreach(object item in list)EditVmArg(item,argument,add,ref changed);
    }

    /// <summary>
    /// Removes the -javaagent entries for any of the given jar names from every vmArgs array. When
    /// backup is set, the original text is first saved under a unique .bak name.
    /// </summary>
    public static bool StripAgents(string path,bool backup,params string[] jars){
      if(!File.Exists(path))return false;
      string raw=File.ReadAllText(path);
      var s=new JavaScriptSerializer();
      var o=s.DeserializeObject(raw);
      int removed=0;
      Strip(o,jars,ref removed);
      if(removed==0)return false;
      if(backup)Write(path+".valtario-agents-"+Guid.NewGuid().ToString("N")+".bak",Encoding.UTF8.GetBytes(raw));
      if(File.ReadAllText(path)!=raw)throw new IOException("Game settings changed during setup.");
      Write(path,Encoding.UTF8.GetBytes(s.Serialize(o)));
      return true;
    }

    private static void Strip(object value,string[] jars,ref int removed){
      var dict=value as Dictionary<string,object>;
      if(dict!=null){
        foreach(string key in new List<string>(dict.Keys)){
          object[] arr=dict[key] as object[];
          if(key=="vmArgs"&&arr!=null){
            var keep=new List<object>();
            // An item is dropped if it matches any jar. Non-string items are always kept.
            foreach(object item in arr){bool ours=false;string text=item as string;if(text!=null)foreach(string jar in jars)if(IsAgent(text,jar))ours=true;if(ours)removed++;else keep.Add(item);}
            dict[key]=keep.ToArray();
          }else Strip(dict[key],jars,ref removed);
        }
        return;
      }
      var list=value as object[];
      if(list!=null)foreach(object item in list)Strip(item,jars,ref removed);
    }

    /// <summary>
    /// Returns the last path segment after quotes are trimmed and backslashes are normalized.
    /// </summary>
    private static string ArgTail(string path){
      path=path.Trim().Trim('"').Replace('\\','/');
      return path.Substring(path.LastIndexOf('/')+1);
    }
    private static bool Has(string text,string needle){return text.IndexOf(needle,StringComparison.OrdinalIgnoreCase)>=0;}
    private static bool IsOurJar(string path){
      string tail=ArgTail(path);
      foreach(string jar in OurHelpers)if(tail.Equals(jar,StringComparison.OrdinalIgnoreCase))return true;
      return false;
    }

    /// <summary>
    /// Returns null to drop the argument, the same string to keep it, or a rewritten string for a
    /// boot class path that loses some entries.
    /// </summary>
    public static string FilterZombieBuddyArg(string arg){
      string trimmed=arg.Trim().Trim('"');
      if(trimmed.StartsWith("-agentlib:",StringComparison.OrdinalIgnoreCase)){
        // Eleven characters is the length of "-javaagent:", and ten is the length of "-agentlib:".
        return trimmed.Substring(10).Trim().StartsWith("zbnative",StringComparison.OrdinalIgnoreCase)?null:arg;
      }
      if(trimmed.StartsWith("-agentpath:",StringComparison.OrdinalIgnoreCase)){
        return Has(ArgTail(trimmed.Substring(11).Split('=')[0]),"zbnative")?null:arg;
      }
      if(trimmed.StartsWith("-javaagent:",StringComparison.OrdinalIgnoreCase)){
        string jar=trimmed.Substring(11).Split('=')[0];
        // Any jar path containing "zombiebuddy" is dropped unless its file name is one of
        // OurHelpers.
        return !IsOurJar(jar)&&Has(jar,"zombiebuddy")?null:arg;
      }
      if(trimmed.StartsWith("-Xbootclasspath/",StringComparison.OrdinalIgnoreCase)){
        int colon=trimmed.IndexOf(':');
        if(colon<0)return arg;
        var kept=new List<string>();var current=new StringBuilder();char delimiter=';';var dropped=false;
        Action flush=delegate(){string entry=current.ToString();current.Length=0;if(entry.Length==0)return;if(Has(ArgTail(entry),"zombiebuddy")){dropped=true;return;}kept.Add(entry);};
        foreach(char ch in trimmed.Substring(colon+1)){
          // A colon right after a single character stays in the entry, so drive letters survive.
          // For example, "-Xbootclasspath/a:C:\x\zombiebuddy.jar;D:\y.jar" becomes
          // "-Xbootclasspath/a:D:\y.jar".
          if(ch==';'||(ch==':'&&current.Length!=1)){delimiter=ch;flush();}else current.Append(ch);
        }
        flush();
        if(!dropped)return arg;
        // The rebuilt value uses the last separator seen and the quote-trimmed prefix. If every
        // entry was dropped, the whole argument is dropped.
        return kept.Count==0?null:trimmed.Substring(0,colon+1)+String.Join(delimiter.ToString(),kept.ToArray());
      }
      return arg;
    }

    public static string FilterClasspathEntry(string entry){
      return Has(ArgTail(entry),"zombiebuddy")?null:entry;
    }

    /// <summary>
    /// Applies FilterZombieBuddyArg to vmArgs and FilterClasspathEntry to classpath everywhere in
    /// the file. A rewritten item counts as a change just like a removed one.
    /// </summary>
    public static bool StripZombieBuddy(string path){
      if(!File.Exists(path))return false;
      string raw=File.ReadAllText(path);
      var s=new JavaScriptSerializer();
      var o=s.DeserializeObject(raw);
      int removed=0;
      StripBuddy(o,ref removed);
      if(removed==0)return false;
      if(File.ReadAllText(path)!=raw)throw new IOException("Game settings changed during setup.");
      Write(path,Encoding.UTF8.GetBytes(s.Serialize(o)));
      return true;
    }

    private static void StripBuddy(object value,ref int removed){
      var dict=value as Dictionary<string,object>;
      if(dict!=null){
        foreach(string key in new List<string>(dict.Keys)){
          object[] arr=dict[key] as object[];
          if((key=="vmArgs"||key=="classpath")&&arr!=null){
            var keep=new List<object>();
            foreach(object item in arr){
              string text=item as string;
              string filtered=text==null?null:(key=="vmArgs"?FilterZombieBuddyArg(text):FilterClasspathEntry(text));
              if(text!=null&&filtered==null){removed++;continue;}
              if(text!=null&&filtered!=text){removed++;keep.Add(filtered);continue;}
              keep.Add(item);
            }
            dict[key]=keep.ToArray();
          }else StripBuddy(dict[key],ref removed);
        }
        return;
      }
      var list=value as object[];
      if(list!=null)foreach(object item in list)StripBuddy(item,ref removed);
    }

    /// <summary>
    /// Flags that end in $ must match the whole trimmed token. The others match as a prefix ending
    /// in '='. -XX:+UseZGC is one of the whole-token flags.
    /// </summary>
    private static readonly Regex PzoptTuning=new Regex("^-(?:XX:(?:\\+UnlockExperimentalVMOptions$|\\+IgnoreUnrecognizedVMOptions$|MaxGCPauseMillis=|G1NewSizePercent=|G1MaxNewSizePercent=|MaxTenuringThreshold=|-G1UseAdaptiveIHOP$|InitiatingHeapOccupancyPercent=|G1MixedGCCountTarget=|G1MixedGCLiveThresholdPercent=|G1HeapWastePercent=|SweeperThreshold=|ReservedCodeCacheSize=|PerMethodTrapLimit=|PerBytecodeTrapLimit=|\\+UseZGC$|\\+AlwaysPreTouch$)|Dpzopt\\.(?:gc|gctune|jit|gcSlack|gcSlackUninit)=)");
    public static bool IsPzoptTuning(string arg){return arg!=null&&PzoptTuning.IsMatch(arg.Trim());}

    /// <summary>
    /// Drops every tuning flag. Because -XX:+UseZGC is itself dropped, -XX:+UseG1GC is added when
    /// ZGC was present and G1 was not. For example, ["-Xmx4g","-XX:+UseZGC"] becomes
    /// ["-Xmx4g","-XX:+UseG1GC"].
    /// </summary>
    public static object[] PzoptStockArgs(object[] list){
      var kept=new List<object>();
      bool zgc=false,g1=false;
      foreach(object item in list){
        string t=item as string;if(t!=null&&t.Trim()=="-XX:+UseZGC")zgc=true;if(t!=null&&t.Trim()=="-XX:+UseG1GC")g1=true;
        if(t==null||!IsPzoptTuning(t))kept.Add(item);
      }
      if(zgc&&!g1)kept.Add("-XX:+UseG1GC");
      return kept.ToArray();
    }

    public static bool StripPzoptTuning(string path){
      if(!File.Exists(path))return false;
      string raw=File.ReadAllText(path);
      var s=new JavaScriptSerializer();
      var o=s.DeserializeObject(raw);
      int changed=0;
      StripTuning(o,ref changed);
      if(changed==0)return false;
      if(File.ReadAllText(path)!=raw)throw new IOException("Game settings changed during setup.");
      Write(path,Encoding.UTF8.GetBytes(s.Serialize(o)));
      return true;
    }

    private static void StripTuning(object value,ref int changed){
      var dict=value as Dictionary<string,object>;
      if(dict!=null){
        foreach(string key in new List<string>(dict.Keys)){
          object[] arr=dict[key] as object[];
          if(key=="vmArgs"&&arr!=null){
            object[] filtered=PzoptStockArgs(arr);
            // Both a change in length and a change in content (from the added G1 flag) count as a
            // change.
            if(filtered.Length!=arr.Length||!SameArgs(filtered,arr)){changed++;dict[key]=filtered;}
          }
          else StripTuning(dict[key],ref changed);
        }
        return;
      }
      var list=value as object[];
      if(list!=null)foreach(object item in list)StripTuning(item,ref changed);
    }

    /// <summary>
    /// Compares elements position by position with object.Equals.
    /// </summary>
    private static bool SameArgs(object[] a,object[] b){
      if(a.Length!=b.Length)return false;
      for(int i=0;i<a.Length;i++)if(!object.Equals(a[i],b[i]))return false;
      return true;
    }

    /// <summary>
    /// Reads only the top-level vmArgs array. ZGC takes precedence over G1, and any failure while
    /// reading or parsing gives the "unknown" line.
    /// </summary>
    public static string GcModeLine(string path,string zomboidDir){
      try {
        var ser=new JavaScriptSerializer();
        var dict=ser.DeserializeObject(File.ReadAllText(path)) as Dictionary<string,object>;
        object[] vm=dict!=null&&dict.ContainsKey("vmArgs")?dict["vmArgs"] as object[]:null;
        if(vm==null)return "GC: unknown (settings not readable)";
        bool g1=false,zgc=false,tuned=false;
        foreach(object item in vm){string t=item as string;if(t!=null){t=t.Trim();if(t=="-XX:+UseG1GC")g1=true;if(t=="-XX:+UseZGC")zgc=true;if(IsPzoptTuning(t))tuned=true;}}
        var stock=new List<string>();foreach(object item in vm){string t=item as string;if(t!=null)stock.Add(t);}
        string slack=IncrementalMods.GcSlackText(stock,zomboidDir);
        if(zgc)return "GC: ZGC, "+slack;
        return (g1?(tuned?"GC: G1 (pzopt tuned)":"GC: G1 (stock)"):"GC: JVM default")+", "+slack;
      } catch(Exception) { return "GC: unknown (settings not readable)"; }
    }

    private static bool MentionsOurJar(string text){foreach(string jar in OurHelpers)if(Has(text,jar))return true;return false;}
    /// <summary>
    /// Splits on whitespace outside double quotes; the quotes stay in the tokens. Returns the input
    /// unchanged if nothing was filtered, null if every token was dropped, and otherwise the kept
    /// tokens joined by single spaces.
    /// </summary>
    public static string CleanJavaOptions(string value){
      if(String.IsNullOrEmpty(value))return value;
      var tokens=new List<string>();var current=new StringBuilder();bool quoted=false;
      foreach(char ch in value){
        if(ch=='"')quoted=!quoted;
        if(!quoted&&Char.IsWhiteSpace(ch)){if(current.Length>0){tokens.Add(current.ToString());current.Length=0;}}
        else current.Append(ch);
      }
      if(current.Length>0)tokens.Add(current.ToString());
      var kept=new List<string>();bool changed=false;
      foreach(string token in tokens){
        string filtered=FilterZombieBuddyArg(token);
        // Tokens that FilterZombieBuddyArg kept are still dropped if they mention either marker,
        // unless they name one of OurHelpers.
        if(filtered==token&&(Has(token,"zbnative")||Has(token,"zombiebuddy"))&&!MentionsOurJar(token))filtered=null;
        if(filtered!=token)changed=true;
        if(filtered!=null)kept.Add(filtered);
      }
      if(!changed)return value;
      return kept.Count==0?null:String.Join(" ",kept.ToArray());
    }

    /// <summary>
    /// Cleans the three JVM option variables in the start info's environment. A variable is removed
    /// outright when cleaning leaves nothing.
    /// </summary>
    public static bool CleanJavaEnvironment(ProcessStartInfo psi){
      bool changed=false;
      foreach(string name in new string[]{"JAVA_TOOL_OPTIONS","_JAVA_OPTIONS","JDK_JAVA_OPTIONS"}) {
        string raw=psi.EnvironmentVariables[name];
        if(raw==null)continue;
        string cleaned=CleanJavaOptions(raw);
        if(cleaned==raw)continue;
        if(cleaned==null)psi.EnvironmentVariables.Remove(name);else psi.EnvironmentVariables[name]=cleaned;
        changed=true;
      }
      return changed;
    }

    /// <summary>
    /// Mod ids that must be installed before consoles are enabled. Mods records only these ids.
    /// </summary>
    private static readonly string[] Required=new[]{"Video_Game_Consoles","DratenorConsoleCompat"};
    /// <summary>
    /// Jar names treated as this tool's own, so the filters never drop them.
    /// </summary>
    public static readonly string[] OurHelpers=new[]{"DratenorLoginAgent.jar","DratenorMediaAgent.jar","DratenorConsoleAgent.jar","DratenorLuaWarm.jar","DratenorBootFast.jar","DratenorZombieGate.jar","DratenorAnimFast.jar","DratenorSnowFast.jar","DratenorKahluaJit.jar","DratenorJavaCall.jar","DratenorDepthCache.jar","DratenorPhysicsGate.jar","DratenorLightStamp.jar","DratenorLightChecks.jar","DratenorVehicleGate.jar","DratenorMpEval.jar","DratenorHordeWaits.jar","DratenorJoinProfiler.jar"};
    public class Core { public string file; public string sha256; }
    /// <summary>
    /// Shape of console-contract.json. files maps resource names to SHA-256 hex strings, and cores
    /// lists further pinned files.
    /// </summary>
    public class Contract { public int schema; public Dictionary<string,string> files; public Dictionary<string,Core> cores; }

    private static byte[] EmbeddedOrNull(string name){
      var asm=Assembly.GetExecutingAssembly();
      using(var input=asm.GetManifestResourceStream(name)) {
        if(input==null)return null;
        // Passes a 32 MiB (33,554,432-byte) bound to CopyBounded. A missing resource returns null.
        using(var result=new MemoryStream()) { IncrementalMods.CopyBounded(input,result,32*1024*1024L,false); return result.ToArray(); }
      }
    }

    /// <summary>
    /// Produces 64 lowercase hex characters with no dashes, so pins must be lowercase hex to
    /// compare equal.
    /// </summary>
    private static string Sha(byte[] data){using(var hash=SHA256.Create())return BitConverter.ToString(hash.ComputeHash(data)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Returns the names that failed. An empty list means the contract has schema 2, names both
    /// AgentJar and BridgeFile, and every file and core hash matches its pin.
    /// </summary>
    public static List<string> CheckPins(Contract contract,Func<string,byte[]> resource){
      var issues=new List<string>();
      if(contract==null||contract.schema!=2||contract.files==null||contract.cores==null){issues.Add("console-contract.json (schema)");return issues;}
      if(!contract.files.ContainsKey(AgentJar))issues.Add(AgentJar);
      if(!contract.files.ContainsKey(BridgeFile))issues.Add(BridgeFile);
      foreach(var entry in contract.files){var data=resource(entry.Key);if(data==null||Sha(data)!=entry.Value)issues.Add(entry.Key);}
      // A null core, or one with no file, is reported as "core".
      foreach(var core in contract.cores.Values){var data=core==null||core.file==null?null:resource(core.file);if(data==null||Sha(data)!=core.sha256)issues.Add(core==null?"core":core.file);}
      return issues;
    }

    public static bool Prepare(string game,string root,Action<string> log){
      return Prepare(game,root,log,EmbeddedOrNull);
    }
    /// <summary>
    /// Returns whether consoles were enabled. Failures in Decide or Install are logged as the
    /// reason rather than thrown, but the settings steps after them still run and can throw.
    /// </summary>
    public static bool Prepare(string game,string root,Action<string> log,Func<string,byte[]> resource){
      IncrementalMods.EnsureGameClosed();
      IncrementalMods.ValidateAbsolutePath(game);IncrementalMods.ValidateAbsolutePath(root);
      Contract contract=null;string reason=null;
      try { reason=Decide(root,resource,out contract); } catch(Exception ex) { reason="Consoles off: setup failed ("+ex.Message+")"; contract=null; }
      bool enabled=reason==null;
      if(enabled)try { Install(game,root,contract,resource); } catch(Exception ex) { reason="Consoles off: setup failed ("+ex.Message+")";enabled=false; }
      string mainPath=Safe(game,"ProjectZomboid64.json");
      // The main settings lose the console agent, with a backup, whether or not consoles are
      // enabled. Only the launch copy ever carries it.
      StripAgents(mainPath,true,AgentJar);
      string launchPath=Safe(game,LaunchSettings);
      // On first run the launch copy starts as a byte copy of the main settings.
      if(!File.Exists(launchPath))Write(launchPath,File.ReadAllBytes(mainPath));
      string raw=File.ReadAllText(launchPath);var s=new JavaScriptSerializer();var o=s.DeserializeObject(raw);
      if(Arguments(o,enabled)==0)throw new IOException("Game configuration has no JVM arguments.");
      // Compares against a fresh round trip of the raw text, so differences in formatting alone
      // never cause a write.
      string written=s.Serialize(o);if(s.Serialize(s.DeserializeObject(raw))!=written)Write(launchPath,Encoding.UTF8.GetBytes(written));
      if(enabled)log("Playable-console support prepared.");else log(reason);
      return enabled;
    }

    /// <summary>
    /// Returns null when consoles may be enabled and sets contract. Otherwise it returns the log
    /// line explaining why not, checking in this order: off marker, contract and bridge, required
    /// mods, integrity pins.
    /// </summary>
    private static string Decide(string root,Func<string,byte[]> resource,out Contract contract){
      // The marker counts whether it is a file or a directory.
      contract=null;string off=Path.Combine(root,OffFile);if(File.Exists(off)||Directory.Exists(off))return "Consoles off: dratenor-consoles.off exists";
      byte[] raw=resource("console-contract.json");if(raw!=null)contract=new JavaScriptSerializer().Deserialize<Contract>(Encoding.UTF8.GetString(raw));
      if(contract==null||contract.files==null||!contract.files.ContainsKey(BridgeFile)||resource(BridgeFile)==null)return NoHelperLine;
      var mods=Mods(root);var missing=new List<string>();foreach(string id in Required)if(!mods.ContainsKey(id))missing.Add(id);
      if(missing.Count>0)return "Consoles off: missing "+String.Join(", ",missing.ToArray());
      var failed=CheckPins(contract,resource);if(failed.Count>0)return "Consoles off: Valtario console files failed their integrity check ("+String.Join(", ",failed.ToArray())+"). Update the launcher.";
      return null;
    }

    /// <summary>
    /// Scans the Steam-served mod folders first and the local mods folder last. Each mod is a
    /// subfolder holding 42/mod.info, and the result maps each required id to that 42 directory.
    /// </summary>
    private static Dictionary<string,string> Mods(string root){
      var result=new Dictionary<string,string>(StringComparer.Ordinal);
      var folders=new List<string>(IncrementalMods.SteamServedModsFolders(root));folders.Add(Safe(root,"mods"));
      foreach(string folder in folders)if(Directory.Exists(folder)){
        var seen=new HashSet<string>(StringComparer.Ordinal);
        foreach(string dir in Directory.GetDirectories(folder)) {
          string info=Path.Combine(dir,"42","mod.info");
          if(!File.Exists(info))continue;
          // 262,144 bytes (256 KiB) is the largest mod.info read.
          if(new FileInfo(info).Length>262144L)throw new IOException("Unexpected mod metadata size.");
          foreach(string line in File.ReadAllLines(info))if(line.StartsWith("id=",StringComparison.Ordinal)) {
            string id=line.Substring(3).Trim();
            if(Array.IndexOf(Required,id)<0)continue;
            IncrementalMods.ValidateAbsolutePath(info);
            // The same id twice within one folder throws. Across folders, the first folder scanned
            // wins.
            if(!seen.Add(id))throw new IOException("Duplicate console mod: "+id);
            if(!result.ContainsKey(id))result.Add(id,IncrementalMods.ValidateAbsolutePath(Path.Combine(dir,"42")));
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Rewrites only when the file is missing or its hash differs from the pin.
    /// </summary>
    private static void InstallFile(string dest,byte[] data,string sha){
      if(!File.Exists(dest)||IncrementalMods.Hash(dest)!=sha)Write(dest,data);
    }

    /// <summary>
    /// Installs contract files into the game directory and cores into DratenorConsoleCores. It then
    /// writes the properties file that the agent option names, holding the bridge, cores, cache and
    /// user paths.
    /// </summary>
    private static void Install(string game,string root,Contract contract,Func<string,byte[]> resource){
      foreach(var entry in contract.files)InstallFile(Safe(game,entry.Key),resource(entry.Key),entry.Value);
      string cores=Safe(game,"DratenorConsoleCores");Directory.CreateDirectory(cores);
      foreach(Core core in contract.cores.Values)InstallFile(Safe(cores,core.file),resource(core.file),core.sha256);
      string cache=Safe(game,"DratenorConsoleCache");Directory.CreateDirectory(cache);
      StringBuilder properties=new StringBuilder();Property(properties,"bridge",Safe(game,BridgeFile));Property(properties,"coresDir",cores);Property(properties,"cacheDir",cache);Property(properties,"userDir",root);
      Write(Safe(game,"DratenorConsole.properties"),Encoding.ASCII.GetBytes(properties.ToString()));
    }

    /// <summary>
    /// Returns how many vmArgs arrays were found. Unlike the other walkers, it throws on a
    /// non-array vmArgs or a non-string item.
    /// </summary>
    private static int Arguments(object value,bool enable){
      int count=0;var dict=value as Dictionary<string,object>;
      if(dict!=null){
        foreach(string key in new List<string>(dict.Keys)) {
          if(key=="vmArgs"){
            object[] arr=dict[key] as object[];
            if(arr==null)throw new IOException("Invalid JVM arguments.");
            var list=new List<object>();
            // When enabling, Agent goes first and any older console agent entry is dropped. For
            // example, ["-Xmx3g","-javaagent:DratenorConsoleAgent.jar=old"] becomes
            // [Agent,"-Xmx3g"].
            if(enable)list.Add(Agent);
            foreach(object item in arr){
              if(!(item is string))throw new IOException("Invalid JVM argument.");
              if(!IsAgent((string)item)) list.Add(item);
            }
            dict[key]=list.ToArray();
            count++;
          } else count+=Arguments(dict[key],enable);
        }
        return count;
      }
      object[] values=value as object[];if(values!=null)foreach(object item in values)count+=Arguments(item,enable);
      return count;
    }

    /// <summary>
    /// Strips the agent from the launch copy without a backup. The main settings are backed up and
    /// rewritten only if removing the agent changes their serialized form.
    /// </summary>
    public static void Disable(string game){
      IncrementalMods.EnsureGameClosed();
      IncrementalMods.ValidateAbsolutePath(game);
      StripAgents(Safe(game,LaunchSettings),false,AgentJar);
      string path=Safe(game,"ProjectZomboid64.json");if(!File.Exists(path))return;
      string raw=File.ReadAllText(path);var s=new JavaScriptSerializer();var o=s.DeserializeObject(raw);
      Arguments(o,false);var next=s.Serialize(o);if(s.Serialize(s.DeserializeObject(raw))==next)return;
      Write(Safe(game,"ProjectZomboid64.json.valtario-consoles-"+Guid.NewGuid().ToString("N")+".bak"),Encoding.UTF8.GetBytes(raw));
      if(File.ReadAllText(path)!=raw)throw new IOException("Game settings changed during setup.");
      Write(path,Encoding.UTF8.GetBytes(next));
    }
  }
}
