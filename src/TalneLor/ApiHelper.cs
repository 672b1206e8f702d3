using System;
using System.Timers;
using System.Security.Cryptography;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalneLor
{
    /// <summary>
    /// API Helper class. Used to handle API calls
    /// </summary>
    public class ApiHelper
    {
        /// <summary>
        /// Logged in user model
        /// </summary>
        public static User CurrentUser { get; set; }

        /// <summary>
        /// Every endpoint URL in this class is built by appending a path to this base.
        /// </summary>
        private string baseURLAPI = Environment.GetEnvironmentVariable("FLEETKEYS_API_URL") ?? "https://api.fleetkeys.example";

        /// <summary>
        /// Logs user in, and retrieves user token for current product
        /// </summary>
        /// <param name="userName">Username to login with</param>
        /// <param name="password">password to login with</param>
        /// <returns>user token for the key programmer application</returns>
        public string Login(string userName, string password)
        {
            using (var wc = new WebClient())
            {
                var data = new { Username = userName, Password = password };
                var json = JsonConvert.SerializeObject(data);
                wc.Headers.Add("Content-Type", "application/json");
                string URI = baseURLAPI + "/User/login";
                string resp = wc.UploadString(URI, json);
                JObject jsonResponse = JsonConvert.DeserializeObject(resp) as JObject;

                // Only the first product entry is used. A response whose "products" array is empty
                // yields null instead of a token.
                if (jsonResponse["products"].HasValues)
                {
                    // The URL is lowercased first, so the returned token is lowercase and the
                    // markers below must be matched in lowercase.
                    string token = Convert.ToString(jsonResponse["products"][0]["appurl"]).ToLower();
                    // Example: "...?user=abc123&amp;productid=7" keeps "abc123&amp;productid=7"
                    // after the 5 characters of "user=", and the next line cuts it to "abc123".
                    token = token.Substring(token.IndexOf("user=") + 5);
                    // The ampersand is matched in its HTML-encoded form. If that marker is absent,
                    // IndexOf gives -1 and Substring throws.
                    token = token.Substring(0, token.IndexOf("&amp;productid="));
                    return token;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Checks if the passed user token is valid
        /// </summary>
        /// <param name="token">user token to check</param>
        /// <param name="userName">username associated with user token</param>
        /// <returns></returns>
        public bool CheckLogin(string token, string userName) // need to have username to create hash
        {
            using (var wc = new WebClient())
            {
                var data = new { Token = token, Username = userName };
                var json = JsonConvert.SerializeObject(data);
                wc.Headers.Add("Content-Type", "application/json");
                string URI = baseURLAPI + "/User/CheckLogin";
                string resp = wc.UploadString(URI, json);
                // The body must be a boolean literal such as "true" or "False". Any other text
                // makes Convert.ToBoolean throw FormatException.
                return Convert.ToBoolean(resp);
            }
        }

        /// <summary>
        /// Creates token to send to server
        /// </summary>
        /// <param name="userToken"></param>
        /// <param name="keyID"></param>
        /// <param name="licenceCode"></param>
        /// <param name="registration"></param>
        /// <returns></returns>
        public string GenerateToken(string userToken, string keyID, string licenceCode, string registration)
        {
            string resp = null;

            // cant be null, deserialise issues
            if (string.IsNullOrEmpty(licenceCode))
            {
                // An empty or null licence code is sent as "0".
                licenceCode = "0";
            }
            // cant be null, deserialise issues
            if (string.IsNullOrEmpty(registration))
            {
                // Null registration is sent as an empty string, never as JSON null.
                registration = "";
            }

            using (WebClient wc = new WebClient())
            {
                var data = new { Token = userToken, KeyID = keyID, LicenceCode = licenceCode, Registration = registration };
                string json = JsonConvert.SerializeObject(data);
                wc.Headers.Add("Content-Type", "application/json");
                resp = wc.UploadString(baseURLAPI + "/KeyProgrammer/GenerateKeyToken", json);
                var jsonResponse = JsonConvert.DeserializeObject(resp) as JObject;
                // Only the "Token" field of the reply is returned. If that field is missing,
                // Convert.ToString(null) gives an empty string.
                resp = Convert.ToString(jsonResponse["Token"]);
            }
            return resp;
        }

        /// <summary>
        /// Check if there are any programming requests for this key
        /// </summary>
        /// <param name="userToken"></param>
        /// <param name="keyID"></param>
        /// <returns></returns>
        public JObject CheckProgramming(string userToken, string keyID)
        {
            JObject data = null;
            using(WebClient wc = new WebClient())
            {
                // Token and key ID become raw path segments. The result is null when the body is
                // not a JSON object.
                string resp = wc.DownloadString(baseURLAPI + "/KeyProgrammer/CheckForProgramming/" + userToken + "/" + keyID);
                data = JsonConvert.DeserializeObject(resp) as JObject;
            }
            return data;
        }

        /// <summary>
        /// Sets the sequential number entered in the database as programmed. Accesses a specific web api method for that action
        /// </summary>
        /// <param name="userToken"></param>
        /// <param name="keyID"></param>
        public void SetProgrammingComplete(string userToken, string keyID)
        {
            using (WebClient wc = new WebClient())
            {
                // The body is discarded. A non-success status surfaces only as a WebException from
                // DownloadString.
                wc.DownloadString(baseURLAPI + "/KeyProgrammer/SetProgrammingComplete/" + userToken + "/" + keyID);
            }
        }

        public void AddKeyProgrammingLog(string userToken, string keyID, double softwareVer, string licenceCode, string registration)
        {
            using (WebClient wc = new WebClient())
            {
                wc.DownloadString($"{baseURLAPI}/KeyProgrammer/AddKeyProgrammingLog/{userToken}/{keyID}/{softwareVer.ToString(System.Globalization.CultureInfo.InvariantCulture)}/{licenceCode}/{registration}");
            }
        }

        public string GetKeySequentialNumber(string keyID,  double softwareVersion)
        {
            string retval = "0";
            using (WebClient wc = new WebClient())
            {
                // The comma-to-dot replacement runs over the whole URL. Under a comma-decimal
                // culture, version 2,1 is sent as 2.1, and any comma in keyID also becomes a dot.
                retval = wc.DownloadString($"{baseURLAPI}/KeyProgrammer/GetKeySequentialNumber/{keyID}/{softwareVersion}".Replace(',','.'));
            }
            return retval;
        }
    }

    /// <summary>
    /// Logged in user model. Returned after logging in
    /// </summary>
    public class User
    {
        /// <summary>
        /// User token, used to identify the user in dotnet
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// Username that the user logged in with
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="token">User token</param>
        /// <param name="userName">username associated with the user token</param>
        public User(string token, string userName)
        {
            Token = token;
            UserName = userName;
        }
    }

    /// <summary>
    /// The key object, containing information about the key
    /// </summary>
    public class Key
    {
        public string KeyID { get; set; }
        public string ProgID { get; set; }
        public string LicenceCode { get; set; }
        public string Registration { get; set; }

        /// <summary>
        /// TouchKeyHandler fills this from ReadMemory's array: ProgID from index 1, LicenceCode
        /// from index 0 and Registration from index 3.
        /// </summary>
        public Key(string keyID, string progID, string licenceCode, string registration)
        {
            KeyID = keyID;
            ProgID = progID;
            LicenceCode = licenceCode;
            Registration = registration;
        }
    }
}
