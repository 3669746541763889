// Stand-in for the app's web API, for tests and local runs; not the real service.
// The in-memory state it answers from. Not thread-safe: FreedomApiServer holds one lock around
// every use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FreedomApi
{
    internal class Account
    {
        public int Id;
        public string Email;
        public string Password;
        public string AccountType = "trial";
        public int SessionsRun;
    }

    internal class Device
    {
        public int Id;
        public int AccountId;
        public string Hash;
        public string Name;
        public string Os;
        public HashSet<string> Apps = new HashSet<string>(StringComparer.Ordinal);
    }

    internal class FilterList
    {
        public int Id;
        public int AccountId;
        public string Name;
        public List<string> Sites;
        /// <summary>
        /// Names of curated filters ("adult"), each also served as filters/{name}.txt.
        /// </summary>
        public List<string> CuratedFilters;
    }

    internal class Session
    {
        public int Id;
        public int AccountId;
        public DateTimeOffset Start;
        public DateTimeOffset End;
        public List<int> DeviceIds;
        public List<int> FilterListIds;
    }

    /// <summary>
    /// What an access token stands for: one account signed in on one device.
    /// </summary>
    internal class Grant
    {
        public Account Account;
        public Device Device;
    }

    internal class FilterFile
    {
        public string Text;
        public string ETag;
        public DateTimeOffset LastModified;
    }

    internal class Store
    {
        /// <summary>
        /// Curated filters by id, shared by every account.
        /// </summary>
        public static readonly Dictionary<int, string> CuratedFilters = new Dictionary<int, string>
        {
            [1] = "adult",
        };

        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        public readonly List<Device> Devices = new List<Device>();
        public readonly List<FilterList> Lists = new List<FilterList>();
        public readonly List<Session> Sessions = new List<Session>();
        public readonly Dictionary<string, Grant> AccessTokens = new Dictionary<string, Grant>(StringComparer.Ordinal);
        /// <summary>
        /// Browser session tokens not yet exchanged, with the time each stops being valid.
        /// </summary>
        public readonly Dictionary<string, (Account Account, DateTimeOffset Expires)> SessionTokens =
            new Dictionary<string, (Account, DateTimeOffset)>(StringComparer.Ordinal);
        public readonly Dictionary<string, FilterFile> FilterFiles = new Dictionary<string, FilterFile>(StringComparer.OrdinalIgnoreCase);

        private int nextAccountId = 1;
        private int nextDeviceId = 1;
        private int nextListId = 1;

        /// <summary>
        /// Creates a trial account with three filter lists: "Distractions" (a few social sites plus
        /// the curated "adult" filter), "News" (a few news sites) and "Entire Internet" (the single
        /// site "", which the app reads as block everything).
        /// </summary>
        public Account AddAccount(string email, string password)
        {
            var account = new Account { Id = nextAccountId++, Email = email, Password = password };
            Accounts[email] = account;
            AddList(account, "Distractions", new[] { "facebook.com", "twitter.com", "youtube.com", "reddit.com", "instagram.com" }, new[] { "adult" });
            AddList(account, "News", new[] { "cnn.com", "bbc.co.uk", "nytimes.com" }, new string[0]);
            AddList(account, "Entire Internet", new[] { "" }, new string[0]);
            return account;
        }

        private void AddList(Account account, string name, string[] sites, string[] curated)
        {
            Lists.Add(new FilterList { Id = nextListId++, AccountId = account.Id, Name = name, Sites = sites.ToList(), CuratedFilters = curated.ToList() });
        }

        /// <summary>
        /// The account's device with this hash, created on first sight; a later sign-in with the
        /// same hash renames it.
        /// </summary>
        public Device DeviceFor(Account account, string hash, string name, string os)
        {
            var device = Devices.FirstOrDefault(d => d.AccountId == account.Id && d.Hash == hash);
            if (device == null)
            {
                device = new Device { Id = nextDeviceId++, AccountId = account.Id, Hash = hash };
                Devices.Add(device);
            }

            device.Name = string.IsNullOrWhiteSpace(name) ? "Windows PC" : name;
            device.Os = string.IsNullOrWhiteSpace(os) ? "windows" : os;
            return device;
        }

        public string IssueAccessToken(Account account, Device device)
        {
            var token = NewToken();
            AccessTokens[token] = new Grant { Account = account, Device = device };
            return token;
        }

        public Grant FindGrant(string accessToken)
        {
            return accessToken != null && AccessTokens.TryGetValue(accessToken, out var grant) ? grant : null;
        }

        /// <summary>
        /// Of the sessions running at this moment that cover the device, the one that ends last;
        /// null when none does.
        /// </summary>
        public Session CoveringSession(Device device, DateTimeOffset now)
        {
            return Sessions
                .Where(s => s.DeviceIds.Contains(device.Id) && s.Start <= now && now < s.End)
                .OrderByDescending(s => s.End)
                .FirstOrDefault();
        }

        public FilterList FindList(int id)
        {
            return Lists.FirstOrDefault(l => l.Id == id);
        }

        /// <summary>
        /// Sets a filter file's text. The ETag follows the text; Last-Modified is now, in whole
        /// seconds as the header carries it.
        /// </summary>
        public void SetFilterFile(string name, string text)
        {
            var now = DateTimeOffset.UtcNow;
            var stamp = new DateTimeOffset(now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerSecond, TimeSpan.Zero);

            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 16).ToLowerInvariant();
            FilterFiles[name] = new FilterFile { Text = text, ETag = "\"" + hash + "\"", LastModified = stamp };
        }

        public static string NewToken()
        {
            return RandomNumberGenerator.GetHexString(32, true);
        }
    }
}
