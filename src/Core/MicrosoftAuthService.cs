/*
 * Takes a Microsoft device-code sign-in, or a refresh-token renewal, through to a Minecraft Java
 * Edition account record. SignInAsync and RefreshAsync each get a Microsoft access token and pass
 * it to CompleteMinecraftLoginAsync. That method trades it for an Xbox user token, then an XSTS
 * token and user hash, then a Minecraft access token, and then checks entitlements and reads the
 * profile. Each HTTP call goes through PostFormAsync, PostJsonAsync or GetJsonAsync, which turn
 * both success and error bodies into string-keyed dictionaries. Callers therefore check fields
 * such as "error" or "Token" rather than catching HTTP exceptions, and a missing field reads as an
 * empty string.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FendaNix.Core
{
    /// <summary>
    /// Has no instance fields. Its only shared state is the static serializer and the TLS setting
    /// made in the static constructor.
    /// </summary>
    public sealed class MicrosoftAuthService
    {
        private const string DeviceCodeEndpoint = "https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode";
        private const string TokenEndpoint = "https://login.microsoftonline.com/consumers/oauth2/v2.0/token";
        private const string XboxUserEndpoint = "https://user.auth.xboxlive.com/user/authenticate";
        private const string XboxXstsEndpoint = "https://xsts.auth.xboxlive.com/xsts/authorize";
        private const string MinecraftLoginEndpoint = "https://api.minecraftservices.com/authentication/login_with_xbox";
        private const string MinecraftProfileEndpoint = "https://api.minecraftservices.com/minecraft/profile";
        /// <summary>
        /// offline_access asks the token endpoint to return a refresh_token, which RefreshAsync
        /// later needs.
        /// </summary>
        private const string Scope = "XboxLive.signin offline_access";

        /// <summary>
        /// Shared by Parse for every response and by PostJsonAsync for request bodies.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static MicrosoftAuthService()
        {
            // This assignment replaces the whole protocol set for every ServicePointManager-based
            // connection in the process, not just this class's requests. It runs once, before the
            // type is first used.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// showCode is called once, after the user code and verification URI are read and before
        /// polling starts. status is called at each stage. Cancellation is checked before each poll
        /// and also aborts the wait between polls.
        /// </summary>
        public async Task<MicrosoftAccount> SignInAsync(string clientId, Action<DeviceCodeInfo> showCode, Action<string> status, CancellationToken cancellationToken)
        {
            ValidateClientId(clientId);
            status("Запрашиваю код входа Microsoft…");
            var start = new NameValueCollection();
            start.Add("client_id", clientId.Trim());
            start.Add("scope", Scope);
            Dictionary<string, object> device = await PostFormAsync(DeviceCodeEndpoint, start);
            string deviceCode = GetString(device, "device_code");
            // With no device_code, the body is usually an error response, for example for an
            // unknown client ID, and ResponseError turns its fields into the message.
            if (deviceCode.Length == 0) throw ResponseError("Microsoft не выдал код авторизации.", device);
            var info = new DeviceCodeInfo();
            info.UserCode = GetString(device, "user_code");
            info.VerificationUri = GetString(device, "verification_uri");
            info.Message = GetString(device, "message");
            if (string.IsNullOrWhiteSpace(info.UserCode) || string.IsNullOrWhiteSpace(info.VerificationUri)) throw new InvalidOperationException("Ответ Microsoft не содержит код или адрес подтверждения.");
            showCode(info);

            // The server's values are floored. An interval of 3 becomes 5, and an expires_in of 30
            // becomes 60. If a field is missing or not an integer, 5 and 900 are used.
            int interval = Math.Max(5, GetInt(device, "interval", 5));
            int expiresIn = Math.Max(60, GetInt(device, "expires_in", 900));
            // The deadline is measured on the local UTC clock from when the device-code response
            // arrived.
            DateTime expiresAt = DateTime.UtcNow.AddSeconds(expiresIn);
            status("Ожидаю подтверждение в браузере…");
            Dictionary<string, object> token = null;
            while (DateTime.UtcNow < expiresAt)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The delay comes before each request, so the first poll happens one interval
                // after the code is shown.
                await Task.Delay(TimeSpan.FromSeconds(interval), cancellationToken);
                var poll = new NameValueCollection();
                poll.Add("client_id", clientId.Trim());
                poll.Add("grant_type", "urn:ietf:params:oauth:grant-type:device_code");
                poll.Add("device_code", deviceCode);
                // The token endpoint answers pending states with an HTTP error. ReadErrorResponse
                // still returns that body as a dictionary, so the state is read from its "error"
                // field here.
                token = await PostFormAsync(TokenEndpoint, poll);
                string error = GetString(token, "error");
                if (error == "authorization_pending")
                {
                    continue;
                }
                if (error == "slow_down")
                {
                    // The extra wait carries on for the rest of the loop. With a 5-second start,
                    // two slow_down replies raise it to 15 seconds.
                    interval += 5;
                    continue;
                }
                if (error.Length > 0) throw ResponseError("Вход Microsoft не завершён.", token);
                // A reply with neither an error nor an access_token leaves the loop polling until
                // the deadline.
                if (GetString(token, "access_token").Length > 0) break;
            }
            // If the deadline passes, token still holds the last pending reply, which has no
            // access_token, so this branch reports expiry.
            if (token == null || GetString(token, "access_token").Length == 0) throw new TimeoutException("Срок действия кода входа истёк. Запусти вход Microsoft ещё раз.");
            status("Проверяю Xbox-профиль и лицензию Minecraft…");
            return await CompleteMinecraftLoginAsync(GetString(token, "access_token"), GetString(token, "refresh_token"));
        }

        /// <summary>
        /// Sends one refresh request with no retry. Any OAuth error or a missing access_token fails
        /// the call before Xbox is contacted.
        /// </summary>
        public async Task<MicrosoftAccount> RefreshAsync(string clientId, string refreshToken, CancellationToken cancellationToken)
        {
            ValidateClientId(clientId);
            if (string.IsNullOrWhiteSpace(refreshToken)) throw new InvalidOperationException("Токен обновления Microsoft отсутствует. Войди в аккаунт заново.");
            cancellationToken.ThrowIfCancellationRequested();
            var request = new NameValueCollection();
            request.Add("client_id", clientId.Trim());
            request.Add("grant_type", "refresh_token");
            request.Add("refresh_token", refreshToken);
            request.Add("scope", Scope);
            Dictionary<string, object> token = await PostFormAsync(TokenEndpoint, request);
            if (GetString(token, "error").Length > 0 || GetString(token, "access_token").Length == 0) throw ResponseError("Не удалось обновить вход Microsoft.", token);
            string nextRefresh = GetString(token, "refresh_token");
            // Keeps the previous refresh token when the reply has none, so the returned account
            // still holds a usable one.
            if (nextRefresh.Length == 0) nextRefresh = refreshToken;
            return await CompleteMinecraftLoginAsync(GetString(token, "access_token"), nextRefresh);
        }

        /// <summary>
        /// Each step's token feeds the next, and an empty token at any step throws before the next
        /// request is sent. The refreshToken argument is only copied into the result.
        /// </summary>
        private static async Task<MicrosoftAccount> CompleteMinecraftLoginAsync(string microsoftToken, string refreshToken)
        {
            var xboxRequest = new Dictionary<string, object>();
            // The Microsoft access token goes in as an RPS ticket with a "d=" prefix.
            xboxRequest.Add("Properties", new Dictionary<string, object>
            {
                { "AuthMethod", "RPS" },
                { "SiteName", "user.auth.xboxlive.com" },
                { "RpsTicket", "d=" + microsoftToken }
            });
            xboxRequest.Add("RelyingParty", "http://auth.xboxlive.com");
            xboxRequest.Add("TokenType", "JWT");

            Dictionary<string, object> user = await PostJsonAsync(XboxUserEndpoint, xboxRequest);
            string xboxToken = GetString(user, "Token");
            if (xboxToken.Length == 0) throw ResponseError("Xbox Live не выдал пользовательский токен.", user);

            var xsts = new Dictionary<string, object>();
            xsts.Add("Properties", new Dictionary<string, object>
            {
                { "SandboxId", "RETAIL" },
                { "UserTokens", new string[] { xboxToken } }
            });
            xsts.Add("RelyingParty", "rp://api.minecraftservices.com/");
            xsts.Add("TokenType", "JWT");
            Dictionary<string, object> authorization = await PostJsonAsync(XboxXstsEndpoint, xsts);
            string xstsToken = GetString(authorization, "Token");
            string userHash = "";
            string xuid = "";
            // Only the first xui claim is read. The user hash is required, but xuid is not checked
            // and can stay empty in the returned account.
            Dictionary<string, object> displayClaims = GetObject(authorization, "DisplayClaims");
            if (displayClaims.ContainsKey("xui") && displayClaims["xui"] is object[])
            {
                object[] items = (object[])displayClaims["xui"];
                if (items.Length > 0 && items[0] is Dictionary<string, object>)
                {
                    userHash = GetString((Dictionary<string, object>)items[0], "uhs");
                    xuid = GetString((Dictionary<string, object>)items[0], "xid");
                }
            }
            if (xstsToken.Length == 0 || userHash.Length == 0) throw ResponseError("Xbox Live не вернул данные для входа в Minecraft.", authorization);

            var minecraftRequest = new Dictionary<string, object>();
            // With a user hash "123" and an XSTS token "abc", the identity token is "XBL3.0
            // x=123;abc".
            minecraftRequest.Add("identityToken", "XBL3.0 x=" + userHash + ";" + xstsToken);
            Dictionary<string, object> minecraftAuth = await PostJsonAsync(MinecraftLoginEndpoint, minecraftRequest);
            string minecraftToken = GetString(minecraftAuth, "access_token");
            if (minecraftToken.Length == 0) throw ResponseError("Служба Minecraft не приняла токен Xbox.", minecraftAuth);

            Dictionary<string, object> entitlements = await GetJsonAsync("https://api.minecraftservices.com/entitlements/mcstore", minecraftToken);
            bool owns = false;
            // An absent or non-array "items" leaves owns false, which is reported as no ownership.
            object[] items2 = entitlements.ContainsKey("items") ? entitlements["items"] as object[] : null;
            if (items2 != null)
            {
                foreach (object raw in items2)
                {
                    // A non-dictionary item becomes null. GetString returns "" for a null source,
                    // so such items are skipped.
                    Dictionary<string, object> item = raw as Dictionary<string, object>;
                    string name = GetString(item, "name");
                    // The match is exact and case-sensitive. Either name alone counts as
                    // ownership.
                    if (name == "product_minecraft" || name == "game_minecraft") { owns = true; break; }
                }
            }
            if (!owns) throw new InvalidOperationException("Этот Microsoft-аккаунт не имеет подтверждённого доступа к Minecraft Java Edition. Проверь покупку или подписку Game Pass.");

            Dictionary<string, object> profile = await GetJsonAsync(MinecraftProfileEndpoint, minecraftToken);
            string uuid = GetString(profile, "id");
            string playerName = GetString(profile, "name");
            if (uuid.Length == 0 || playerName.Length == 0) throw new InvalidOperationException("У аккаунта нет доступного профиля Minecraft Java Edition. Проверь право владения игрой и завершение настройки Xbox-профиля.");

            var account = new MicrosoftAccount();
            account.PlayerName = playerName;
            account.Uuid = uuid;
            account.XboxUserId = xuid;
            // This is the Microsoft refresh token. RefreshAsync later sends it back to the
            // Microsoft token endpoint.
            account.RefreshToken = refreshToken;
            account.MinecraftAccessToken = minecraftToken;
            return account;
        }

        private static async Task<Dictionary<string, object>> PostFormAsync(string url, NameValueCollection body)
        {
            using (var client = NewClient())
            {
                try
                {
                    // UploadValuesTaskAsync sends the collection as an
                    // application/x-www-form-urlencoded body.
                    byte[] raw = await client.UploadValuesTaskAsync(url, "POST", body);
                    return Parse(Encoding.UTF8.GetString(raw));
                }
                catch (WebException ex)
                {
                    // An HTTP error with a JSON body is returned as a normal result. The caller
                    // must check its "error" field.
                    return ReadErrorResponse(ex);
                }
            }
        }

        private static async Task<Dictionary<string, object>> PostJsonAsync(string url, Dictionary<string, object> body)
        {
            using (var client = NewClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // The Xbox contract header is also sent on the Minecraft login request, because
                // both use this helper.
                client.Headers["x-xbl-contract-version"] = "1";
                try
                {
                    string text = await client.UploadStringTaskAsync(url, "POST", Json.Serialize(body));
                    return Parse(text);
                }
                catch (WebException ex)
                {
                    return ReadErrorResponse(ex);
                }
            }
        }

        private static async Task<Dictionary<string, object>> GetJsonAsync(string url, string accessToken)
        {
            using (var client = NewClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
                try
                {
                    string text = await client.DownloadStringTaskAsync(url);
                    return Parse(text);
                }
                catch (WebException ex)
                {
                    return ReadErrorResponse(ex);
                }
            }
        }

        /// <summary>
        /// Each request gets a new client, which the calling helper disposes in its using block.
        /// </summary>
        private static WebClient NewClient()
        {
            var client = new WebClient();
            client.Headers[HttpRequestHeader.UserAgent] = "FendaNix/1.0";
            return client;
        }

        private static Dictionary<string, object> ReadErrorResponse(WebException ex)
        {
            // A WebException without a response, such as a name-resolution or connection failure,
            // cannot carry an error body, so it becomes an exception right away.
            if (ex.Response == null) throw new InvalidOperationException("Не удалось связаться со службой авторизации: " + ex.Message, ex);
            using (var stream = ex.Response.GetResponseStream())
            using (var reader = new System.IO.StreamReader(stream))
            {
                string text = reader.ReadToEnd();
                Dictionary<string, object> response = Parse(text);
                // A non-empty JSON body becomes the caller's result. An empty or non-JSON body
                // raises an error with the numeric status instead, for example "HTTP 503".
                if (response.Count > 0) return response;
                throw new InvalidOperationException("Служба авторизации вернула HTTP " + (int)((HttpWebResponse)ex.Response).StatusCode + ".", ex);
            }
        }

        private static Dictionary<string, object> Parse(string text)
        {
            // Any deserialization failure or null result gives an empty dictionary, so callers see
            // missing fields rather than exceptions. DeserializeObject gives arrays as object[] under
            // Mono too, where Deserialize<Dictionary> gives ArrayList.
            try { return Json.DeserializeObject(text) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        private static Dictionary<string, object> GetObject(Dictionary<string, object> source, string key)
        {
            object value;
            // Returns an empty dictionary when the source is null, the key is missing, or the
            // value is not an object, so the caller can call ContainsKey without a null check.
            return source != null && source.TryGetValue(key, out value) ? (value as Dictionary<string, object>) ?? new Dictionary<string, object>() : new Dictionary<string, object>();
        }

        private static string GetString(Dictionary<string, object> source, string key)
        {
            object value;
            // Convert.ToString turns numbers into text, so a JSON interval of 5 reads as "5", and
            // GetInt parses it back.
            return source != null && source.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }

        private static int GetInt(Dictionary<string, object> source, string key, int fallback)
        {
            int value;
            // Anything that does not parse, including an empty string from a missing key, gives
            // the fallback.
            return int.TryParse(GetString(source, key), out value) ? value : fallback;
        }

        private static void ValidateClientId(string clientId)
        {
            Guid parsed;
            // The ID must be a GUID after trimming. A null ID is treated as empty and fails the
            // same way.
            if (!Guid.TryParse((clientId ?? "").Trim(), out parsed)) throw new InvalidOperationException("Укажи Microsoft OAuth Client ID в разделе «Аккаунт».");
        }

        private static InvalidOperationException ResponseError(string prefix, Dictionary<string, object> response)
        {
            // OAuth errors take priority. {"error":"expired_token","error_description":"x"} gives
            // the prefix followed by " expired_token: x". Xbox "Message" is used only when
            // error_description is missing.
            string error = GetString(response, "error");
            if (error.Length > 0)
            {
                string description = GetString(response, "error_description");
                if (description.Length == 0) description = GetString(response, "Message");
                return new InvalidOperationException(prefix + " " + error + (description.Length > 0 ? ": " + description : ""));
            }
            // XErr is compared as text, so a numeric JSON value still matches through GetString.
            // These three values get their own messages without the prefix.
            string xerr = GetString(response, "XErr");
            if (xerr == "2148916233") return new InvalidOperationException("У Microsoft-аккаунта ещё нет Xbox-профиля. Создай его на xbox.com и повтори вход.");
            if (xerr == "2148916235") return new InvalidOperationException("Xbox Live недоступен для региона этого аккаунта.");
            if (xerr == "2148916238") return new InvalidOperationException("Для детского аккаунта требуется завершить семейную настройку Xbox.");
            // When nothing else matched, the Minecraft-style errorMessage is tried, then Message.
            // If both are empty, only the prefix is left.
            string message = GetString(response, "errorMessage");
            if (message.Length == 0) message = GetString(response, "Message");
            return new InvalidOperationException(prefix + (message.Length > 0 ? " " + message : ""));
        }
    }
}
