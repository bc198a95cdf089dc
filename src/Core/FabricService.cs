/*
 * Installs a Fabric profile for a given Minecraft version and copies the client mod jar into the
 * game's mods folder. InstallFendaNixAsync first makes sure the vanilla version is present
 * through the injected MinecraftService. It then asks the Fabric meta API for loaders, picks one,
 * fetches its profile JSON, downloads each listed library into a Maven-style libraries tree and
 * writes the profile under versions/<id>. The static helpers turn loosely typed
 * JavaScriptSerializer output into dictionaries, arrays and strings that are empty rather than
 * null, so missing fields reach the explicit checks that throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FendaNix.Core
{
    public sealed class FabricService
    {
        private const string FabricMeta = "https://meta.fabricmc.net/v2/versions";
        /// <summary>
        /// JavaScriptSerializer yields Dictionary&lt;string, object&gt; for JSON objects and
        /// object[] for arrays, which are the shapes Dict and Array unwrap.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private readonly MinecraftService minecraft;

        public FabricService(MinecraftService minecraftService)
        {
            minecraft = minecraftService;
        }

        /// <summary>
        /// Returns a VersionInfo whose Id is the id declared in the downloaded profile, not the
        /// requested Minecraft version. progress is invoked without a null check, so callers must
        /// pass a delegate.
        /// </summary>
        public async Task<VersionInfo> InstallFendaNixAsync(string minecraftVersion, string gameDirectory, string clientModJar, Action<string> progress)
        {
            if (string.IsNullOrWhiteSpace(minecraftVersion)) throw new InvalidOperationException("Не указана версия Minecraft для Fabric.");
            if (!File.Exists(clientModJar)) throw new FileNotFoundException("Не найден собранный мод FendaNix Client рядом с лаунчером.", clientModJar);

            var installed = minecraft.GetInstalledVersions(gameDirectory);
            // This installed check ignores case, while the catalog lookup below and the
            // inheritsFrom check compare exactly.
            if (!installed.Any(x => string.Equals(x.Id, minecraftVersion, StringComparison.OrdinalIgnoreCase)))
            {
                progress("Подготовка Minecraft " + minecraftVersion + "…");
                var catalog = await minecraft.GetVersions();
                var vanilla = catalog.FirstOrDefault(x => x.Id == minecraftVersion);
                if (vanilla == null) throw new InvalidOperationException("Minecraft " + minecraftVersion + " отсутствует в официальном каталоге версий.");
                await minecraft.Install(vanilla, gameDirectory, progress);
            }

            progress("Получение актуального Fabric Loader…");
            var loaderBody = await GetAsync(FabricMeta + "/loader/" + Uri.EscapeDataString(minecraftVersion));
            var loaders = Array(Json.DeserializeObject(loaderBody));
            // Takes the first entry whose nested loader object is marked stable, otherwise the
            // first entry. With an empty list both paths give an empty dictionary, so
            // loaderVersion is empty and the next check throws.
            var selected = loaders.Select(x => Dict(x)).FirstOrDefault(x => Equals(DictExt.GetValueOrDefault(Dict(DictExt.GetValueOrDefault(x, "loader")), "stable"), true)) ?? Dict(loaders.FirstOrDefault());
            var loader = Dict(DictExt.GetValueOrDefault(selected, "loader"));
            var loaderVersion = Text(DictExt.GetValueOrDefault(loader, "version"));
            if (loaderVersion.Length == 0) throw new InvalidOperationException("Fabric не вернул доступную версию загрузчика.");

            // Both versions are escaped because they become path segments of the URL.
            var profileUrl = FabricMeta + "/loader/" + Uri.EscapeDataString(minecraftVersion) + "/" + Uri.EscapeDataString(loaderVersion) + "/profile/json";
            var profileBody = await GetAsync(profileUrl);
            var profile = Dict(Json.DeserializeObject(profileBody));
            var id = Text(DictExt.GetValueOrDefault(profile, "id"));
            // The profile must inherit from exactly the requested version, so a difference in case
            // also fails here.
            if (id.Length == 0 || Text(DictExt.GetValueOrDefault(profile, "inheritsFrom")) != minecraftVersion) throw new InvalidOperationException("Профиль Fabric не прошёл проверку соответствия версии Minecraft.");

            var libraries = Array(DictExt.GetValueOrDefault(profile, "libraries"));
            int done = 0;
            foreach (var item in libraries)
            {
                var lib = Dict(item);
                var name = Text(DictExt.GetValueOrDefault(lib, "name"));
                var baseUrl = Text(DictExt.GetValueOrDefault(lib, "url"));
                // The relative Maven path is reused twice: appended to the repository URL for the
                // download, and with native separators for the local file under libraries.
                var path = MavenPath(name);
                if (path.Length == 0 || baseUrl.Length == 0) throw new InvalidOperationException("Неверные данные зависимости Fabric: " + name);
                var dest = Path.Combine(gameDirectory, "libraries", path.Replace('/', Path.DirectorySeparatorChar));
                // DownloadAsync skips existing non-empty files, so running the install again only
                // fetches the libraries that are missing.
                await DownloadAsync(baseUrl.TrimEnd('/') + "/" + path, dest);
                done++;
                progress("Загрузка Fabric-библиотек… " + done + " / " + libraries.Length);
            }

            var profileDir = Path.Combine(gameDirectory, "versions", id);
            Directory.CreateDirectory(profileDir);
            // The raw response is stored unchanged, as UTF-8 without a byte-order mark.
            File.WriteAllText(Path.Combine(profileDir, id + ".json"), profileBody, new System.Text.UTF8Encoding(false));

            var modsDir = Path.Combine(gameDirectory, "mods");
            Directory.CreateDirectory(modsDir);
            var destMod = Path.Combine(modsDir, "fendanix-client.jar");
            // The fixed file name means any earlier copy of the mod is overwritten.
            File.Copy(clientModJar, destMod, true);
            progress("Fabric и FendaNix Client установлены.");
            return new VersionInfo { Id = id, Type = "fabric", Url = "", Installed = true };
        }

        private static async Task<string> GetAsync(string url)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = "FendaNix/1.0 (Fabric installer)";
                return await client.DownloadStringTaskAsync(url);
            }
        }

        private static async Task DownloadAsync(string url, string path)
        {
            // A zero-length file is treated as absent and downloaded again, while any non-empty
            // file counts as complete whatever its content.
            if (File.Exists(path) && new FileInfo(path).Length > 0) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = "FendaNix/1.0 (Fabric installer)";
                await client.DownloadFileTaskAsync(new Uri(url), path);
            }
        }

        /// <summary>
        /// Converts group:artifact:version[:classifier] into a repository path. For example,
        /// a.b:c:1 gives a/b/c/1/c-1.jar and a.b:c:1:x gives a/b/c/1/c-1-x.jar. A coordinate with
        /// fewer than three parts returns empty, which the caller rejects.
        /// </summary>
        private static string MavenPath(string coordinate)
        {
            var p = coordinate.Split(':');
            if (p.Length < 3) return "";
            string file = p[1] + "-" + p[2] + (p.Length > 3 ? "-" + p[3] : "") + ".jar";
            return p[0].Replace('.', '/') + "/" + p[1] + "/" + p[2] + "/" + file;
        }

        private static Dictionary<string, object> Dict(object value)
        {
            return value as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static object[] Array(object value)
        {
            return value as object[] ?? new object[0];
        }

        private static string Text(object value)
        {
            return value == null ? "" : Convert.ToString(value);
        }
    }

    internal static class DictExt
    {
        /// <summary>
        /// Returns null both for a missing key and for a null dictionary, so chained lookups need
        /// no checks in between.
        /// </summary>
        public static object GetValueOrDefault(this Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }
    }
}
