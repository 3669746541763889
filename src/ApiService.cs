/*
 * Wraps the service's REST endpoints as static async calls that hand back null, false or a bare
 * status instead of throwing. Each call takes a client from HttpClientFactory.Get and usually sets
 * a Bearer token, either passed in or read from SessionManager.Instance.authController. It then
 * sends to one of the relative path constants and logs the status. On a success code it
 * deserializes the JSON body with Newtonsoft. Failures listed in ExceptionFilter are swallowed
 * quietly, and any other exception goes to Sentry and is swallowed too. The one escape is
 * GetSessionStatus, where a 401 surfaces as FreedomUnauthorizedException.
 */
using FenreNix.Models;
using FenreNix.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sentry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;

namespace FenreNix
{
    public static class ApiService
    {
        /// <summary>
        /// These paths are relative, so each request resolves against the base address of the
        /// client that HttpClientFactory.Get returns. Trailing slashes differ between paths and are
        /// sent exactly as written.
        /// </summary>
        const string FreedomStatusPath = "api/v1/device/status/";
        const string FreedomInfoPath = "api/v1/device/info/";
        const string FreedomAppUpdatePath = "app_device_pairs/";
        const string FreedomAuthLoginPath = "auth/oauth/token";
        const string FreedomBlocklistInfoPath = "api/v1/filters/lists/";
        const string FreedomDeviceInfoPath = "api/v1/devices/";
        const string FreedomStartSessionPath = "api/v1/schedules";
        const string FreedomSessionExchangePath = "session/exchange";
        const string FreedomProfilePath = "api/v1/preferences";
        const string FreedomFeatureFlagPath = "api/v1/feature_flags/";

        /// <summary>
        /// Trades a session token and hash for a SessionExchangeResponse without any Authorization
        /// header. Every query value is escaped, so a device name like "My PC" goes out as My%20PC.
        /// This call has no ExceptionFilter catch, so even routine network errors are logged, sent
        /// to Sentry and turned into null.
        /// </summary>
        public static async Task<SessionExchangeResponse> SessionExchange(string sessionToken, string hash)
        {
            try
            {
                Serilog.Log.Information("Posting Session Exchange");
                string oemName = ManagementHelper.GetDeviceOemName();
                HttpResponseMessage response = await HttpClientFactory.Get().PostAsync($"{FreedomSessionExchangePath}?session_token={Uri.EscapeDataString(sessionToken)}&hash={Uri.EscapeDataString(hash)}&os=windows&device_name={Uri.EscapeDataString(oemName)}", null);
                string content = await response.Content.ReadAsStringAsync();
                Serilog.Log.Information("Info status code:" + response.StatusCode);
                // The body is logged only on failure; on success it is kept out of the log.
                if(!response.IsSuccessStatusCode) 
                {
                    Serilog.Log.Information("Info content: " + content);
                    return null;
                }

                Serilog.Log.Information("Successful response, skipping content.");

                return JsonConvert.DeserializeObject<SessionExchangeResponse>(content);
            }
            catch(Exception e)
            {
                // A TaskCanceledException is treated as the HTTP timeout and gets its own message,
                // so timeouts can be told apart in the log.
                string errMsg = e is TaskCanceledException ? "SessionExchange timed out (request exceeded HTTP timeout)" : "Error when Posting Session Exchange";
                Serilog.Log.Error(e, errMsg);
                SentrySdk.CaptureException(e);
            }
            return null;
        }

        /// <summary>
        /// Lists the account's devices using the stored access token. A non-success code and any
        /// caught exception both give null, so callers cannot tell a rejected request from a
        /// network failure.
        /// </summary>
        public static async Task<DeviceSelectionViewModel.DeviceList> GetDeviceList()
        {
            try
            {
                Serilog.Log.Debug("Getting Device Info");

                var httpClient = HttpClientFactory.Get();
                // The token goes into the client's default headers rather than onto this request,
                // so it stays on that client instance for the requests it sends afterwards.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", SessionManager.Instance.authController.OAuthAccessToken);
                
                HttpResponseMessage response = await httpClient.GetAsync(FreedomDeviceInfoPath);
                string content = await response.Content.ReadAsStringAsync();
                Serilog.Log.Debug("Info status code:" + response.StatusCode);
                Serilog.Log.Debug("Info content: " + content);
                return response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<DeviceSelectionViewModel.DeviceList>(content) : null;
            }
            catch (Exception ex) when (ExceptionFilter(ex))
            {
                // No-Op.
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }

            return null;
        }

        /// <summary>
        /// Follows the same flow as GetDeviceList against the info path, but with a token supplied
        /// by the caller.
        /// </summary>
        public static async Task<DeviceInfo> GetDeviceInfo(string oAuthToken)
        {
            try
            {
                Serilog.Log.Debug("Getting User Info");

                var httpClient = HttpClientFactory.Get();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oAuthToken);
                
                HttpResponseMessage response = await httpClient.GetAsync(FreedomInfoPath);
                string content = await response.Content.ReadAsStringAsync();
                Serilog.Log.Debug("Info status code:" + response.StatusCode);
                Serilog.Log.Debug("Info content: " + content);
                return response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<DeviceInfo>(content) : null;
            }
            catch (Exception ex) when (ExceptionFilter(ex))
            {
                // No-Op.
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }

            return null;
        }

        /// <summary>
        /// Polls the status endpoint. A 401 becomes FreedomUnauthorizedException, which is not in
        /// the filter's list, so it skips the filtered catch and is rethrown. Other non-success
        /// codes and filtered failures give null.
        /// </summary>
        public static async Task<SessionStatus> GetSessionStatus(string oAuthToken, IDictionary<string, object> messageInfo)
        {
            try
            {
                Serilog.Log.Debug("Polling server");

                // The poll time is stamped before the request, so it records attempts, including
                // ones that later fail.
                Properties.Settings.Default.LastSessionPoll = DateTime.Now;

                var httpClient = HttpClientFactory.Get();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oAuthToken);

                // We need to send the device's UUID to the server in order to allow calls (and subsequent updates) to the 
                // correct record in the API when there are multiple devices registered to a single account.
                StringContent stringContent = null;
                if (messageInfo != null)
                {
                    stringContent = ModelToJson(messageInfo);
                }

                var localFilters = new List<string>();
                // Filter names come from the files in lib\Blocking\Filters beside the running
                // assembly; a missing folder leaves the list empty.
                var filtersDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "lib\\Blocking\\Filters");

                if (Directory.Exists(filtersDir))
                {
                    localFilters = Directory.GetFiles(filtersDir)
                        .Select(it => Path.GetFileNameWithoutExtension(it))
                        .ToList();
                }

                // Names are joined unescaped: files a.txt and b.json send ?local_filters=a,b, and
                // no files send ?local_filters= with nothing after it.
                HttpResponseMessage response = await httpClient.PostAsync(FreedomStatusPath + "?local_filters=" + string.Join(",", localFilters), stringContent);
                string responseContent = await response.Content.ReadAsStringAsync();
                Serilog.Log.Debug("Poll status code:" + response.StatusCode);
                Serilog.Log.Debug("Poll content: " + responseContent);
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Deactivated Account
                    throw new FreedomUnauthorizedException();
                }
                else if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                else
                {
                    var sessionStatus = JsonConvert.DeserializeObject<SessionStatus>(responseContent);

                    // Sync isSessionActive otherwise the session end message will be blocked by the singleton
                    Properties.Settings.Default.IsSessionActive = sessionStatus.Duration > 0;

                    return sessionStatus;
                }
            }
            catch (Exception ex) when (ExceptionFilter(ex))
            {
                // No-Op.
            }
            catch (FreedomUnauthorizedException)
            {
                // This catch must stay above the general catch below, which would otherwise
                // swallow the exception and return null.
                throw;
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }

            return null;
        }

        /// <summary>
        /// Posts an app/device pairing as JSON and only logs the status code; the caller gets no
        /// sign of success or failure.
        /// </summary>
        public static async Task AppUpdate(AppUpdate appUpdate)
        {
            try
            {
                Serilog.Log.Debug("App update");

                var httpClient = HttpClientFactory.Get();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", SessionManager.Instance.authController.OAuthAccessToken);

                var stringContent = ModelToJson(appUpdate);
                HttpResponseMessage response = await httpClient.PostAsync(FreedomAppUpdatePath, stringContent);
                Serilog.Log.Debug($"Add app response: {response.StatusCode}");
            }
            catch(Exception ex) when (ExceptionFilter(ex))
            {
                // No-Op.
            }
            catch(Exception e)
            {
                SentrySdk.CaptureException(e);
            }
        }

        /// <summary>
        /// Removes one app's pairing for this device. The app name is escaped into the path, so "My
        /// App" on device 42 becomes app_device_pairs/app/My%20App/device/42. The device ID is
        /// inserted as is.
        /// </summary>
        public static async Task AppDelete(string app)
        {
            try
            {
                Serilog.Log.Debug("App delete");

                var httpClient = HttpClientFactory.Get();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", SessionManager.Instance.authController.OAuthAccessToken);

                var escape = Uri.EscapeDataString(app);
                var url = $"{FreedomAppUpdatePath}app/{escape}/device/{SessionManager.Instance.DeviceID}";
                HttpResponseMessage response = await httpClient.DeleteAsync(url);
                Serilog.Log.Debug($"Delete app response: {response.StatusCode}");
            }
            catch (Exception ex) when (ExceptionFilter(ex))
            {
                // No-Op.
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }
        }

        /// <summary>
        /// Sends credentials to the token endpoint without a Bearer header. The result always
        /// carries the HTTP status, and it carries a Token only for a success code; AuthController
        /// switches on that status.
        /// </summary>
        public static async Task<LoginResponse> Login(LoginRequest login)
        {
            try
            {
                Serilog.Log.Debug("Login");

                var stringContent = ModelToJson(login);
                HttpResponseMessage response = await HttpClientFactory.Get().PostAsync(FreedomAuthLoginPath, stringContent);
                string responseContent = await response.Content.ReadAsStringAsync();
                Serilog.Log.Debug("Status code: " + response.StatusCode);
                if (!response.IsSuccessStatusCode)
                {
                    Serilog.Log.Debug("Content: " + responseContent);
                }

                var model = new LoginResponse()
                {
                    StatusCode = response.StatusCode
                };

                if (response.IsSuccessStatusCode)
                {
                    model.Token = JsonConvert.DeserializeObject<OAuthToken>(responseContent);
                }

                return model;
            }
            catch (Exception ex) when (ExceptionFilter(ex))
            {
                // No-Op.
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }

            // Status 0 marks a request that produced no response, whether the failure was filtered
            // or reported to Sentry.
            return new LoginResponse() { StatusCode = 0 };
        }

        public static async Task<BlocklistSelectionViewModel.BlocklistList> GetBlocklist()
        {
            try
            {
                Serilog.Log.Debug("Getting Blocklist Info");

                var httpClient = HttpClientFactory.Get();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", SessionManager.Instance.authController.OAuthAccessToken);

                HttpResponseMessage response = await httpClient.GetAsync(FreedomBlocklistInfoPath);
                string content = await response.Content.ReadAsStringAsync();
                Serilog.Log.Debug("Info status code:" + response.StatusCode);
                Serilog.Log.Debug("Info content: " + content);
                return response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<BlocklistSelectionViewModel.BlocklistList>(content) : null;
            }
            catch (Exception ex) when (ExceptionFilter(ex))
            {
                // No-Op.
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }

            return null;
        }

        /// <summary>
        /// Creates a schedule from the request model. It sets no Authorization header itself, so
        /// only the default headers the returned client already holds go out. The result is simply
        /// whether the code was a success.
        /// </summary>
        public static async Task<bool> StartSession(StartSessionRequest startSessionRequest)
        {
            try
            {
                Serilog.Log.Debug("Start session");

                var stringContent = ModelToJson(startSessionRequest);
                HttpResponseMessage response = await HttpClientFactory.Get().PostAsync(FreedomStartSessionPath, stringContent);
                string responseContent = await response.Content.ReadAsStringAsync();
                Serilog.Log.Debug("Status code: " + response.StatusCode);
                Serilog.Log.Debug("Content: " + responseContent);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (ExceptionFilter(ex))
            {
                // No-Op.
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }

            return false;
        }

        public static async Task<ProfileResponse> Profile()
        {
            try
            {
                Serilog.Log.Debug("Profile");

                var httpClient = HttpClientFactory.Get();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", SessionManager.Instance.authController.OAuthAccessToken);

                HttpResponseMessage response = await httpClient.GetAsync(FreedomProfilePath);
                string content = await response.Content.ReadAsStringAsync();
                Serilog.Log.Debug("Profile status code:" + response.StatusCode);
                Serilog.Log.Debug("Profile content: " + content);
                return response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<ProfileResponse>(content) : null;
            }
            catch (Exception ex) when (ExceptionFilter(ex))
            {
                // No-Op.
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }

            return null;
        }

        /// <summary>
        /// These are fallback keys, tried in this order when the flag's own name is absent from a
        /// JSON object response.
        /// </summary>
        private static readonly string[] FeatureFlagKeys = new[] { "enabled", "value", "active" };

        /// <summary>
        /// Fetches one flag by its escaped name and reduces the answer to true, false or null,
        /// where null means unknown. Malformed JSON makes JToken.Parse throw a JsonReaderException,
        /// which the filter absorbs into null.
        /// </summary>
        public static async Task<bool?> GetFeatureFlag(string name, string oAuthToken)
        {
            try
            {
                Serilog.Log.Debug("Getting feature flag " + name);

                var httpClient = HttpClientFactory.Get();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oAuthToken);

                HttpResponseMessage response = await httpClient.GetAsync(FreedomFeatureFlagPath + Uri.EscapeDataString(name));
                string content = await response.Content.ReadAsStringAsync();
                Serilog.Log.Debug("Feature flag status code:" + response.StatusCode);
                Serilog.Log.Debug("Feature flag content: " + content);

                return response.IsSuccessStatusCode ? ParseFeatureFlag(content, name) : (bool?)null;
            }
            catch (Exception ex) when (ExceptionFilter(ex))
            {
                // No-Op.
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }

            return null;
        }

        private static bool? ParseFeatureFlag(string responseContent, string name)
        {
            // An empty or whitespace-only body counts as unknown, not false.
            if (string.IsNullOrWhiteSpace(responseContent))
            {
                return null;
            }

            var token = JToken.Parse(responseContent);
            var feature = token as JObject;
            // A bare value such as true, 1 or "false" is taken as the flag itself.
            if (feature == null)
            {
                return ToBoolean(token);
            }

            // The loop fills value only when the name lookup missed, and it stops at the first key
            // present. For name beta_update and body {"Enabled": 1}, "enabled" matches ignoring
            // case and 1 becomes true. A key holding JSON null still counts as found, so the
            // search stops and the result is null.
            var value = feature.GetValue(name, StringComparison.OrdinalIgnoreCase);
            foreach (var key in FeatureFlagKeys)
            {
                if (value != null)
                {
                    break;
                }

                value = feature.GetValue(key, StringComparison.OrdinalIgnoreCase);
            }

            return ToBoolean(value);
        }

        /// <summary>
        /// Only booleans, integers and strings convert. Any nonzero integer is true, so 2 is true
        /// and 0 is false. Strings go through bool.TryParse, so "True" parses but "1" or "yes" give
        /// null, as do floats, objects and arrays.
        /// </summary>
        private static bool? ToBoolean(JToken token)
        {
            if (token == null)
            {
                return null;
            }

            switch (token.Type)
            {
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Integer:
                    return token.Value<long>() != 0;
                case JTokenType.String:
                    bool parsed;
                    return bool.TryParse(token.Value<string>(), out parsed) ? parsed : (bool?)null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// These are treated as routine network, TLS or JSON failures, which callers swallow
        /// without logging or Sentry. Matching uses is, so subclasses of these types match as well.
        /// </summary>
        private static bool ExceptionFilter(Exception ex)
        {
            return ex is HttpRequestException
                || ex is TaskCanceledException
                || ex is AuthenticationException
                || ex is JsonReaderException
                || ex is JsonSerializationException
                || ex is SocketException
                || ex is WebException;
        }

        /// <summary>
        /// Serializes with Newtonsoft's default settings and sends the result as UTF-8 with an
        /// application/json content type.
        /// </summary>
        private static StringContent ModelToJson(object model)
        {
            return new StringContent(JsonConvert.SerializeObject(model), Encoding.UTF8, "application/json");
        }
    }

    /// <summary>
    /// Thrown by GetSessionStatus on a 401; it is the only exception type that method lets reach
    /// its caller.
    /// </summary>
    public class FreedomUnauthorizedException : Exception
    {
        public FreedomUnauthorizedException() : base() { }
    }
}
