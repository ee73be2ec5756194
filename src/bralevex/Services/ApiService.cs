/*
 * Talks to the alarm service's HTTP API for login, sign-up, logout, the current-user query and the
 * update check. Login and sign-up post credentials together with a device id from the TokenStore,
 * then save the returned access/refresh token pair back into that store. Authenticated calls go
 * through SendWithAuthRetryAsync. It reads the bearer token from the store on every send, and on a
 * 401 it runs TryRefreshAsync under a one-slot lock before resending a freshly built request. The
 * TokenStore is the only shared state, so every method sees tokens saved by any other.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace bralevex.Services
{
    /// <summary>
    /// One instance owns one HttpClient for its lifetime; the refresh lock is per instance, so it
    /// only serializes refreshes made through this object.
    /// </summary>
    public sealed class ApiService
    {
        /// <summary>
        /// Base address is fixed in the constructor; every request path here is relative and
        /// resolves against it.
        /// </summary>
        private readonly HttpClient _http;
        private readonly TokenStore _tokenStore;
        private const string BaseUrl = "https://api.alarm-service.example";
        // When set, this environment variable points the client at another server (such as the stub).
        public const string BaseUrlVariable = "BRALEVEX_API_BASE_URL";
        /// <summary>
        /// Count of one lets a single refresh run at a time; other callers hit by the same 401 wait
        /// here and then find the new token already saved.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new(1, 1);

        public ApiService(TokenStore tokenStore)
        {
            _tokenStore = tokenStore;
            _http = new HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable(BaseUrlVariable) ?? BaseUrl)
            };

            // Cleared before adding so that JSON is the only Accept type sent on every request.
            _http.DefaultRequestHeaders.Accept.Clear();
            _http.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Any non-success status throws from EnsureSuccessStatusCode, and a body that deserializes
        /// to null throws, so nothing is saved unless a token came back.
        /// </summary>
        public async Task<AuthTokenResult> LoginAsync(string usernameOrEmail, string password, string? deviceName = null)
        {
            // The device id is fetched or created before the call so the id the server sees is the
            // one stored locally.
            var deviceId = await _tokenStore.GetOrCreateDeviceIdAsync();

            var body = new
            {
                usernameOrEmail,
                password,
                deviceId,
                deviceName = deviceName ?? Environment.MachineName
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, "/api/auth/login")
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };

            var resp = await _http.SendAsync(req);
            resp.EnsureSuccessStatusCode();

            var json = await resp.Content.ReadAsStringAsync();
            var token = JsonSerializer.Deserialize<AuthTokenResult>(json, _jsonOpts) ?? throw new Exception("로그인 응답 파싱 실패");

            // ToUniversalTime treats a DateTime of unspecified kind as local time. A device id
            // from the server wins; a blank one keeps the local id.
            await _tokenStore.SaveAsync(new TokenStore.TokenState
            {
                AccessToken = token.AccessToken,
                AccessExpireAtUtc = token.AccessExpireAt.ToUniversalTime(),
                RefreshToken = token.RefreshToken,
                RefreshExpireAtUtc = token.RefreshExpireAt.ToUniversalTime(),
                DeviceId = string.IsNullOrWhiteSpace(token.DeviceId) ? deviceId : token.DeviceId
            });

            return token;
        }

        // 간편회원가입 후 즉시 로그인
        public async Task<AuthTokenResult> RegisterEasyAsync(string username, string password, string? deviceName = null)
        {
            var deviceId = await _tokenStore.GetOrCreateDeviceIdAsync();

            var body = new
            {
                username,
                password,
                deviceId,
                deviceName = deviceName ?? Environment.MachineName
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, "/api/auth/register")
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };

            // Unlike LoginAsync there is no EnsureSuccessStatusCode; the status is branched on
            // below so the server's error text can be kept.
            var resp = await _http.SendAsync(req);

            // 회원가입 성공 시 토큰을 내려주는 형태를 가정
            if (resp.IsSuccessStatusCode)
            {
                var json = await resp.Content.ReadAsStringAsync();
                // Returns null instead of throwing, so a success body that is not token JSON falls
                // through to the login call below.
                var token = TryDeserializeToken(json);
                if (token != null && !string.IsNullOrWhiteSpace(token.AccessToken))
                {
                    await _tokenStore.SaveAsync(new TokenStore.TokenState
                    {
                        AccessToken = token.AccessToken,
                        AccessExpireAtUtc = token.AccessExpireAt.ToUniversalTime(),
                        RefreshToken = token.RefreshToken,
                        RefreshExpireAtUtc = token.RefreshExpireAt.ToUniversalTime(),
                        DeviceId = string.IsNullOrWhiteSpace(token.DeviceId) ? deviceId : token.DeviceId
                    });
                    return token;
                }

                // 토큰을 안 내려주는 구현이면 로그인 호출로 받는다
                return await LoginAsync(username, password, deviceName);
            }

            // 실패 시 서버 메시지를 그대로 실어주자
            var err = await SafeReadAsync(resp);
            // An empty error body falls back to a message carrying the numeric status code, for
            // example 409.
            throw new Exception(string.IsNullOrWhiteSpace(err) ? $"회원가입 실패 ({(int)resp.StatusCode})" : err);
        }

        /// <summary>
        /// Local tokens are cleared on every path. The server is only contacted when a refresh
        /// token exists, and its reply status is not checked.
        /// </summary>
        public async Task LogoutAsync()
        {
            var state = await _tokenStore.LoadAsync();
            if (state == null || string.IsNullOrWhiteSpace(state.RefreshToken))
            {
                await _tokenStore.ClearAsync();
                return;
            }

            // 서버에 revoke 요청(실패해도 로컬에서는 정리)
            using var req = new HttpRequestMessage(HttpMethod.Post, "/api/auth/logout")
            {
                Content = new StringContent(JsonSerializer.Serialize(new { refreshToken = state.RefreshToken }), Encoding.UTF8, "application/json")
            };

            try
            {
                // Exceptions from the send are swallowed so the local clear below still runs when
                // the server is unreachable.
                await _http.SendAsync(req);
            }
            catch { }

            await _tokenStore.ClearAsync();
        }

        /// <summary>
        /// Returns null for any non-success status, including a 401 that is still there after a
        /// refresh attempt.
        /// </summary>
        public async Task<MeResult?> MeAsync()
        {
            // A factory is passed because a sent HttpRequestMessage cannot be sent again; the
            // retry builds a new one.
            using var resp = await SendWithAuthRetryAsync(() => new HttpRequestMessage(HttpMethod.Get, "/api/auth/me"));

            if (!resp.IsSuccessStatusCode) return null;

            var json = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<MeResult>(json, _jsonOpts);
        }

        public sealed class UpdateCheckResult
        {
            public bool UpdateRequired { get; set; }
            public bool Mandatory { get; set; }
            public string LatestVersion { get; set; } = "";
            public string CurrentVersion { get; set; } = "";
            public string DownloadUrl { get; set; } = "";
            public string Notes { get; set; } = "";
        }

        /// <summary>
        /// Shape of the login, register and refresh responses, matched to JSON field names
        /// case-insensitively.
        /// </summary>
        public sealed class AuthTokenResult
        {
            public string AccessToken { get; set; } = "";
            public DateTime AccessExpireAt { get; set; }
            public string RefreshToken { get; set; } = "";
            public DateTime RefreshExpireAt { get; set; }
            public string DeviceId { get; set; } = "";
        }

        public sealed class MeResult
        {
            public string? UserId { get; set; }
            public string? Username { get; set; }
            public string? Email { get; set; }
            public string? Role { get; set; }
        }

        /// <summary>
        /// Sent straight through _http, so no Authorization header is attached and no refresh is
        /// attempted.
        /// </summary>
        public async Task<UpdateCheckResult> CheckUpdateAsync(string currentVersion, string channel = "stable")
        {
            // 업데이트 API는 인증 없이 사용 가능(서버에 AllowAnonymous로 구현)
            var url = $"/api/app/check?current={Uri.EscapeDataString(currentVersion)}&channel={Uri.EscapeDataString(channel)}";

            using var resp = await _http.GetAsync(url);
            resp.EnsureSuccessStatusCode();

            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // An absent field reads as false, but a present non-boolean value (including JSON
            // null) makes GetBoolean throw.
            var updateRequired = root.TryGetProperty("updateRequired", out var ur) && ur.GetBoolean();
            var mandatory = root.TryGetProperty("mandatory", out var man) && man.GetBoolean();

            var latest = root.TryGetProperty("latestVersion", out var lv) ? (lv.GetString() ?? "") : "";
            // Falls back to the caller's version when the field is absent or null.
            var cur = root.TryGetProperty("currentVersion", out var cv) ? (cv.GetString() ?? currentVersion) : currentVersion;

            var dl = root.TryGetProperty("downloadUrl", out var d) ? (d.GetString() ?? "") : "";
            var notes = root.TryGetProperty("notes", out var n) ? (n.GetString() ?? "") : "";

            return new UpdateCheckResult
            {
                UpdateRequired = updateRequired,
                Mandatory = mandatory,
                LatestVersion = latest,
                CurrentVersion = cur,
                DownloadUrl = dl,
                Notes = notes
            };
        }


        /// <summary>
        /// Sends at most twice. The second response is returned as-is even if it is again 401, and
        /// the caller owns and disposes whatever is returned.
        /// </summary>
        private async Task<HttpResponseMessage> SendWithAuthRetryAsync(Func<HttpRequestMessage> requestFactory)
        {
            // 1차 시도
            var first = await SendOnceAsync(requestFactory);
            if (first.StatusCode != HttpStatusCode.Unauthorized)
                return first;

            // 401이면 refresh 시도
            if (!await TryRefreshAsync(first.RequestMessage?.Headers.Authorization?.Parameter))
                return first; // refresh도 실패하면 원래 401 반환

            // refresh 성공 시 재시도
            first.Dispose();
            return await SendOnceAsync(requestFactory);
        }

        /// <summary>
        /// Loads the token on each call, which is how the retry picks up a token saved by a
        /// refresh; with no stored token the request goes out without a header.
        /// </summary>
        private async Task<HttpResponseMessage> SendOnceAsync(Func<HttpRequestMessage> requestFactory)
        {
            using var req = requestFactory();

            var state = await _tokenStore.LoadAsync();
            if (state != null && !string.IsNullOrWhiteSpace(state.AccessToken))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", state.AccessToken);
            }

            return await _http.SendAsync(req);
        }

        /// <summary>
        /// Returns true when a usable access token is in the store afterwards. Every false path
        /// except missing refresh token or device id clears the store, forcing a new login.
        /// </summary>
        private async Task<bool> TryRefreshAsync(string? rejectedAccessToken)
        {
            await _refreshLock.WaitAsync();
            try
            {
                var current = await _tokenStore.LoadAsync();
                if (current == null)
                    return false;

                // 거절된 것과 다른 Access(다른 요청이 이미 갱신)가 아직 유효해 보이면 굳이 refresh 안 함
                if (current.AccessToken != rejectedAccessToken &&
                    current.AccessExpireAtUtc.HasValue &&
                    current.AccessExpireAtUtc.Value > DateTime.UtcNow.AddSeconds(15))
                {
                    return true;
                }

                if (string.IsNullOrWhiteSpace(current.RefreshToken) ||
                    string.IsNullOrWhiteSpace(current.DeviceId))
                {
                    return false;
                }

                // A missing refresh expiry is treated as not expired and the server decides.
                if (current.RefreshExpireAtUtc.HasValue &&
                    current.RefreshExpireAtUtc.Value <= DateTime.UtcNow)
                {
                    await _tokenStore.ClearAsync();
                    return false;
                }

                var body = new
                {
                    refreshToken = current.RefreshToken,
                    deviceId = current.DeviceId
                };

                using var req = new HttpRequestMessage(HttpMethod.Post, "/api/auth/refresh");
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

                // Exceptions from the send propagate to the caller; the finally below still
                // releases the lock.
                var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                {
                    await _tokenStore.ClearAsync();
                    return false;
                }

                var json = await resp.Content.ReadAsStringAsync();
                var token = JsonSerializer.Deserialize<AuthTokenResult>(json, _jsonOpts);
                // Both tokens must be present, or the stored state would be left half usable.
                if (token == null || string.IsNullOrWhiteSpace(token.AccessToken) || string.IsNullOrWhiteSpace(token.RefreshToken))
                {
                    await _tokenStore.ClearAsync();
                    return false;
                }

                await _tokenStore.SaveAsync(new TokenStore.TokenState
                {
                    AccessToken = token.AccessToken,
                    AccessExpireAtUtc = token.AccessExpireAt.ToUniversalTime(),
                    RefreshToken = token.RefreshToken,
                    RefreshExpireAtUtc = token.RefreshExpireAt.ToUniversalTime(),
                    DeviceId = string.IsNullOrWhiteSpace(token.DeviceId) ? current.DeviceId : token.DeviceId
                });

                return true;
            }
            finally
            {
                // Released on every path, including exceptions, so later refreshes are not blocked
                // forever.
                _refreshLock.Release();
            }
        }

        private static AuthTokenResult? TryDeserializeToken(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<AuthTokenResult>(json, _jsonOpts);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gives an empty string when the body cannot be read, so the error path itself does not
        /// throw.
        /// </summary>
        private static async Task<string> SafeReadAsync(HttpResponseMessage resp)
        {
            try { return await resp.Content.ReadAsStringAsync(); }
            catch { return ""; }
        }

        /// <summary>
        /// Shared by every deserialization here; case-insensitive matching maps camelCase JSON onto
        /// the PascalCase properties.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new()
        {
            PropertyNameCaseInsensitive = true
        };
    }
}
