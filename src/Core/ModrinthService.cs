/*
 * Queries the Modrinth web API to list mods for a game version and to install one mod with its
 * required dependencies into a mods folder. SearchAsync and the install path both fetch JSON
 * through GetStringAsync, and the Dict, Array, Text and Number helpers read the loosely typed
 * dictionaries the serializer returns, so missing or mistyped fields become empty values.
 * InstallAsync creates the folder and the shared visited and installed collections.
 * InstallProjectAsync then recurses through dependencies before downloading each project's own
 * file to a temporary name, checking its SHA-1 when one is given, and moving it into place.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Linq;

namespace FendaNix.Core
{
    /// <summary>
    /// Filled only by SearchAsync; absent fields arrive as empty strings, and an absent or
    /// non-integer download count arrives as 0.
    /// </summary>
    public sealed class ModrinthProject
    {
        public string ProjectId;
        public string Slug;
        public string Title;
        public string Description;
        public string Author;
        public string IconUrl;
        public long Downloads;
    }

    public sealed class ModrinthService
    {
        private const string Api = "https://api.modrinth.com/v2";
        private const string UserAgent = "FendaNix/1.0.0 (desktop launcher)";
        /// <summary>
        /// One serializer is shared by every call, with its length limit raised so responses larger
        /// than the default limit still deserialize.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16777216 };

        static ModrinthService()
        {
            // Runs once before the class is first used; ServicePointManager settings apply to the
            // whole application domain, not only to these requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        private static Dictionary<string, object> Dict(object value)
        {
            return value as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static object[] Array(object value)
        {
            return value as object[] ?? new object[0];
        }

        private static string Text(Dictionary<string, object> value, string key)
        {
            object item;
            // A missing key and a null value both give "", so callers test for "" or a zero Length
            // rather than null.
            return value.TryGetValue(key, out item) && item != null ? Convert.ToString(item) : "";
        }

        private static long Number(Dictionary<string, object> value, string key)
        {
            object item;
            long result;
            // Parses the string form, so 42 and "42" both give 42, while 1.5, text or a missing
            // key give 0.
            return value.TryGetValue(key, out item) && Int64.TryParse(Convert.ToString(item), out result) ? result : 0;
        }

        private static async Task<string> GetStringAsync(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.UserAgent = UserAgent;
            request.Accept = "application/json";
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;

            // Error status codes surface here as WebException, which InstallProjectAsync turns
            // into "no compatible version".
            using (var response = (HttpWebResponse)await request.GetResponseAsync())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return await reader.ReadToEndAsync();
            }
        }

        public async Task<List<ModrinthProject>> SearchAsync(string query, string minecraftVersion)
        {
            var facets = "[[\"project_type:mod\"],[\"versions:" + minecraftVersion + "\"],[\"categories:fabric\"]]";
            // An empty or blank query sorts by downloads, giving the most popular mods; any other
            // text sorts by relevance.
            var index = String.IsNullOrWhiteSpace(query) ? "downloads" : "relevance";
            var url = Api + "/search?query=" + Uri.EscapeDataString(query ?? "") + "&facets=" + Uri.EscapeDataString(facets) + "&limit=24&index=" + index;
            var root = Dict(Json.DeserializeObject(await GetStringAsync(url)));
            var list = new List<ModrinthProject>();
            // A response without "hits" yields an empty list rather than an error.
            foreach (var raw in Array(root.ContainsKey("hits") ? root["hits"] : null))
            {
                var v = Dict(raw);
                list.Add(new ModrinthProject
                {
                    ProjectId = Text(v, "project_id"),
                    Slug = Text(v, "slug"),
                    Title = Text(v, "title"),
                    Description = Text(v, "description"),
                    Author = Text(v, "author"),
                    IconUrl = Text(v, "icon_url"),
                    Downloads = Number(v, "downloads"),
                });
            }
            return list;
        }

        public async Task<List<string>> InstallAsync(ModrinthProject project, string minecraftVersion, string gameDirectory, Action<string> progress)
        {
            if (project == null || String.IsNullOrWhiteSpace(project.ProjectId)) throw new ArgumentException("Не выбран мод Modrinth.");
            var modsDirectory = Path.Combine(gameDirectory, "mods");
            Directory.CreateDirectory(modsDirectory);
            // Shared by every recursive call so that a project reached through several dependency
            // paths is installed only once; IDs are compared case-insensitively.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var installed = new List<string>();
            await InstallProjectAsync(project.ProjectId, minecraftVersion, modsDirectory, visited, installed, progress, 0);
            return installed;
        }

        private async Task InstallProjectAsync(string projectId, string minecraftVersion, string modsDirectory, HashSet<string> visited, List<string> installed, Action<string> progress, int depth)
        {
            // The root runs at depth 0, so projects more than eight dependency levels down are
            // skipped silently; a cycle such as A→B→A stops when A's second Add returns false.
            if (depth > 8 || String.IsNullOrWhiteSpace(projectId) || !visited.Add(projectId)) return;
            var url = Api + "/project/" + Uri.EscapeDataString(projectId) + "/version?loaders=" + Uri.EscapeDataString("[\"fabric\"]") + "&game_versions=" + Uri.EscapeDataString(Json.Serialize(new[] { minecraftVersion }));
            object[] versions;
            // Only network errors are caught; they become an empty list so the next line reports a
            // missing compatible version.
            try { versions = Array(Json.DeserializeObject(await GetStringAsync(url))); } catch (WebException) { versions = new object[0]; }
            if (versions.Length == 0) throw new InvalidOperationException("Для Minecraft " + minecraftVersion + " не найдена совместимая версия мода " + projectId + ".");
            // For versions [beta, release, alpha] this picks the release at index 1; with no
            // release it falls back to the first entry.
            var version = Dict(versions.Select(Dict).FirstOrDefault(v => Text(v, "version_type") == "release") ?? versions[0]);

            foreach (var rawDependency in Array(version.ContainsKey("dependencies") ? version["dependencies"] : null))
            {
                var dependency = Dict(rawDependency);
                if (Text(dependency, "dependency_type") != "required") continue;
                var dependencyId = Text(dependency, "project_id");
                // Dependencies are installed before their parent, so they appear first in the
                // installed list; a failing dependency aborts the whole install and leaves files
                // already moved in place.
                if (dependencyId.Length > 0) await InstallProjectAsync(dependencyId, minecraftVersion, modsDirectory, visited, installed, progress, depth + 1);
            }

            var files = (version.ContainsKey("files") ? Array(version["files"]) : new object[0]).Select(Dict).ToList();
            // For [a.jar, b.jar primary] this picks b.jar; for [a.zip primary, c.jar] it falls
            // back to c.jar, because only .jar names qualify.
            var file = files.FirstOrDefault(f => Text(f, "filename").EndsWith(".jar", StringComparison.OrdinalIgnoreCase) && f.ContainsKey("primary") && Convert.ToBoolean(f["primary"])) ?? files.FirstOrDefault(f => Text(f, "filename").EndsWith(".jar", StringComparison.OrdinalIgnoreCase));
            if (file == null) throw new InvalidOperationException("В версии мода нет JAR-файла для установки.");
            var fileName = Path.GetFileName(Text(file, "filename"));
            var downloadUrl = Text(file, "url");
            // A name like "../x.jar" reduces to "x.jar", so the mismatch rejects any name that has
            // directory parts; non-https URLs are rejected too.
            if (String.IsNullOrWhiteSpace(fileName) || fileName != Text(file, "filename") || !downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Modrinth вернул некорректный файл мода.");

            var target = Path.Combine(modsDirectory, fileName);
            // The file is written under this temporary name so that a partial or mismatched
            // download never replaces an existing mod.
            var temp = target + ".fendanix-download";
            if (progress != null) progress("Скачиваю " + fileName + "…");
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(downloadUrl);
                request.Method = "GET";
                request.UserAgent = UserAgent;
                request.Timeout = 60000;
                request.ReadWriteTimeout = 60000;
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    await input.CopyToAsync(output);
                var hashes = Dict(file.ContainsKey("hashes") ? file["hashes"] : null);
                var expected = Text(hashes, "sha1");
                // When no SHA-1 is supplied, the file is accepted without a check.
                if (expected.Length > 0)
                {
                    using (var sha = SHA1.Create())
                    using (var stream = File.OpenRead(temp))
                    {
                        // Renders the hash as lowercase hex without dashes, the form the API
                        // returns, and the comparison below also ignores case.
                        var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                        if (!String.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Проверка целостности файла " + fileName + " не прошла.");
                    }
                }
                // File.Move throws if the destination exists, so an older copy with the same name
                // is removed first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(temp, target);
                installed.Add(fileName);
            }
            finally
            {
                // After a successful move the temporary file is gone; after a failure this removes
                // it, and errors are swallowed so they cannot mask the original exception.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }
    }
}
