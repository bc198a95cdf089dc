/*
 * Lists game versions, installs them into a game directory and starts Java with a built command
 * line. Installing fetches a version's JSON, client jar, libraries, native archives and asset
 * objects. Version JSON is parsed into loose dictionaries and arrays, and D, A and S turn null or
 * wrongly typed values into empty ones so lookups can chain without null checks. Allowed filters
 * libraries and arguments by their Windows rules in Install, NeedsNativeRepair and Launch. Launch
 * merges an inheriting version with its base, builds the classpath, re-extracts natives, fills
 * ${...} placeholders and appends the game's output to one shared log file under a lock.
 */
using System; using System.IO; using System.IO.Compression; using System.Net; using System.Collections.Generic; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Diagnostics; using System.Security.Cryptography; using System.Text; namespace FendaNix.Core {
public sealed class MinecraftService { private const string Manifest = "https://launchermeta.mojang.com/mc/game/version_manifest_v2.json";
    /// <summary>
    /// Recomputed on every access; the log sits in a fixed folder under the user's local
    /// application data, so every launch uses the same file.
    /// </summary>
    private static string LaunchLogPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FendaNix", "logs", "minecraft-launch.log"); } }
    private static readonly object LaunchLogSync = new object();
    /// <summary>
    /// The lock matters because standard output and standard error events can fire on different
    /// thread-pool threads at the same time. The folder is created again on each write, so deleting
    /// it during a run does not break logging.
    /// </summary>
    private static void WriteLaunchLog(string line) { lock (LaunchLogSync) { Directory.CreateDirectory(Path.GetDirectoryName(LaunchLogPath)); File.AppendAllText(LaunchLogPath, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + line + Environment.NewLine); } }
    /// <summary>
    /// Runs once before the class is first used and sets the protocol for the whole process, so
    /// every WebClient request here uses TLS 1.2 only.
    /// </summary>
    static MinecraftService() { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
    private static readonly JavaScriptSerializer J = new JavaScriptSerializer();
 /// <summary>
 /// Falls back to a new empty dictionary rather than null, so a missing or non-object value can be
 /// indexed further without failing; A and S do the same for arrays and strings.
 /// </summary>
 private static Dictionary<string,object> D(object x) { return x as Dictionary<string,object> ?? new Dictionary<string,object>(); }
    private static object[] A(object x) { return x as object[] ?? new object[0]; }
    private static string S(object x) { return x == null ? "" : Convert.ToString(x); }

    /// <summary>
    /// Reduces a library coordinate to group and artifact, dropping the version and any classifier.
    /// For example, "net.fabricmc:fabric-loader:0.15.0" gives "net.fabricmc:fabric-loader". A
    /// library with no name gives "".
    /// </summary>
    private static string MavenKey(object library) {
        var name = S(D(library).GetValueOrDefault("name"));
        var parts = name.Split(':');
        return parts.Length >= 2 ? parts[0] + ":" + parts[1] : String.Join(":", parts);
    }

    private static void ExtractNativeArchive(string archivePath, string destination, object exclusions) {
        // The root ends with a separator so that the prefix test below rejects a sibling folder
        // such as "natives2" next to "natives".
        string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var prefixes = new List<string>();
        foreach (var raw in A(exclusions)) prefixes.Add(S(raw).Replace('\\', '/'));
        using (var archive = ZipFile.OpenRead(archivePath)) {
            foreach (var entry in archive.Entries) {
                string name = entry.FullName.Replace('\\', '/');
                bool excluded = false;
                // Empty exclusion strings are ignored, because StartsWith("") would match every
                // entry and skip the whole archive.
                foreach (var prefix in prefixes) if (prefix.Length > 0 && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { excluded = true; break; }
                if (excluded) continue;
                string target = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
                // Entries such as "../x.dll" resolve outside the root and are dropped instead of
                // written.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                if (name.EndsWith("/", StringComparison.Ordinal)) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // FileMode.Create overwrites an existing file, so Launch refreshes every native
                // file on each start.
                using (var source = entry.Open()) using (var stream = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None)) source.CopyTo(stream);
            }
        }
    }

    /// <summary>
    /// Returns true when an allowed Windows native archive is missing or empty, or when any
    /// non-excluded file entry in it has no file of that name in the version's natives folder. Only
    /// existence is checked, not size or content. Returns false for a version without its own JSON
    /// and for an inheriting version.
    /// </summary>
    public bool NeedsNativeRepair(string game, string versionId) {
        try {
            string versionDir = Path.Combine(game, "versions", versionId);
            string jsonPath = Path.Combine(versionDir, versionId + ".json");
            if (!File.Exists(jsonPath)) return false;
            var j = D(J.DeserializeObject(File.ReadAllText(jsonPath)));
            if (S(j.GetValueOrDefault("inheritsFrom")) != "") return false;
            string nativeDestination = Path.Combine(versionDir, "natives");
            foreach (var lr in A(j.GetValueOrDefault("libraries"))) {
                var lib = D(lr);
                if (lib.ContainsKey("rules") && !Allowed(A(lib["rules"]))) continue;
                string cls = S(D(lib.GetValueOrDefault("natives")).GetValueOrDefault("windows"));
                if (cls.Length == 0) continue;
                // For example, a classifier "natives-windows-${arch}" becomes "natives-windows-64"
                // on a 64-bit Windows.
                cls = cls.Replace("${arch}", Environment.Is64BitOperatingSystem ? "64" : "32");
                var downloads = D(lib.GetValueOrDefault("downloads"));
                var info = D(D(downloads.GetValueOrDefault("classifiers")).GetValueOrDefault(cls));
                string rel = S(info.GetValueOrDefault("path"));
                if (rel.Length == 0) continue;
                string archivePath = Path.Combine(game, "libraries", rel.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(archivePath) || new FileInfo(archivePath).Length == 0) return true;
                var exclusions = new List<string>();
                foreach (var item in A(D(lib.GetValueOrDefault("extract")).GetValueOrDefault("exclude"))) exclusions.Add(S(item).Replace('\\', '/'));
                using (var archive = ZipFile.OpenRead(archivePath)) {
                    foreach (var entry in archive.Entries) {
                        string name = entry.FullName.Replace('\\', '/');
                        bool excluded = false;
                        foreach (var prefix in exclusions) if (prefix.Length > 0 && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { excluded = true; break; }
                        if (excluded || name.EndsWith("/", StringComparison.Ordinal)) continue;
                        string target = Path.GetFullPath(Path.Combine(nativeDestination, name.Replace('/', Path.DirectorySeparatorChar)));
                        string root = Path.GetFullPath(nativeDestination).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        // An entry whose path would leave the natives folder also counts as
                        // needing repair.
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(target)) return true;
                    }
                }
            }
            return false;
        } catch { return true; }
    }
    private static async Task<string> Get(string url){ using(var wc=new WebClient()) { wc.Headers[HttpRequestHeader.UserAgent]="FendaNix/1.0"; return await wc.DownloadStringTaskAsync(url);} }
    /// <summary>
    /// A file that already exists with non-zero length is kept and not fetched again, so re-running
    /// Install resumes rather than repeats earlier downloads.
    /// </summary>
    private static async Task Download(string url,string path){ Directory.CreateDirectory(Path.GetDirectoryName(path)); if(File.Exists(path)&&new FileInfo(path).Length>0) return; using(var wc=new WebClient()) { wc.Headers[HttpRequestHeader.UserAgent]="FendaNix/1.0"; await wc.DownloadFileTaskAsync(new Uri(url),path);} }
    /// <summary>
    /// Returns the inheritsFrom value when present. If the JSON is missing, unreadable or has no
    /// base, it returns the id that was passed in.
    /// </summary>
    public string GetBaseVersion(string game,string versionId){ string jPath=Path.Combine(game,"versions",versionId,versionId+".json"); if(!File.Exists(jPath)) return versionId; try{ var j=D(J.DeserializeObject(File.ReadAllText(jPath))); string inh=S(j.GetValueOrDefault("inheritsFrom")); return inh.Length==0?versionId:inh; } catch{ return versionId; } }
    /// <summary>
    /// A folder counts only if it holds &lt;id&gt;.json and either &lt;id&gt;.jar or, through
    /// inheritsFrom, the base version's jar. A JSON read error leaves it counted only if its own
    /// jar exists, with type "installed". An inheriting version gets type "fabric".
    /// </summary>
    public List<VersionInfo> GetInstalledVersions(string game){ var r=new List<VersionInfo>(); string vd=Path.Combine(game,"versions"); if(!Directory.Exists(vd))return r; foreach(string dir in Directory.GetDirectories(vd)){ string id=Path.GetFileName(dir); string jPath=Path.Combine(dir,id+".json"); if(!File.Exists(jPath))continue; bool ok=File.Exists(Path.Combine(dir,id+".jar")); if(!ok){ try{ var j=D(J.DeserializeObject(File.ReadAllText(jPath))); string inh=S(j.GetValueOrDefault("inheritsFrom")); ok=inh!="" && File.Exists(Path.Combine(vd,inh,inh+".jar")); }catch{} } if(!ok)continue; string ver="installed"; try{ var j=D(J.DeserializeObject(File.ReadAllText(jPath))); if(S(j.GetValueOrDefault("inheritsFrom"))!="") ver="fabric"; }catch{} r.Add(new VersionInfo(){Id=id,Type=ver,Url="",Installed=true}); } return r; }
    /// <summary>
    /// Network and parse errors from Get are not caught here and reach the caller.
    /// </summary>
    public async Task<List<VersionInfo>> GetVersions(){ var doc=D(J.DeserializeObject(await Get(Manifest))); var list=new List<VersionInfo>(); foreach(var it in A(doc.ContainsKey("versions")?doc["versions"]:null)) { var m=D(it); list.Add(new VersionInfo{Id=S(m.GetValueOrDefault("id")),Type=S(m.GetValueOrDefault("type")),Url=S(m.GetValueOrDefault("url"))}); } return list; }
    /// <summary>
    /// Later matching rules override earlier ones, and rules for other systems are skipped. A rule
    /// also fails to match if any feature it names is required to be true, or cannot be read as a
    /// boolean. Examples: [allow, disallow for osx] gives true. [allow, disallow for windows] gives
    /// false. An empty list gives true, but a non-empty list where no rule matches gives false.
    /// </summary>
    private static bool Allowed(object[] rules){ if(rules.Length==0) return true; bool allow=false; foreach(var r in rules){ var rule=D(r); var os=D(rule.GetValueOrDefault("os")); var name=S(os.GetValueOrDefault("name")); if(name!=""&&name!="windows") continue; var feats=D(rule.GetValueOrDefault("features")); bool ok=true; foreach(var f in feats){ bool need; try{need=Convert.ToBoolean(f.Value);}catch{ok=false;break;} if(need!=false) { ok=false; break; } } if(ok) allow=S(rule.GetValueOrDefault("action"))=="allow"; } return allow; }
    /// <summary>
    /// The version JSON is saved before anything else, so GetInstalledVersions can list a version
    /// whose jar download later failed. Native archives are unpacked straight into
    /// versions/&lt;id&gt;/natives through Extract. Libraries skipped by their rules are not
    /// counted in n.
    /// </summary>
    public async Task Install(VersionInfo v,string game,Action<string> progress){ string vDir=Path.Combine(game,"versions",v.Id); Directory.CreateDirectory(vDir); progress("Загрузка описания версии…"); string json=await Get(v.Url); File.WriteAllText(Path.Combine(vDir,v.Id+".json"),json); var doc=D(J.DeserializeObject(json)); var down=D(doc.GetValueOrDefault("downloads")); var client=D(down.GetValueOrDefault("client")); await Download(S(client.GetValueOrDefault("url")),Path.Combine(vDir,v.Id+".jar")); var libs=A(doc.GetValueOrDefault("libraries")); int n=0; foreach(var l in libs){ var lib=D(l); if(lib.ContainsKey("rules")&&!Allowed(A(lib["rules"]))) continue; var libDown=D(lib.GetValueOrDefault("downloads")); var artifact=D(libDown.GetValueOrDefault("artifact")); string url=S(artifact.GetValueOrDefault("url")); string path=S(artifact.GetValueOrDefault("path")); if(url!=""&&path!="") await Download(url,Path.Combine(game,"libraries",path.Replace('/',Path.DirectorySeparatorChar))); var nat=D(lib.GetValueOrDefault("natives")); string cls=S(nat.GetValueOrDefault("windows")); if(cls!="") { cls=cls.Replace("${arch}", Environment.Is64BitOperatingSystem?"64":"32"); var cm=D(libDown.GetValueOrDefault("classifiers")); var cd=D(cm.GetValueOrDefault(cls)); var jUrl=S(cd.GetValueOrDefault("url")); var jPath=S(cd.GetValueOrDefault("path")); if(jUrl!=""&&jPath!="") { var archive=Path.Combine(game,"libraries",jPath.Replace('/',Path.DirectorySeparatorChar)); await Download(jUrl,archive); Extract(archive,Path.Combine(game,"versions",v.Id,"natives")); } } n++; if(n%12==0) progress("Загрузка библиотек… "+n+" / "+libs.Length); }
        // Objects are stored by the first two hex characters of their hash. For example, a hash
        // starting "3f" goes to assets/objects/3f/<hash> and is fetched from the matching remote
        // path. Progress is reported every 100 objects.
        var assetIndex=D(doc.GetValueOrDefault("assetIndex")); string assetId=S(assetIndex.GetValueOrDefault("id")); string assetUrl=S(assetIndex.GetValueOrDefault("url")); if(assetUrl!=""){ progress("Загрузка индекса ресурсов…"); string indexPath=Path.Combine(game,"assets","indexes",assetId+".json"); await Download(assetUrl,indexPath); var idx=D(J.DeserializeObject(File.ReadAllText(indexPath))); var objs=D(idx.GetValueOrDefault("objects")); int total=objs.Count; int done=0; foreach(var o in objs.Values){ var info=D(o); string hash=S(info.GetValueOrDefault("hash")); if(hash.Length<2) continue; await Download("https://resources.download.minecraft.net/"+hash.Substring(0,2)+"/"+hash, Path.Combine(game,"assets","objects",hash.Substring(0,2),hash)); done++; if(done%100==0) progress("Загрузка ресурсов… "+done+" / "+total); } }
        progress("Версия установлена.");
    }
    /// <summary>
    /// Skips directory entries, everything under META-INF, and any entry that would resolve outside
    /// the target folder. Unlike ExtractNativeArchive, it ignores the library's exclude list.
    /// </summary>
    private void Extract(string zip,string dir){ Directory.CreateDirectory(dir); string root=Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar; using(var a=ZipFile.OpenRead(zip)){ foreach(var e in a.Entries){ if(e.FullName.EndsWith("/")) continue; string name=e.FullName; if(name.StartsWith("META-INF",StringComparison.OrdinalIgnoreCase)) continue; string target=Path.GetFullPath(Path.Combine(dir,e.FullName.Replace('/',Path.DirectorySeparatorChar))); if(!target.StartsWith(root,StringComparison.OrdinalIgnoreCase)) continue; Directory.CreateDirectory(Path.GetDirectoryName(target)); using(var src=e.Open()) using(var fs=File.Create(target)) src.CopyTo(fs); } } }
    /// <summary>
    /// Substitutes each ${key} in turn. A placeholder with no entry in vars is left as written.
    /// </summary>
    private static string Replace(string s,Dictionary<string,string> vars){ foreach(var kv in vars) s=s.Replace("${"+kv.Key+"}",kv.Value); return s; }
    /// <summary>
    /// Accepts the three argument shapes found in version JSON: a plain string, an array of
    /// strings, or an object whose rules decide whether its value (a string or an array of strings)
    /// is added. Items that are not strings are skipped.
    /// </summary>
    private static void AddArg(List<string> output,object val,Dictionary<string,string> vars){ if(val is string) { output.Add(Replace((string)val,vars)); return;} if(val is object[]) { foreach(var x in (object[])val) if(x is string) output.Add(Replace((string)x,vars)); return;} if(val is Dictionary<string,object>) { var d=D(val); if(d.ContainsKey("rules")&&!Allowed(A(d["rules"])))return; var value=d.GetValueOrDefault("value"); if(value is string) output.Add(Replace((string)value,vars)); else if(value is object[]) foreach(var x in (object[])value) if(x is string) output.Add(Replace((string)x,vars)); } }
    public Process Launch(Profile p){ return Launch(p,null); }
    /// <summary>
    /// For an inheriting version, base arguments come first and the child's are appended for both
    /// jvm and game. A child library replaces the base library that has the same group and
    /// artifact, keeping its position; otherwise it is appended. id and mainClass come from the
    /// child, while other keys such as assetIndex and type stay from the base. The client jar is
    /// the base version's jar. A kind of arguments that both leave empty is not added, so a base
    /// with only the legacy minecraftArguments keeps them.
    /// </summary>
    public Process Launch(Profile p,MicrosoftAccount account){ if(string.IsNullOrWhiteSpace(p.Version))throw new Exception("Сначала выберите версию."); string game=p.GameDirectory; string vDir=Path.Combine(game,"versions",p.Version); string jsonPath=Path.Combine(vDir,p.Version+".json"); if(!File.Exists(jsonPath))throw new Exception("Эта версия не установлена."); if(account==null && string.IsNullOrWhiteSpace(p.PlayerName))throw new Exception("Введите имя офлайн-профиля."); if(account!=null && (string.IsNullOrWhiteSpace(account.PlayerName) || string.IsNullOrWhiteSpace(account.Uuid) || string.IsNullOrWhiteSpace(account.MinecraftAccessToken))) throw new Exception("Сессия Microsoft не готова. Войди в аккаунт заново."); if(p.RamMb<512)throw new Exception("Выделите не менее 512 МБ RAM."); var j=D(J.DeserializeObject(File.ReadAllText(jsonPath))); string inherits=S(j.GetValueOrDefault("inheritsFrom")); string clientJar; if(inherits!=""){ string baseJson=Path.Combine(game,"versions",inherits,inherits+".json"); string baseJar=Path.Combine(game,"versions",inherits,inherits+".jar"); clientJar=baseJar; if(!File.Exists(baseJson)||!File.Exists(baseJar)) throw new Exception("Не найдена базовая Minecraft-версия для Fabric."); var baseJ=D(J.DeserializeObject(File.ReadAllText(baseJson))); var merged=new Dictionary<string,object>(baseJ); var baseArgs=D(baseJ.GetValueOrDefault("arguments")); var fabricArgs=D(j.GetValueOrDefault("arguments")); var args=new Dictionary<string,object>(baseArgs); foreach(var kind in new[]{"jvm","game"}){ var combined=new List<object>(); combined.AddRange(A(baseArgs.GetValueOrDefault(kind))); combined.AddRange(A(fabricArgs.GetValueOrDefault(kind))); if(combined.Count>0) args[kind]=combined.ToArray(); } merged["arguments"]=args; var combinedLibs=new List<object>(A(baseJ.GetValueOrDefault("libraries"))); var seenLibs=new Dictionary<string,int>(StringComparer.Ordinal); for(int idx=0;idx<combinedLibs.Count;idx++){ var key=MavenKey(combinedLibs[idx]); if(!seenLibs.ContainsKey(key)) seenLibs.Add(key,idx); } foreach(var libVal in A(j.GetValueOrDefault("libraries"))){ var key=MavenKey(libVal); int existing; if(seenLibs.TryGetValue(key,out existing)) combinedLibs[existing]=libVal; else { seenLibs.Add(key,combinedLibs.Count); combinedLibs.Add(libVal); } } merged["libraries"]=combinedLibs.ToArray(); merged["id"]=S(j.GetValueOrDefault("id")); merged["mainClass"]=S(j.GetValueOrDefault("mainClass")); j=merged; } else { string versionJar=Path.Combine(vDir,p.Version+".jar"); clientJar=versionJar; if(!File.Exists(versionJar))throw new Exception("Клиентская .jar выбранной версии не найдена."); }
        // When a library has no artifact path, one is built from its name. For example,
        // "org.ow2.asm:asm:9.6" becomes "org/ow2/asm/asm/9.6/asm-9.6.jar", and a fourth part is
        // added as a classifier suffix. Jars that are missing on disk are left off the classpath
        // without an error. Natives go into the selected version's folder, even for an inheriting
        // version.
        var cp=new List<string>(); string nat=Path.Combine(vDir,"natives"); Directory.CreateDirectory(nat); foreach(var lx in A(j.GetValueOrDefault("libraries"))){ var lib=D(lx); if(lib.ContainsKey("rules")&&!Allowed(A(lib["rules"])))continue; var ld=D(lib.GetValueOrDefault("downloads")); var ar=D(ld.GetValueOrDefault("artifact")); string rel=S(ar.GetValueOrDefault("path")); if(rel=="") { string[] coords=S(lib.GetValueOrDefault("name")).Split(':'); if(coords.Length>=3) { string file=coords[1]+"-"+coords[2]+(coords.Length>3?"-"+coords[3]:"")+".jar"; rel=coords[0].Replace('.','/')+"/"+coords[1]+"/"+coords[2]+"/"+file; } } if(rel!="") { string cpath=Path.Combine(game,"libraries",rel.Replace('/',Path.DirectorySeparatorChar)); if(File.Exists(cpath)&&!cp.Contains(cpath))cp.Add(cpath); } string cls=S(D(lib.GetValueOrDefault("natives")).GetValueOrDefault("windows")); if(cls.Length>0) { cls=cls.Replace("${arch}", Environment.Is64BitOperatingSystem?"64":"32"); var cd=D(D(ld.GetValueOrDefault("classifiers")).GetValueOrDefault(cls)); string cpath=S(cd.GetValueOrDefault("path")); if(cpath.Length>0) { string file=Path.Combine(game,"libraries",cpath.Replace('/',Path.DirectorySeparatorChar)); if(File.Exists(file))ExtractNativeArchive(file,nat,D(lib.GetValueOrDefault("extract")).GetValueOrDefault("exclude")); } } }
        // The client jar is placed last, and entries are separated with ';', which is the Windows
        // path-list separator.
        cp.Add(clientJar); string classpath=string.Join(";",cp.ToArray());
        // Both paths give a 32-digit id without dashes: offline players get a name-based id from
        // GuidFromName, and Microsoft uuids have their dashes removed. Offline sessions use the
        // token and xuid "0" with user type "legacy".
        string playerName=account==null?p.PlayerName:account.PlayerName, uuid=account==null?GuidFromName(playerName):account.Uuid.Replace("-",""); string assets=Path.Combine(game,"assets"); string assetId=S(D(j.GetValueOrDefault("assetIndex")).GetValueOrDefault("id")); var vars=new Dictionary<string,string>{{"auth_player_name",playerName},{"version_name",p.Version},{"game_directory",game},{"assets_root",assets},{"assets_index_name",assetId},{"auth_uuid",uuid},{"auth_access_token",account==null?"0":account.MinecraftAccessToken},{"user_type",account==null?"legacy":"msa"},{"version_type",S(j.GetValueOrDefault("type"))},{"clientid","0"},{"auth_xuid",account==null||string.IsNullOrEmpty(account.XboxUserId)?"0":account.XboxUserId},{"user_properties","{}"},{"classpath",classpath},{"natives_directory",nat},{"launcher_name","FendaNix"},{"launcher_version","1.0"}};
        // These come before the version's own JVM arguments. For example, RamMb 2048 gives
        // "-Xmx2048M".
        var parts=new List<string>(); parts.Add("-Xmx"+p.RamMb+"M"); parts.Add("-Xms256M"); parts.Add("-XX:+UseSerialGC"); parts.Add("-Djava.library.path="+nat);
        // A version whose arguments object has a "game" key takes the modern path; otherwise
        // minecraftArguments is used. The legacy string is split on spaces before substitution, so
        // a filled-in value containing spaces, such as a game folder, stays a single argument.
        var arguments=D(j.GetValueOrDefault("arguments")); bool modern=arguments.ContainsKey("game"); if(modern){ foreach(var a in A(arguments.GetValueOrDefault("jvm")))AddArg(parts,a,vars); if(!parts.Contains("-cp")&&!parts.Contains("-classpath")){parts.Add("-cp");parts.Add(classpath);} parts.Add(S(j.GetValueOrDefault("mainClass"))); foreach(var a in A(arguments.GetValueOrDefault("game")))AddArg(parts,a,vars);} else { parts.Add("-cp");parts.Add(classpath);parts.Add(S(j.GetValueOrDefault("mainClass"))); string legacy=S(j.GetValueOrDefault("minecraftArguments")); foreach(string a in legacy.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries))parts.Add(Replace(a,vars)); }
        // Every part is wrapped in quotes by Quote, so paths with spaces reach Java as single
        // arguments.
        var si=new ProcessStartInfo(p.JavaPath,string.Join(" ",Quote(parts))); si.WorkingDirectory=game; si.UseShellExecute=false; si.CreateNoWindow=true;
        si.RedirectStandardOutput=true; si.RedirectStandardError=true;
        Directory.CreateDirectory(Path.GetDirectoryName(LaunchLogPath));
        // The header overwrites the previous launch's log; all later lines are appended through
        // WriteLaunchLog. It takes the same lock, since a game started earlier may still be writing.
        lock (LaunchLogSync) { File.WriteAllText(LaunchLogPath,"FendaNix Minecraft launch · "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+Environment.NewLine+"Version: "+p.Version+Environment.NewLine+"Player: "+playerName+Environment.NewLine+"Java: "+p.JavaPath+Environment.NewLine+Environment.NewLine); }
        var process=new Process(); process.StartInfo=si; process.EnableRaisingEvents=true;
        process.OutputDataReceived+=delegate(object s,DataReceivedEventArgs e){ if(e.Data!=null) WriteLaunchLog(e.Data); };
        process.ErrorDataReceived+=delegate(object s,DataReceivedEventArgs e){ if(e.Data!=null) WriteLaunchLog("[stderr] "+e.Data); };
        // Reading ExitCode sits inside a try so that an exception there cannot escape from the
        // event handler.
        process.Exited+=delegate(object s,EventArgs e){ try { WriteLaunchLog("Process exited with code "+process.ExitCode+"."); } catch { } };
        // The asynchronous reads must start after Start. They keep both redirected pipes drained,
        // so the game does not block on a full output buffer.
        process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); return process; }
    /// <summary>
    /// An embedded quote is escaped with a backslash, and backslashes before a quote or at the end
    /// are doubled. For example, a"b becomes "a\"b" and C:\ becomes "C:\\".
    /// </summary>
    private string[] Quote(List<string> a){var r=new List<string>();foreach(string x in a)r.Add("\""+System.Text.RegularExpressions.Regex.Replace(x,@"(\\*)(""|\z)",m=>m.Groups[1].Value+m.Groups[1].Value+(m.Groups[2].Length>0?"\\\"":""))+"\"");return r.ToArray();}
    /// <summary>
    /// The MD5 hash of "OfflinePlayer:" plus the name is 16 bytes, exactly one Guid, so the same
    /// name always gives the same 32-digit id.
    /// </summary>
    private string GuidFromName(string n){ var md=MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:"+n)); return new Guid(md).ToString("N");}
}}
