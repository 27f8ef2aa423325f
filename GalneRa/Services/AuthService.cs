/*
 * Wraps one shared HttpClient that gets a bearer token from the identity endpoint and attaches it
 * to later calls. LoginAsync posts form credentials, stores the token and its expiry in AppConfig,
 * and sets the client's Authorization header. GetAsync and PostAsync first call
 * EnsureTokenValidAsync, which logs in again with the caller's credentials when the stored token
 * is empty or past its expiry. They then build the target URL and return the response body as a
 * result or an error. PostAsyncS posts a JSON device body to the given URL with whatever header
 * the client already holds.
 */
namespace GalneRa.Services
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;

    public class AuthService
    {
        /// <summary>
        /// Created once in the constructor and reused for every request, so its default
        /// Authorization header is the shared state that login updates.
        /// </summary>
        private readonly HttpClient _httpClient;
        private static AuthService _instance;
        public string Token => AppConfig.Token;
        public static AuthService Instance => _instance ??= new AuthService();
        /// <summary>
        /// Private, so instances come only through Instance; the timeout comes from AppConfig, and
        /// a token already held in AppConfig is attached before any login.
        /// </summary>
        private AuthService()
        {
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(AppConfig.TimeoutSeconds) };
            if (!string.IsNullOrEmpty(Token))
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }

        public async Task<(bool success, string token, string errorMessage)> LoginAsync(string loginName, string password)
        {
            // 认证服务器地址
            string authServerUrl = $"{AppConfig.WebApiHost}/UserIdentity_v1/connect/token";

            var formContent = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("client_id", AppConfig.ClientId),
                new KeyValuePair<string, string>("client_secret", AppConfig.ClientSecret),
                new KeyValuePair<string, string>("grant_type", AppConfig.GrantType),
                new KeyValuePair<string, string>("scopes", AppConfig.Scopes),
                new KeyValuePair<string, string>("login_name", loginName),
                new KeyValuePair<string, string>("password", password)
            });

            var response = await _httpClient.PostAsync(authServerUrl, formContent);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // Parse runs only on success statuses, and a success body that is not JSON throws
                // from here.
                var json = JObject.Parse(responseContent);
                // 根据认证服务器返回的字段名调整（可能是 access_token 或 token）
                string token = json["access_token"]?.ToString() ?? json["token"]?.ToString();
                // Falls back to 3600 seconds when expires_in is absent.
                int expiresIn = json["expires_in"]?.ToObject<int>() ?? 3600;
                if (!string.IsNullOrEmpty(token))
                {
                    AppConfig.Token = token;
                    // Expiry is set 60 seconds early, so with expires_in 3600 the token counts as
                    // expired after 3540 seconds and EnsureTokenValidAsync logs in again before
                    // the server would reject it.
                    AppConfig.TokenExpiry = DateTime.UtcNow.AddSeconds(expiresIn - 60);
                    _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                // Success is reported for any success status even when neither field held a token;
                // in that case AppConfig and the header keep their old values.
                return (true, token, null);
            }
            else
            {
                string error = null;
                // An error body that is not JSON is returned raw, while a JSON body with neither
                // field yields a null message.
                try
                {
                    var err = JObject.Parse(responseContent);
                    error = err["error_description"]?.ToString() ?? err["error"]?.ToString();
                }
                catch { error = responseContent; }
                return (false, null, error);
            }
        }

        /// <summary>
        /// Throws instead of returning a tuple, so a failed relogin surfaces as an exception from
        /// GetAsync and PostAsync.
        /// </summary>
        private async Task EnsureTokenValidAsync(string loginName, string password)
        {
            if (string.IsNullOrEmpty(Token) || DateTime.UtcNow >= AppConfig.TokenExpiry)
            {
                var (success, _, error) = await LoginAsync(loginName, password);
                if (!success) throw new Exception("Token 刷新失败: " + error);
            }
        }

        public async Task<(bool success, string result, string errorMessage)> GetAsync(string path, string loginName, string password)
        {
            await EnsureTokenValidAsync(loginName, password);
            string url = path.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? path
                : AppConfig.WebBApiHost.TrimEnd('/') + "/" + path.TrimStart('/');
            var response = await _httpClient.GetAsync(url);
            var content = await response.Content.ReadAsStringAsync();
            // On a failure status the raw body comes back as errorMessage and result is null.
            if (response.IsSuccessStatusCode)
                return (true, content, null);
            else
                return (false, null, content);
        }
        /// <summary>
        /// Does not check token expiry, and urlpath goes to PostAsync unchanged, so it must be
        /// absolute because the client has no BaseAddress.
        /// </summary>
        public async Task<(bool success, string result, string errorMessage)> PostAsyncS(string urlpath, string oemDeviceId, string pwd)
        {
            // A numeric device id goes as a number in msgId, any other id as a string.
            var str = new JObject
            {
                ["msgId"] = System.Numerics.BigInteger.TryParse(oemDeviceId, out var msgId) ? new JValue(msgId) : new JValue(oemDeviceId),
                ["deviceId"] = oemDeviceId ?? "",
                ["password"] = pwd ?? ""
            }.ToString(Newtonsoft.Json.Formatting.None);
            // Sent as compact UTF-8 JSON, with deviceId and password becoming empty strings when
            // null.
            var content = new StringContent(str, System.Text.Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(urlpath, content);
            var responseContent = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
                return (true, responseContent, null);
            else
                return (false, null, responseContent);
        }
        /// <summary>
        /// Takes caller-built content such as JSON or form data and shares GetAsync's token check,
        /// URL rules and result shape.
        /// </summary>
        public async Task<(bool success, string result, string errorMessage)> PostAsync(string path, HttpContent contentBody, string loginName, string password)
        {
            await EnsureTokenValidAsync(loginName, password);
            string url = path.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? path
                : AppConfig.WebBApiHost.TrimEnd('/') + "/" + path.TrimStart('/');
            var response = await _httpClient.PostAsync(url, contentBody);
            var responseContent = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
                return (true, responseContent, null);
            else
                return (false, null, responseContent);
        }
    }
}
