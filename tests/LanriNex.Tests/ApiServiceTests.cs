/*
 * Exercises the client's sign-up, login, device info, session, feature-flag and browser sign-in
 * calls, and the filter list download, against the web service at the shared test URL. Each test
 * first registers a fresh random account through SignUp, so no test depends on an account left by
 * another. GetFromWebsite reaches endpoints that ApiService does not wrap by sending the bearer
 * token itself and parsing the reply as a JSON object. The session test also reads
 * Settings.Default, and the filter test writes files beside the test binaries, so these tests
 * touch process-wide state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using FenreNix;
using FenreNix.Blocking.Filters;
using FenreNix.Models;
using FenreNix.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LanriNex.Tests
{
    /// <summary>
    /// The jobs that talk to the web service, through ApiService and FiltersLoader against the
    /// stand-in.
    /// </summary>
    public class ApiServiceTests
    {
        /// <summary>
        /// Relative paths below are joined to this by plain string concatenation and start without
        /// a slash, so the value has to carry its own trailing separator.
        /// </summary>
        private readonly string url = ApiStandIn.Url;

        /// <summary>
        /// Builds a password-grant login request where Register true signs up and false logs in.
        /// Hash is derived from the email, so each account gets its own device identity, and
        /// DeviceName is the value the device-info test later reads back.
        /// </summary>
        private static Task<LoginResponse> Login(string email, string password, bool register)
        {
            return ApiService.Login(new LoginRequest
            {
                UserName = email,
                Password = password,
                Scope = "email",
                Hash = "device-" + email,
                OS = "windows",
                GrantType = "password",
                Register = register,
                DeviceName = "Test PC"
            });
        }

        private static async Task<string> SignUp()
        {
            // A GUID in "N" form (32 hex digits, no dashes) makes the address unique on every run,
            // so sign-up never meets an existing account.
            var response = await Login(Guid.NewGuid().ToString("N") + "@example.com", "secret", true);
            return response.Token.access_token;
        }

        private async Task<JObject> GetFromWebsite(HttpMethod method, string path, string token)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(method, url + path) { Content = new StringContent("") };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var response = await client.SendAsync(request);
                // The status code is not checked here; a reply whose body is not a JSON object
                // makes JObject.Parse throw and so fails the test.
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task SignUpThenLogInGivesATokenAndAWrongPasswordIsRefused()
        {
            // The same address goes through sign-up, a wrong password and a correct login in that
            // order; the refused attempt must come back as 401 with a null Token rather than
            // throw.
            var email = Guid.NewGuid().ToString("N") + "@example.com";

            var signUp = await Login(email, "secret", true);
            Assert.Equal(HttpStatusCode.OK, signUp.StatusCode);
            Assert.False(string.IsNullOrEmpty(signUp.Token.access_token));

            var wrongPassword = await Login(email, "wrong", false);
            Assert.Equal(HttpStatusCode.Unauthorized, wrongPassword.StatusCode);
            Assert.Null(wrongPassword.Token);

            var logIn = await Login(email, "secret", false);
            Assert.Equal(HttpStatusCode.OK, logIn.StatusCode);
            Assert.False(string.IsNullOrEmpty(logIn.Token.access_token));
        }

        [Fact]
        public async Task DeviceInfoNamesTheAccountAndDeviceOnlyForAGoodToken()
        {
            var token = await SignUp();

            var info = await ApiService.GetDeviceInfo(token);
            Assert.EndsWith("@example.com", info.Email);
            Assert.Equal("trial", info.AccountType);
            // Json.NET reads a JSON integer stored as object as long, which is why the id is
            // checked as long here.
            Assert.IsType<long>(info.Device["id"]);
            Assert.Equal("Test PC", info.Device["name"]);

            // An unknown token yields null instead of an exception, unlike GetSessionStatus at the
            // end of the next test.
            Assert.Null(await ApiService.GetDeviceInfo("not-a-token"));
        }

        [Fact]
        public async Task StartedSessionIsPolledWithItsTimeLeftAndSites()
        {
            var token = await SignUp();
            // Unboxing has to name the exact boxed type long before narrowing to int; a direct
            // (int) on the object would throw InvalidCastException.
            var deviceId = (int)(long)(await ApiService.GetDeviceInfo(token)).Device["id"];

            // Before any session starts, the status reports zero time left and IsSessionActive
            // stays false, which relies on the account being brand new.
            Assert.Equal(0, (await ApiService.GetSessionStatus(token, null)).Duration);
            Assert.False(Settings.Default.IsSessionActive);

            // The lists are read into BlocklistList, whose filter_lists holds name and id pairs;
            // Single fails if News is missing or appears twice.
            var lists = (await GetFromWebsite(HttpMethod.Get, "api/v1/filters/lists/", token))
                .ToObject<BlocklistSelectionViewModel.BlocklistList>().filter_lists;
            var news = lists.Single(it => it.name == "News").id;
            // Duration is in seconds, so 10 * 60 asks for ten minutes, which matches the 600 upper
            // bound checked after the poll.
            Assert.True(await ApiService.StartSession(new StartSessionRequest
            {
                Duration = 10 * 60,
                StartTime = "now",
                DeviceIds = new HashSet<int> { deviceId },
                FilterListIds = new HashSet<int> { news }
            }));

            var status = await ApiService.GetSessionStatus(token, new Dictionary<string, object> { ["message"] = "poll" });
            // Allows up to five seconds between start and poll: 600 when polled at once, 595 at
            // the latest accepted.
            Assert.InRange(status.Duration, 595, 600);
            // Sites of the chosen News list are enabled, while a site outside it stays out.
            Assert.Contains("cnn.com", status.EnabledUris);
            Assert.DoesNotContain("facebook.com", status.EnabledUris);
            // A poll that reports time left also flips the shared IsSessionActive setting to true.
            Assert.True(Settings.Default.IsSessionActive);

            // For this call a bad token throws FreedomUnauthorizedException rather than returning
            // null.
            await Assert.ThrowsAsync<FreedomUnauthorizedException>(() => ApiService.GetSessionStatus("not-a-token", null));
        }

        [Fact]
        public async Task BetaUpdatesFlagIsReadAndUnknownWithoutAccess()
        {
            var token = await SignUp();

            // The result is nullable: a fresh account reads the beta updates flag as true, while a
            // refused token gives null.
            Assert.True(await ApiService.GetFeatureFlag(Common.BetaUpdateFeatureFlag, token));
            Assert.Null(await ApiService.GetFeatureFlag(Common.BetaUpdateFeatureFlag, "not-a-token"));
        }

        [Fact]
        public async Task BrowserSignInExchangesTheSessionToken()
        {
            var token = await SignUp();
            var email = (await ApiService.GetDeviceInfo(token)).Email;
            // The session token comes from an authorised POST; SessionExchange trades it, together
            // with a new device name, for a separate access token.
            var sessionToken = (string)(await GetFromWebsite(HttpMethod.Post, "web/session_token", token))["session_token"];

            var exchange = await ApiService.SessionExchange(sessionToken, "browser-device");
            Assert.False(string.IsNullOrEmpty(exchange.AccessToken));
            Assert.Equal(email, exchange.User.Email);
            // The exchanged access token has to work on its own and identify the same account by
            // email.
            Assert.Equal(email, (await ApiService.GetDeviceInfo(exchange.AccessToken)).Email);
        }

        [Fact]
        public async Task FilterListIsDownloadedBesideItsMetadataAndKeptWhenUnchanged()
        {
            // Deleting the list and writing metadata that holds only its source Url leaves
            // FiltersLoader with nothing cached, so the first Load has to fetch the file.
            var filters = Path.Combine(AppContext.BaseDirectory, "lib", "Blocking", "Filters");
            var list = Path.Combine(filters, "adult.txt");
            var metadataPath = Path.Combine(filters, "adult.metadata");
            File.Delete(list);
            File.WriteAllText(metadataPath, JsonConvert.SerializeObject(new { Url = url + "filters/adult.txt" }));

            // Load fetches the list named by the metadata Url and writes ETag and LastModified
            // back into the metadata file.
            await FiltersLoader.Load();

            Assert.Contains("adult.example", File.ReadAllLines(list));
            var metadata = JObject.Parse(File.ReadAllText(metadataPath));
            Assert.False(string.IsNullOrEmpty((string)metadata["ETag"]));
            Assert.NotNull((DateTimeOffset?)metadata["LastModified"]);

            // The list is overwritten locally while the stored ETag and LastModified still match
            // the server, so the second Load must leave it as it is.
            File.WriteAllText(list, "kept.example");
            await FiltersLoader.Load();
            Assert.Equal("kept.example", File.ReadAllText(list));
        }
    }
}
