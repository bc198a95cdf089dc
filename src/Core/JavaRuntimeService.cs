/*
 * Downloads the latest Windows x64 Java 21 JRE that the Adoptium API lists, checks it against the
 * SHA-256 the API reports, unpacks it under the user's local application data folder and returns
 * the path of the first javaw.exe found. The whole flow runs in one method: metadata request,
 * archive download, hash comparison, extraction with a containment check on every entry, and
 * finally deletion of the archive. Dict and Text keep missing JSON fields from throwing, so the
 * single validation after parsing decides whether the metadata is usable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FendaNix.Core
{
    public sealed class JavaRuntimeService
    {
        /// <summary>
        /// The query asks for one latest JRE asset, so only the first array element is read.
        /// </summary>
        private const string RuntimeApi = "https://api.adoptium.net/v3/assets/latest/21/hotspot?architecture=x64&heap_size=normal&image_type=jre&jvm_impl=hotspot&os=windows&page_size=1";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public async Task<string> InstallJava21Async(Action<string> progress)
        {
            // ServicePointManager is process-wide, so this TLS 1.2 setting also applies to every
            // later WebClient request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            progress("Проверяю последнюю сборку Java 21…");
            string metadataText;
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = "FendaNix/1.0 (Java runtime setup)";
                metadataText = await client.DownloadStringTaskAsync(RuntimeApi);
            }

            var raw = Json.DeserializeObject(metadataText);
            var first = raw as object[];
            // The response is normally a JSON array, but a bare object is also accepted as the
            // release itself.
            var release = Dict(first == null ? raw : first.FirstOrDefault());
            var binary = Dict(DictExt.GetValueOrDefault(Dict(DictExt.GetValueOrDefault(release, "binary")), "package"));
            var downloadUrl = Text(DictExt.GetValueOrDefault(binary, "link"));
            var expectedHash = Text(DictExt.GetValueOrDefault(binary, "checksum")).ToLowerInvariant();
            // 64 hex characters is the length of a SHA-256 digest, so metadata with any other
            // length is rejected before anything is downloaded.
            if (downloadUrl.Length == 0 || expectedHash.Length != 64) throw new InvalidOperationException("Adoptium не вернул проверяемый JRE-пакет для Windows x64.");

            var runtimeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FendaNix", "runtimes");
            var installDir = Path.Combine(runtimeRoot, "java-21");
            // The archive has a fixed name, so a new download replaces any earlier file at that
            // path.
            var archive = Path.Combine(runtimeRoot, "temurin-jre21.zip");
            Directory.CreateDirectory(runtimeRoot);
            progress("Скачиваю Temurin Java 21…");
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = "FendaNix/1.0 (Java runtime setup)";
                await client.DownloadFileTaskAsync(new Uri(downloadUrl), archive);
            }

            progress("Проверяю подпись архива по SHA-256…");
            string actualHash;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(archive)) actualHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(archive);
                throw new InvalidDataException("Контрольная сумма JRE не совпала. Архив удалён, установка отменена.");
            }

            progress("Распаковываю Java 21…");
            Directory.CreateDirectory(installDir);
            // The trailing separator makes the prefix test exact. With a root of ...\java-21\, a
            // sibling path such as ...\java-21x\ does not match.
            var root = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var zip = ZipFile.OpenRead(archive))
            {
                foreach (var entry in zip.Entries)
                {
                    // GetFullPath resolves any .. segments in the entry name before the
                    // comparison, so an entry that climbs out of installDir fails the prefix
                    // check.
                    var target = Path.GetFullPath(Path.Combine(installDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Архив JRE содержит небезопасный путь.");
                    // Entries ending in a slash are directories. For a file, the parent folder is
                    // created first, and File.Create overwrites any existing file at the target.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) Directory.CreateDirectory(target);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (var src = entry.Open()) using (var dst = File.Create(target)) src.CopyTo(dst);
                    }
                }
            }
            File.Delete(archive);
            // The search is recursive because the executable sits wherever the archive's folder
            // layout puts it, and the first match is returned.
            var launcher = Directory.GetFiles(installDir, "javaw.exe", SearchOption.AllDirectories).FirstOrDefault();
            if (string.IsNullOrEmpty(launcher)) throw new InvalidDataException("После распаковки не найден javaw.exe.");
            progress("Java 21 готова к запуску.");
            return launcher;
        }

        private static Dictionary<string, object> Dict(object value)
        {
            return value as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static string Text(object value)
        {
            return value == null ? "" : Convert.ToString(value);
        }
    }
}
