/*
 * Reads and writes the launcher's per-user JSON files under the roaming application data folder
 * FendaNix: player settings, signed-in accounts whose refresh tokens are encrypted with Windows
 * data protection for the current user, offline player names and total play time. It also copies
 * the client jar embedded in the executable into local application data. Each store is a static
 * class that rebuilds its path on every call and creates the folder before writing. Loads swallow
 * read and parse errors and return empty or default values, so a missing or damaged file never
 * stops startup; the settings, account and offline-name saves let write errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using FendaNix.Core;

namespace FendaNix.Infrastructure
{
    public static class SettingsStore
    {
        /// <summary>
        /// Copies only the listed keys onto a new Profile, so absent keys keep Profile's own
        /// defaults. Any failure, such as a missing file, malformed JSON or a RamMb value like
        /// "abc" that Convert.ToInt32 rejects, discards everything read so far and returns a
        /// default Profile.
        /// </summary>
        public static Profile Load()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FendaNix", "settings.json");
            try
            {
                var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                var profile = new Profile();
                if (data.ContainsKey("PlayerName")) profile.PlayerName = Convert.ToString(data["PlayerName"]);
                if (data.ContainsKey("AccountType")) profile.AccountType = Convert.ToString(data["AccountType"]);
                if (data.ContainsKey("AccountUuid")) profile.AccountUuid = Convert.ToString(data["AccountUuid"]);
                if (data.ContainsKey("GameDirectory")) profile.GameDirectory = Convert.ToString(data["GameDirectory"]);
                if (data.ContainsKey("JavaPath")) profile.JavaPath = Convert.ToString(data["JavaPath"]);
                if (data.ContainsKey("Version")) profile.Version = Convert.ToString(data["Version"]);
                if (data.ContainsKey("RamMb")) profile.RamMb = Convert.ToInt32(data["RamMb"]);
                if (data.ContainsKey("MicrosoftClientId")) profile.MicrosoftClientId = Convert.ToString(data["MicrosoftClientId"]);
                return profile;
            }
            catch { return new Profile(); }
        }

        /// <summary>
        /// Serializes every public member the serializer finds on Profile, while Load reads back
        /// only the keys it names; IO errors are not caught here.
        /// </summary>
        public static void Save(Profile profile)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FendaNix");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "settings.json"), new JavaScriptSerializer().Serialize(profile));
        }
    }

    public static class AccountStore
    {
        /// <summary>
        /// Passed as extra entropy to both Protect and Unprotect, so a token decrypts only with
        /// these same bytes for the same Windows user; changing the value makes every stored token
        /// fail to decrypt.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FendaNix.MicrosoftAccount.v1");
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static string AccountPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FendaNix", "account.json"); }
        }

        /// <summary>
        /// On-disk shape of the multi-account file: an object with an Accounts array.
        /// </summary>
        private sealed class AccountStoreRecord
        {
            public List<AccountRecord> Accounts;
        }

        /// <summary>
        /// One stored account; the refresh token is kept only as Base64 of its encrypted bytes.
        /// </summary>
        private sealed class AccountRecord
        {
            public string PlayerName;
            public string Uuid;
            public string XboxUserId;
            public string LauncherAlias;
            public string ProtectedRefreshToken;
        }

        /// <summary>
        /// Tries the multi-account layout first. If the file has no Accounts list, or anything
        /// throws, it re-reads the file as a single AccountRecord. A single record that fails to
        /// decode also abandons the whole list. Records without a protected token are skipped.
        /// </summary>
        public static List<MicrosoftAccount> LoadAll()
        {
            var accounts = new List<MicrosoftAccount>();
            if (!File.Exists(AccountPath)) return accounts;
            try
            {
                var data = Json.Deserialize<AccountStoreRecord>(File.ReadAllText(AccountPath));
                if (data != null && data.Accounts != null)
                {
                    foreach (var record in data.Accounts)
                    {
                        var account = Decode(record);
                        if (account != null) accounts.Add(account);
                    }
                    return accounts;
                }
            }
            catch { }
            // Older single-account store remains readable.
            try
            {
                var record = Json.Deserialize<AccountRecord>(File.ReadAllText(AccountPath));
                var single = Decode(record);
                if (single != null) accounts.Add(single);
            }
            catch { }
            return accounts;
        }

        /// <summary>
        /// Rewrites the file from scratch, so null entries and accounts with a blank refresh token
        /// disappear from disk; a null sequence writes an empty list.
        /// </summary>
        public static void SaveAll(IEnumerable<MicrosoftAccount> accounts)
        {
            string folder = Path.GetDirectoryName(AccountPath);
            Directory.CreateDirectory(folder);
            var data = new AccountStoreRecord { Accounts = new List<AccountRecord>() };
            foreach (var account in accounts ?? Enumerable.Empty<MicrosoftAccount>())
            {
                if (account == null || string.IsNullOrWhiteSpace(account.RefreshToken)) continue;
                byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(account.RefreshToken), Entropy, DataProtectionScope.CurrentUser);
                data.Accounts.Add(new AccountRecord
                {
                    PlayerName = account.PlayerName,
                    Uuid = account.Uuid,
                    XboxUserId = account.XboxUserId,
                    LauncherAlias = account.LauncherAlias,
                    ProtectedRefreshToken = Convert.ToBase64String(encrypted)
                });
            }
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(AccountPath, Json.Serialize(data), new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns null for a missing record or empty token; invalid Base64, or data protected by
        /// another user or with other entropy, throws, and LoadAll's catch handles it.
        /// </summary>
        static MicrosoftAccount Decode(AccountRecord record)
        {
            if (record == null || string.IsNullOrEmpty(record.ProtectedRefreshToken)) return null;
            byte[] encrypted = Convert.FromBase64String(record.ProtectedRefreshToken);
            byte[] decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            return new MicrosoftAccount
            {
                PlayerName = record.PlayerName,
                Uuid = record.Uuid,
                XboxUserId = record.XboxUserId,
                LauncherAlias = record.LauncherAlias,
                RefreshToken = Encoding.UTF8.GetString(decrypted)
            };
        }
    }

    public static class OfflineAccountStore
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static string AccountPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FendaNix", "offline-accounts.json"); }
        }

        /// <summary>
        /// Drops invalid names and case-insensitive duplicates, keeping the first spelling:
        /// ["Steve","steve","ab"] yields ["Steve"]. Any read or parse error yields an empty list.
        /// </summary>
        public static List<string> LoadAll()
        {
            try
            {
                if (!File.Exists(AccountPath)) return new List<string>();
                return (Json.Deserialize<List<string>>(File.ReadAllText(AccountPath)) ?? new List<string>())
                    .Where(IsValidName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Applies the same filtering as LoadAll before writing, so this method writes only names
        /// IsValidName accepts.
        /// </summary>
        public static void SaveAll(IEnumerable<string> names)
        {
            string folder = Path.GetDirectoryName(AccountPath);
            Directory.CreateDirectory(folder);
            var sanitized = (names ?? Enumerable.Empty<string>())
                .Where(IsValidName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            File.WriteAllText(AccountPath, Json.Serialize(sanitized), new UTF8Encoding(false));
        }

        /// <summary>
        /// Accepts 3 to 16 characters, each an ASCII letter, digit or underscore: "Steve_1" passes,
        /// "ab" is too short, and a space or non-Latin letter fails.
        /// </summary>
        public static bool IsValidName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length < 3 || name.Length > 16) return false;
            return name.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_');
        }
    }

    public static class GameTimeStore
    {
        static string StorePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FendaNix", "playtime.json"); }
        }

        /// <summary>
        /// Returns 0 when the file is missing, unreadable or lacks TotalTicks; negative stored
        /// values are clamped to 0.
        /// </summary>
        public static long LoadTicks()
        {
            try
            {
                var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(StorePath));
                object value;
                if (data != null && data.TryGetValue("TotalTicks", out value)) return Math.Max(0L, Convert.ToInt64(value));
            }
            catch { }
            return 0L;
        }

        /// <summary>
        /// Writes a .tmp file first and swaps it in, so the old file is untouched until the swap.
        /// On any error it tries to delete the leftover temp file and then swallows the error,
        /// leaving the previous total in place.
        /// </summary>
        public static void SaveTicks(long ticks)
        {
            try
            {
                string folder = Path.GetDirectoryName(StorePath);
                Directory.CreateDirectory(folder);
                string tempPath = StorePath + ".tmp";
                var data = new Dictionary<string, object> { { "TotalTicks", Math.Max(0L, ticks) } };
                File.WriteAllText(tempPath, new JavaScriptSerializer().Serialize(data));
                // File.Replace needs an existing destination, so the first save uses File.Move
                // instead.
                if (File.Exists(StorePath)) File.Replace(tempPath, StorePath, null);
                else File.Move(tempPath, StorePath);
            }
            catch
            {
                try
                {
                    string tempPath = StorePath + ".tmp";
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch { }
            }
        }
    }

    public static class ClientModPackage
    {
        /// <summary>
        /// On every call, overwrites the jar in local application data with the embedded resource
        /// FendaNix.Client.jar and returns the jar's full path. Throws InvalidOperationException
        /// if the resource is absent.
        /// </summary>
        public static string Extract()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FendaNix", "client");
            string target = Path.Combine(root, "fendanix-client.jar");
            Directory.CreateDirectory(root);
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("FendaNix.Client.jar"))
            {
                if (resource == null) throw new InvalidOperationException("В установщике отсутствует пакет FendaNix Client.");
                using (FileStream output = File.Create(target)) resource.CopyTo(output);
            }
            return target;
        }
    }
}
