/*
 * Logs a user in and derives the device identifier sent along with the login. OAuthLogin builds a
 * LoginRequest carrying UniqueIdentifier's hash and the OEM device name, then calls
 * ApiService.Login. It stores the returned token only on a 200 and publishes a readable result
 * through LoginStatus, which raises PropertyChanged. UniqueIdentifier hashes the processor ID and
 * the C: volume serial, optionally with a MAC address appended. If any source fails or is too
 * short, it falls back to a random GUID kept in settings, so later fallbacks repeat it.
 */
using FenreNix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Management;
using FenreNix.Utilities;
using Microsoft.Win32;

namespace FenreNix
{
    // Stateful class responsible for sending the login attempts to the server,
    // and performing any subsequent network requests requiring authorization.  
    public class AuthController : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty token, so OAuthAccessToken reads null until a successful login
        /// replaces the whole object.
        /// </summary>
        private OAuthToken oauthToken;
        private string loginStatus;

        public event PropertyChangedEventHandler PropertyChanged;

        public string OAuthAccessToken
        {
            get { return oauthToken.access_token; }
            set {  oauthToken.access_token = value;  }
        }

        public string LoginStatus { 
            get { return loginStatus;  }
            set
            {
                // Only a real change raises PropertyChanged, and CallerMemberName supplies
                // LoginStatus as the property name.
                if (value != loginStatus)
                {
                    loginStatus = value;
                    NotifyPropertyChanged();

                }
            } }

        public AuthController()
        {
            this.oauthToken = new OAuthToken();
        }

        public async Task<bool> OAuthLogin(string email, string password, bool register)
        {
            var login = new LoginRequest()
            {
                UserName = email,
                Password = password,
                Scope = "email",
                Hash = UniqueIdentifier(),
                OS = "windows",
                GrantType = "password",
                Register = register,
                DeviceName = ManagementHelper.GetDeviceOemName()
            };

            var response = await ApiService.Login(login);
            // Status 0 is ApiService.Login's marker for a request that threw, and 400 and 401 both
            // read as wrong credentials. Only 200 stores the token; any other code, such as 201 or
            // 500, clears the message and returns false.
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    oauthToken = response.Token;

                    LoginStatus = register ? "Registration successful" : "Log in successful";
                    return true;

                case (HttpStatusCode)0:
                    LoginStatus = register ? "Registration failed" : "Log in failed";
                    return false;

                case HttpStatusCode.BadRequest:
                case HttpStatusCode.Unauthorized:
                    LoginStatus = "Email address or password is not correct";
                    return false;

                default:
                    LoginStatus = "";
                    return false;
            }
        }

        /// <summary>
        /// The first processor reporting processorID is joined to the C: volume serial and hashed.
        /// For example, CPU BFEBFBFF000906EA and serial 1A2B3C4D give BFEBFBFF000906EA1A2B3C4D
        /// before hashing.
        /// </summary>
        public string UniqueIdentifier()
        {
            string cpu_ID = string.Empty;

            using var processorClass = new ManagementClass("win32_processor");
            ManagementObjectCollection managementObjectCollection;
            try 
            {
                managementObjectCollection = processorClass.GetInstances();
            } 
            catch(Exception ex)
            {
                Serilog.Log.Error(ex, "Error getting win32_processor instance");
                return GetSavedUniqueIndentifier(); // use saved UUID
            }
            
            using (managementObjectCollection)
            foreach(ManagementObject managementObject in managementObjectCollection) 
            {
                try 
                {
                    if (managementObject.Properties["processorID"] != null)
                    {
                        cpu_ID = managementObject.Properties["processorID"].Value.ToString();
                        break;
                    }
                } 
                catch(Exception ex) 
                {
                    Serilog.Log.Error(ex, "Error getting processor id");
                    return GetSavedUniqueIndentifier(); // use saved UUID
                }
            }

            // An ID of four characters or fewer is rejected in favour of the saved ID. That
            // includes the empty string left when no processor reported one.
            if (cpu_ID.Length <= 4)
            {
                Sentry.SentrySdk.AddBreadcrumb("UID generator: CPU ID too short", null, null, new Dictionary<String, String>{ ["cpu_id"] = cpu_ID }, Sentry.BreadcrumbLevel.Info);
                return GetSavedUniqueIndentifier(); // use saved UUID
            }

            var driveLetter = "C";
            var hard_drivie_id = string.Empty;
            
            try 
            {
                using var managementObject = new ManagementObject("win32_logicaldisk.deviceid=\"" + driveLetter + ":\"");
                managementObject.Get();
                hard_drivie_id = managementObject["VolumeSerialNumber"].ToString();
                if (hard_drivie_id.Length <= 4)
                {
                    Sentry.SentrySdk.AddBreadcrumb("UID generator: hard drive ID too short", null, null, new Dictionary<String, String> { ["hard_drive_id"] = hard_drivie_id }, Sentry.BreadcrumbLevel.Info);
                    return GetSavedUniqueIndentifier(); // use saved UUID
                }
            }
            catch(Exception ex) 
            {
                Serilog.Log.Error(ex, "Error getting hard drive id");
                return GetSavedUniqueIndentifier(); // use saved UUID
            }

            string identifier = cpu_ID + hard_drivie_id;

            // Some machines have issue about generating UID from UUID and Volume SN, having option to use MAC Address
            // instead to solve this issue.
            var machineIDOption = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Freedom", "UseMacToGenerateDeviceId", 0);
            // Registry.GetValue gives the default 0 when the value is missing and null when the
            // key is missing, so only a DWORD of 1 turns this on. Turning it on changes the hash,
            // so the same machine then reports a different ID.
            if(machineIDOption is Int32 && (Int32)machineIDOption == 1)
            {
                Serilog.Log.Information("Using MAC Address to generate UUID");
                try
                {
                    // Reference: https://stackoverflow.com/questions/850191/get-mac-address-using-net-4

                    string macAddresses = NetworkInterface.GetAllNetworkInterfaces().Where(it => it.OperationalStatus == OperationalStatus.Up && it.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(it => it.GetPhysicalAddress().ToString()).FirstOrDefault();
                    Serilog.Log.Information("Found MAC Address: " + macAddresses);

                    // Takes the first interface that is up and not loopback. With none, null is
                    // appended, which adds nothing; a failure is logged and the ID is built
                    // without a MAC.
                    identifier += macAddresses;
                }
                catch (Exception e)
                {
                    Serilog.Log.Error(e, "Error when selecting MAC Address");
                }
            }

            var hash = ComputeHash(identifier);
            Serilog.Log.Debug("UID: "+hash);
            return hash;
        }

        /// <summary>
        /// Without FIPS, the 16-byte MD5 digest becomes a GUID string; under FIPS the result is 64
        /// uppercase hex characters from SHA-256. The ID's shape therefore depends on the FIPS
        /// state, and its bytes on Encoding.Default.
        /// </summary>
        string ComputeHash(string str)
        {

            bool isFIPS = FipsChecker.FipsEnabled();
            Serilog.Log.Debug(string.Format("Trying to make hash with: {0}, {1}", str, isFIPS));
            if (!isFIPS)
            {
                try
                {
                    byte[] hash = MD5.Create().ComputeHash(Encoding.Default.GetBytes(str));
                    return new Guid(hash).ToString();
                }
                catch (System.Reflection.TargetInvocationException ex)
                {
                    // MD5.Create throws this when FIPS policy is enforced even though FipsChecker
                    // did not report it. The message is localized, so any InvalidOperationException
                    // counts; any other inner exception is rethrown.
                    if (ex.InnerException is InvalidOperationException)
                    {
                        return HashSHA256(str);
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
            else
            {
                return HashSHA256(str);
            }
        }

        private static string HashSHA256(string str)
        {
            SHA256 sha256 = SHA256.Create();

            byte[] hashResult = sha256.ComputeHash(Encoding.Default.GetBytes(str));

            return BitConverter
                .ToString(hashResult)
                .Replace("-", "");
        }

        /// <summary>
        /// A read that throws or an empty stored value both lead to generating and saving a new ID.
        /// The first fallback therefore creates the ID, and later ones return it.
        /// </summary>
        private string GetSavedUniqueIndentifier()
        {
            string uuid;
            try
            {
                uuid = Properties.Settings.Default.SystemUUID;
            }
            catch (Exception e)
            {
                Serilog.Log.Debug("Exception: "+e);

                uuid = GenerateUniqueIndentifier();   
            }

            if (uuid == "")
            {
                uuid = GenerateUniqueIndentifier();   
            }

            return uuid;
        }

        /// <summary>
        /// The new GUID is saved at once with Settings.Save so it survives restarts.
        /// </summary>
        private string GenerateUniqueIndentifier()
        {
            string uuid = Guid.NewGuid().ToString();
            Properties.Settings.Default.SystemUUID = uuid;
            Properties.Settings.Default.Save();
            return uuid;
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            OnPropertyChanged(propertyName);
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// The snake_case property names match the token response's JSON keys as written.
    /// </summary>
    public class OAuthToken
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string refresh_token { get; set; }
        public string scope { get; set; }
    }
}
