// Stand-in for the app's web API, for tests and local runs; not the real service.
// Answers the routes ApiService and FiltersLoader call from the state in Store.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FreedomApi
{
    /// <summary>
    /// HTTP stand-in on 127.0.0.1 at the given port. Start() begins answering; Dispose() stops.
    /// </summary>
    public sealed class FreedomApiServer : IDisposable
    {
        /// <summary>
        /// How long a browser session token from web/session_token can be exchanged.
        /// </summary>
        private static readonly TimeSpan SessionTokenLifetime = TimeSpan.FromMinutes(5);

        private readonly HttpListener listener = new HttpListener();
        private readonly Store store = new Store();
        private readonly object gate = new object();
        private readonly Messenger messenger;

        public FreedomApiServer(int port)
        {
            BaseUrl = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(BaseUrl);
            store.SetFilterFile("adult", "adult.example\nxxx.example\nnsfw.example\n");
            messenger = new Messenger(token =>
            {
                lock (gate)
                {
                    return store.FindGrant(token)?.Device.Id;
                }
            }, line => Log?.WriteLine(line));
        }

        /// <summary>
        /// For example "http://127.0.0.1:5080/", ready to assign to RemoteConfig.FreedomURI.
        /// </summary>
        public string BaseUrl { get; }

        /// <summary>
        /// Sent as poll_interval_v2 in every status answer.
        /// </summary>
        private const int PollIntervalSeconds = 60;

        /// <summary>
        /// Feature flags that are on for every account; any other name answers false.
        /// </summary>
        private static readonly ISet<string> FeatureFlags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "beta_update" };

        /// <summary>
        /// When set, one line per request is written here.
        /// </summary>
        public TextWriter Log { get; set; }

        public void Start()
        {
            listener.Start();
            _ = Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }

            listener.Close();
        }

        private async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }

                _ = Messenger.Accepts(context.Request) ? messenger.Serve(context) : Task.Run(() => Handle(context));
            }
        }

        /// <summary>
        /// One answer: status, body and extra headers. A null body sends nothing.
        /// </summary>
        private sealed class Reply
        {
            public int Status;
            public string Body;
            public string ContentType = "application/json; charset=utf-8";
            public Dictionary<string, string> Headers = new Dictionary<string, string>();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            Reply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                // Split the raw path so trailing slashes do not matter; each segment is then
                // unescaped once.
                var path = request.RawUrl.Split('?')[0]
                    .Split('/', StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.UnescapeDataString)
                    .ToArray();

                lock (gate)
                {
                    reply = Route(request.HttpMethod, path, request, body);
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is FormatException || ex is InvalidCastException)
            {
                reply = Error(400, "bad_request", ex.Message);
            }
            catch (Exception ex)
            {
                reply = Error(500, "server_error", ex.Message);
            }

            try
            {
                Log?.WriteLine($"{request.HttpMethod} {request.RawUrl} -> {reply.Status}");
                response.StatusCode = reply.Status;
                foreach (var header in reply.Headers)
                {
                    response.Headers[header.Key] = header.Value;
                }

                if (reply.Body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(reply.Body);
                    response.ContentType = reply.ContentType;
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }

                response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is IOException)
            {
                // The client went away or the server is stopping.
            }
        }

        private Reply Route(string method, string[] path, HttpListenerRequest request, string body)
        {
            var query = request.QueryString;
            switch (method, path)
            {
                case ("POST", ["auth", "oauth", "token"]):
                    return Token(JObject.Parse(body));
                case ("POST", ["session", "exchange"]):
                    return SessionExchange(query);
                case ("GET", ["config", "windows", "1.0.json"]):
                    // The remote config, pointing the app's API and messenger at this stand-in.
                    return Json(200, new JObject { ["FreedomURI"] = BaseUrl, ["FreedomMessengerURI"] = BaseUrl });
                case ("GET", ["filters", var file]) when file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase):
                    return FilterFileReply(file.Substring(0, file.Length - 4), request.Headers);
            }

            // Every other route needs the bearer token of a signed-in device.
            Func<Grant, Reply> authorized = (method, path) switch
            {
                ("GET", ["api", "v1", "device", "info"]) => DeviceInfo,
                ("POST", ["api", "v1", "device", "status"]) => grant => Status(grant, query),
                ("GET", ["api", "v1", "devices"]) => Devices,
                ("GET", ["api", "v1", "filters", "lists"]) => Lists,
                ("POST", ["api", "v1", "schedules"]) => grant => Schedule(grant, JObject.Parse(body)),
                ("GET", ["api", "v1", "preferences"]) => grant => Json(200, new JObject { ["sessions_run"] = grant.Account.SessionsRun }),
                ("GET", ["api", "v1", "feature_flags", var name]) => grant => Json(200, new JObject { [name] = FeatureFlags.Contains(name) }),
                ("POST", ["app_device_pairs"]) => grant => AddAppPair(grant, JObject.Parse(body)),
                ("DELETE", ["app_device_pairs", "app", var app, "device", var id]) => grant => DeleteAppPair(grant, app, id),
                ("POST", ["web", "session_token"]) => IssueSessionToken,
                _ => null,
            };

            if (authorized == null)
            {
                return Error(404, "not_found", "no route " + method + " /" + string.Join("/", path));
            }

            var header = request.Headers["Authorization"];
            var token = header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
            var found = store.FindGrant(token);
            return found == null ? Error(401, "invalid_token", "missing or unknown bearer token") : authorized(found);
        }

        /// <summary>
        /// Password sign-in, or sign-up when "register" is true. Either way the device named by
        /// hash, device_name and os is found or created and a fresh access token issued for it.
        /// </summary>
        private Reply Token(JObject login)
        {
            var email = (string)login["username"];
            var password = (string)login["password"];
            var hash = (string)login["hash"];
            var grantType = (string)login["grant_type"];
            if (grantType != null && grantType != "password")
            {
                return Error(400, "unsupported_grant_type", "only the password grant is supported");
            }

            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(hash))
            {
                return Error(400, "invalid_request", "username, password and hash are required");
            }

            store.Accounts.TryGetValue(email, out var account);
            if ((bool?)login["register"] == true)
            {
                if (account != null)
                {
                    return Error(422, "email_taken", "an account with this email already exists");
                }

                account = store.AddAccount(email, password);
            }
            else if (account == null || account.Password != password)
            {
                return Error(401, "invalid_grant", "email address or password is not correct");
            }

            var device = store.DeviceFor(account, hash, (string)login["device_name"], (string)login["os"]);
            return Json(200, new JObject
            {
                ["access_token"] = store.IssueAccessToken(account, device),
                ["token_type"] = "bearer",
                // Issued for the shape's sake; the stand-in has no refresh grant.
                ["refresh_token"] = Store.NewToken(),
                ["scope"] = (string)login["scope"] ?? "email",
            });
        }

        private Reply DeviceInfo(Grant grant)
        {
            return Json(200, new JObject
            {
                ["device"] = new JObject { ["id"] = grant.Device.Id, ["user_id"] = grant.Account.Id, ["name"] = grant.Device.Name },
                ["account_type"] = grant.Account.AccountType,
                ["email"] = grant.Account.Email,
            });
        }

        /// <summary>
        /// The session covering this device: whole seconds left (rounded up), the sites of its
        /// lists, and those of its lists' curated filters that the query's local_filters offers.
        /// </summary>
        private Reply Status(Grant grant, NameValueCollection query)
        {
            var now = DateTimeOffset.UtcNow;
            var session = store.CoveringSession(grant.Device, now);
            var left = session == null ? 0 : (int)Math.Ceiling((session.End - now).TotalSeconds);
            var lists = session == null ? new List<FilterList>() : session.FilterListIds.Select(store.FindList).Where(l => l != null).ToList();
            var offered = (query["local_filters"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return Json(200, new JObject
            {
                ["duration"] = left,
                ["enabled_uris"] = new JArray(lists.SelectMany(l => l.Sites).Distinct()),
                ["status"] = left > 0 ? "active" : "inactive",
                ["poll_interval_v2"] = PollIntervalSeconds,
                ["block_apps"] = left > 0,
                ["local_filters"] = new JArray(lists.SelectMany(l => l.CuratedFilters).Distinct().Where(offered.Contains)),
            });
        }

        private Reply Devices(Grant grant)
        {
            var devices = store.Devices.Where(d => d.AccountId == grant.Account.Id).Select(d => new JObject
            {
                ["enabled"] = true,
                ["id"] = d.Id,
                ["name"] = d.Name,
                ["os"] = d.Os,
                ["timezone"] = "UTC",
                ["user_id"] = d.AccountId,
            });
            return Json(200, new JObject { ["devices"] = new JArray(devices) });
        }

        private Reply Lists(Grant grant)
        {
            var lists = store.Lists.Where(l => l.AccountId == grant.Account.Id).Select(l => new JObject
            {
                ["enabled"] = true,
                ["id"] = l.Id,
                ["name"] = l.Name,
                ["os"] = "all",
                ["timezone"] = "UTC",
                ["user_id"] = l.AccountId,
                ["curated_filters"] = new JArray(l.CuratedFilters.Select(name => new JObject
                {
                    ["id"] = Store.CuratedFilters.First(c => c.Value == name).Key,
                    ["name"] = name,
                })),
            });
            return Json(200, new JObject { ["filter_lists"] = new JArray(lists) });
        }

        /// <summary>
        /// Schedules a session from a StartSessionRequest. start_time is "now" (or absent) or an
        /// ISO 8601 time. A session counts towards sessions_run when it is scheduled.
        /// </summary>
        private Reply Schedule(Grant grant, JObject request)
        {
            var duration = (int?)request["duration"] ?? 0;
            var deviceIds = request["device_ids"]?.ToObject<List<int>>()?.Distinct().ToList() ?? new List<int>();
            var listIds = request["filter_list_ids"]?.ToObject<List<int>>()?.Distinct().ToList() ?? new List<int>();
            var startText = (string)request["start_time"];
            var start = DateTimeOffset.UtcNow;
            if (!string.IsNullOrEmpty(startText) && startText != "now"
                && !DateTimeOffset.TryParse(startText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out start))
            {
                return Error(422, "invalid_start_time", "start_time must be \"now\" or an ISO 8601 time");
            }

            if (duration <= 0)
            {
                return Error(422, "invalid_duration", "duration must be a positive number of seconds");
            }

            if (deviceIds.Count == 0 || deviceIds.Any(id => !store.Devices.Any(d => d.Id == id && d.AccountId == grant.Account.Id)))
            {
                return Error(422, "invalid_devices", "device_ids must name one or more of the account's devices");
            }

            if (listIds.Any(id => store.FindList(id)?.AccountId != grant.Account.Id))
            {
                return Error(422, "invalid_filter_lists", "filter_list_ids must name the account's lists");
            }

            var session = new Session
            {
                Id = store.Sessions.Count + 1,
                AccountId = grant.Account.Id,
                Start = start,
                End = start.AddSeconds(duration),
                DeviceIds = deviceIds,
                FilterListIds = listIds,
            };
            store.Sessions.Add(session);
            grant.Account.SessionsRun++;
            messenger.PollServer(deviceIds);
            return Json(201, new JObject
            {
                ["id"] = session.Id,
                ["start_time"] = session.Start.ToString("o"),
                ["end_time"] = session.End.ToString("o"),
                ["duration"] = duration,
                ["device_ids"] = new JArray(deviceIds),
                ["filter_list_ids"] = new JArray(listIds),
            });
        }

        private Reply AddAppPair(Grant grant, JObject pair)
        {
            var app = (string)pair["app_name"];
            var device = OwnDevice(grant, (int?)pair["device_id"]);
            if (string.IsNullOrWhiteSpace(app) || device == null)
            {
                return Error(422, "invalid_pair", "app_name and one of the account's device_id are required");
            }

            var added = device.Apps.Add(app);
            return Json(added ? 201 : 200, new JObject { ["app_name"] = app, ["device_id"] = device.Id });
        }

        private Reply DeleteAppPair(Grant grant, string app, string id)
        {
            var device = int.TryParse(id, out var deviceId) ? OwnDevice(grant, deviceId) : null;
            if (device == null || !device.Apps.Remove(app))
            {
                return Error(404, "not_found", "no such app on that device");
            }

            return new Reply { Status = 204 };
        }

        private Device OwnDevice(Grant grant, int? id)
        {
            return store.Devices.FirstOrDefault(d => d.Id == id && d.AccountId == grant.Account.Id);
        }

        /// <summary>
        /// Plays the website's part in browser sign-in: a signed-in account gets a one-use
        /// session token that session/exchange turns into an access token for the app.
        /// </summary>
        private Reply IssueSessionToken(Grant grant)
        {
            var token = Store.NewToken();
            store.SessionTokens[token] = (grant.Account, DateTimeOffset.UtcNow + SessionTokenLifetime);
            return Json(200, new JObject { ["session_token"] = token, ["expires_in"] = (int)SessionTokenLifetime.TotalSeconds });
        }

        private Reply SessionExchange(NameValueCollection query)
        {
            var token = query["session_token"];
            var hash = query["hash"];
            if (string.IsNullOrEmpty(token) || string.IsNullOrWhiteSpace(hash))
            {
                return Error(400, "invalid_request", "session_token and hash are required");
            }

            // A token is spent by its first exchange, whether or not it was still valid.
            if (!store.SessionTokens.Remove(token, out var issued) || issued.Expires <= DateTimeOffset.UtcNow)
            {
                return Error(401, "invalid_session_token", "unknown, used or expired session token");
            }

            var account = issued.Account;
            var device = store.DeviceFor(account, hash, query["device_name"], query["os"]);
            // The app reads the user's email only.
            return Json(200, new JObject
            {
                ["access_token"] = store.IssueAccessToken(account, device),
                ["user"] = new JObject { ["email"] = account.Email },
            });
        }

        /// <summary>
        /// A filter file with ETag and Last-Modified. If-None-Match (the ETag FiltersLoader saved)
        /// decides when sent; otherwise
        /// If-Modified-Since gives 304 when the file is not newer than that time.
        /// </summary>
        private Reply FilterFileReply(string name, NameValueCollection headers)
        {
            if (!store.FilterFiles.TryGetValue(name, out var file))
            {
                return Error(404, "not_found", "no filter file " + name);
            }

            var reply = new Reply { Status = 200, Body = file.Text, ContentType = "text/plain; charset=utf-8" };
            reply.Headers["ETag"] = file.ETag;
            reply.Headers["Last-Modified"] = file.LastModified.ToString("R", CultureInfo.InvariantCulture);

            var ifNoneMatch = headers["If-None-Match"];
            var ifModifiedSince = headers["If-Modified-Since"];
            bool notModified;
            if (ifNoneMatch != null)
            {
                notModified = ifNoneMatch.Split(',').Select(t => t.Trim()).Contains(file.ETag);
            }
            else
            {
                notModified = ifModifiedSince != null
                    && DateTimeOffset.TryParse(ifModifiedSince, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var since)
                    && file.LastModified <= since;
            }

            if (notModified)
            {
                reply.Status = 304;
                reply.Body = null;
            }

            return reply;
        }

        private static Reply Json(int status, JToken body)
        {
            return new Reply { Status = status, Body = body.ToString(Formatting.None) };
        }

        private static Reply Error(int status, string error, string description)
        {
            return Json(status, new JObject { ["error"] = error, ["error_description"] = description });
        }
    }
}
