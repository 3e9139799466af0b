/*
 * Wraps a remote device's JSON-over-HTTP API in static calls and keeps the latest answers in
 * public static fields that every caller shares. Each public method fills a string dictionary,
 * passes it to ApiParser.Call with an API_METHOD and a path argument, and hands the httpResponse
 * to jsonResponse. jsonResponse turns transport codes and API result codes into exceptions before
 * it deserializes the body into a typed envelope. Init must run before the other calls, because it
 * sets P2P and Version, which Status, DeviceUpdateConfiguration, IsGte and CanUpgradeDevices read.
 * The device-list calls probe the "data" property first and fall back to an empty list when it is
 * not an array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using it.dratefen.logger;
using it.dratefen.utility;
using Newtonsoft.Json.Linq;

namespace it.dratefen.vpnbox.api
{
    /// <summary>
    /// All members are static, so the cached values are process-wide, and any reader sees whatever
    /// Init, Status, CreateServiceVpn, UsersList, GroupList or Config wrote last.
    /// </summary>
    public class VPNBox
    {
        // STATUS
        public static bool P2P = true;
        /// <summary>
        /// Init sets this to false only when the reported mode equals VPNBOX.MODE_NEW.
        /// </summary>
        public static bool Configured = false;
        /// <summary>
        /// Init sets this from the permission value, and Config forces it to false after a
        /// successful configuration.
        /// </summary>
        public static bool Client = true;
        /// <summary>
        /// "UNKNOWN" marks a value not yet read from the box; IsGte and CanUpgradeDevices throw
        /// while Version still holds it.
        /// </summary>
        public static string Version = "UNKNOWN";
        public static string Model = "UNKNOWN";
        public static string MAC = "UNKNOWN";
        public static string DNS = "UNKNOWN";
        public static string IP = "UNKNOWN";
        public static string GW = "UNKNOWN";
        public static string NetMask = "UNKNOWN";
        public static string Name = "UNKNOWN";
        public static string Load = "UNKNOWN";
        public static string RAM = "UNKNOWN";
        public static string BW = "UNKNOWN";
        public static string TEMP = "UNKNOWN";
        public static string GMAP_KEY = "UNKNOWN";
        public static string GMAP_TYPE = "UNKNOWN";
        public static string GMAP_ZOOM = "UNKNOWN";
        /// <summary>
        /// Filled by Init and refreshed by Status when present; TimeNotSync treats null or
        /// "UNKNOWN" as "not known yet" and skips the comparison.
        /// </summary>
        public static string DATETIME = "UNKNOWN";
        public static string CURRENT_IP = "UNKNOWN";
        public static string CURRENT_NETMASK = "UNKNOWN";

        /// <summary>
        /// Init or Status set this to true when the reply carries a map key; nothing in this class
        /// sets it back to false.
        /// </summary>
        public static bool GMAP = false;
        /// <summary>
        /// Status sets this to true only when the reply value is exactly "1".
        /// </summary>
        public static bool DHCP = false;
        public static bool LAN = false;

        /// <summary>
        /// Holds comma-separated "ip|netmask" pairs; Status fills it only in SL mode, and
        /// Blacklist_test parses it.
        /// </summary>
        public static string BLACKLIST = "";


        /// <summary>
        /// These two are read only in SL mode, by Init.
        /// </summary>
        public static string SL_SERVER = "UNKNOWN";
        public static string SL_VPN = "UNKNOWN";

        /// <summary>
        /// CreateServiceVpn fills the TLS material, the login state and the configuration text;
        /// these stay empty strings until it runs.
        /// </summary>
        public static string Ta { get; set; } = string.Empty;
        public static string Ca { get; set; } = string.Empty;
        public static string Crt { get; set; } = string.Empty;
        public static string Key { get; set; } = string.Empty;
        public static bool AlreadyLogged { get; set; } = false;
        public static string LoggedUser { get; set; } = string.Empty;
        public static string Conf { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the TCP value of ovpn_proto; CreateServiceVpn overwrites it with the numeric
        /// "proto" value from the box.
        /// </summary>
        public static int Proto { get; set; } = (int)ovpn_proto.TCP;


        public const int DEFAULT_PASS_WEB_SERVER_PORT = 8080;
        public const int DEFAULT_PASS_HTTPS_WEB_SERVER_PORT = 443;


        /// <summary>
        /// Written in the dotted form that System.Version parses, so it can be passed straight to
        /// IsGte.
        /// </summary>
        public const string MIN_PASS_FAMILY_HTTPS_FWVER = "4.0.0.0";

        /// <summary>
        /// Devices and ClientDevices stamp this with DateTime.Now once the transport succeeds,
        /// before the body is parsed; it stays default(DateTime) until then.
        /// </summary>
        private static DateTime _lastcheck;


        // DATASET
        public static List<User> Users = null;
        /// <summary>
        /// Stays null until GroupList runs; each GroupList call replaces the whole list.
        /// </summary>
        public static List<Group> Groups = null;

        /// <summary>
        /// Status sets this to true when the reply has LICENSE_VALID and to false otherwise; the
        /// other license fields keep their last values when the keys are absent.
        /// </summary>
        public static bool LICENSED_NEEDED = true;
        public static bool LICENSE_VALID = false;
        public static int LICENSE_DEVICES = 0;
        public static string LICENSE_NAME = "UNKNOWN";
        public static bool LICENSE_EXPIRED = true;

        /// <summary>
        /// Always the inverse of P2P, so it follows every write to P2P in Init and Config.
        /// </summary>
        public static bool SL
        {
            get
            {
                return !P2P;
            }
        }

        /// <summary>
        /// Read-only view of _lastcheck, the time of the last device-list fetch that got past the
        /// transport check.
        /// </summary>
        public static DateTime LastRefresh
        {
            get
            {
                return _lastcheck;
            }
        }

        /// <summary>
        /// jsonResponse clears this at the start of every call; its error handler sets it when a
        /// member fails to deserialize, while the rest of the object is still returned.
        /// </summary>
        public static string ParserError = null;

        public static bool HasParserError
        {
            get
            {
                return !string.IsNullOrEmpty(ParserError);
            }
        }
        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-1 and returns 40 lowercase hex characters; Config,
        /// UpdateUser and UsersAdd send passwords only in this form.
        /// </summary>
        public static string EncodePassword(string password)
        {
            var sha1 = new System.Security.Cryptography.SHA1Managed();
            var hashBytes =
                sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));
            // "x2" gives two lowercase hex digits per byte, so 0x0A becomes "0a" and the 20-byte
            // hash gives a 40-character string.
            return String.Join("", hashBytes.Select(b => b.ToString("x2")).ToArray());

        }
        /// <summary>
        /// Returns "" for null or empty input; otherwise decodes Base64 to UTF-8 text, and
        /// malformed input throws a FormatException.
        /// </summary>
        public static string unBase64(string encodedString)
        {
            if (string.IsNullOrEmpty(encodedString))
                return "";
            var buffer = Convert.FromBase64String(encodedString);
            return System.Text.Encoding.UTF8.GetString(buffer);
        }
        /// <summary>
        /// Encodes the UTF-8 bytes of the text as Base64; AddLicense uses it to wrap the license
        /// before sending.
        /// </summary>
        public static string Base64(string plainText)
        {
            var buffer = System.Text.Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(buffer);
        }


        /// <summary>
        /// Init
        /// </summary>
        public static void Init()
        {

            // The indexer reads below need each key to be present, or a KeyNotFoundException
            // escapes; only the map keys and, in SL mode, the server keys are treated as
            // conditional.
            Logger.Add(LogLevel.Info, "INIT...");
            Logger.Add(LogLevel.Info, "LOADING VPNBOX data...");
            apiGenericDictionary r;

            r = jsonResponse<apiGenericDictionary>(ApiParser.Call(API_METHOD.CLIENT_MODE, null, ""));
            Name = r.data["name"];
            // Client is true only when the permission text equals VPNBOX.CLIENT_PERMISSION
            // exactly.
            Client = r.data["permission"] == VPNBOX.CLIENT_PERMISSION;
            // One "mode" value drives two flags: P2P when it equals MODE_P2P, and Configured
            // unless it equals MODE_NEW.
            P2P = r.data["mode"] == VPNBOX.MODE_P2P;
            Configured = r.data["mode"] != VPNBOX.MODE_NEW;
            Version = r.data["version"];
            Model = r.data["model"];
            MAC = r.data["mac"];

            DATETIME = r.data["datetime"];

            // The key's presence alone turns on GMAP, and then gmap_type and gmap_zoom must also
            // be present.
            if ((r.data.ContainsKey("gmap_key")))
            {
                GMAP = true;
                GMAP_KEY = r.data["gmap_key"];
                GMAP_TYPE = r.data["gmap_type"];
                GMAP_ZOOM = r.data["gmap_zoom"];
            }

            // Relies on P2P as just set from "mode" above, so the SL-only keys are read only for a
            // non-P2P box.
            if (!P2P)
            {
                SL_SERVER = r.data["server"];
                SL_VPN = r.data["vpn"];
            }
        }


        /// <summary>
        /// CreateServiceVpn
        /// </summary>
        public static Dictionary<string, string> CreateServiceVpn()
        {
            // Loads the TLS material and the service connection settings into the static
            // properties, and also returns the raw dictionary to the caller.
            Logger.Add(LogLevel.Info, "LOADING Service vpn connection data...");

            apiGenericDictionary r = jsonResponse<apiGenericDictionary>(ApiParser.Call(API_METHOD.CLIENT_SERVICE, null, ""));
            Ta = r.data["ta"];
            Ca = r.data["ca"];
            Crt = r.data["crt"];
            Key = r.data["key"];
            // Convert.ToBoolean accepts only "true" or "false" in any letter case; a value such as
            // "1" throws a FormatException.
            AlreadyLogged = Convert.ToBoolean(r.data["already_logged"]);
            LoggedUser = r.data["logged_user"];
            Conf = r.data["conf"];
            // Parsed as a 16-bit integer and then widened; text outside the Int16 range throws an
            // OverflowException.
            Proto =  Convert.ToInt16(r.data["proto"]);
            return r.data;

        }

        /// <summary>
        /// Generic response parser
        /// </summary>
        public static T jsonResponse<T>(httpResponse request)
        {
            // The checks run in a fixed order: the transport status, then the API "response" code,
            // and only then full deserialization into T.
            ParserError = null;
            // A status of 0 means the transport succeeded; any other value is turned into readable
            // text by checkError and thrown.
            if (request.httpstatus != 0)
            {
                Logger.Add(LogLevel.Error, string.Format("HTTP STATUS ERROR {0}", request.httpstatus));
                Logger.Add(LogLevel.Error, string.Format("HTTP ERROR MESSAGE: {0}", request.error));
                throw new Exception(checkError(request.httpstatus));
            }
            JsonSerializerSettings settings = new JsonSerializerSettings();
            // Marking each error as handled lets deserialization continue past a bad member, so a
            // device list can come back with only ParserError recording the last failure.
            settings.Error = delegate (object currentObject, Newtonsoft.Json.Serialization.ErrorEventArgs errorContext)
            {
                Logger.Add(LogLevel.Error, "JSON ERROR: " + errorContext.ErrorContext.Path);
                Logger.Add(LogLevel.Error, "JSON ERROR: " + errorContext.ErrorContext.Error.Message);
                try
                {
                    // When the failing object is a Device, the message names it by tag, IMEI and
                    // MAC; if the cast fails, the catch keeps the raw serializer message.
                    Device d = (Device)errorContext.CurrentObject;

                    ParserError = string.Format("{0} IMEI {1} MAC {2}", d.tag, d.imei, d.mac);
                }
                catch
                {
                    ParserError = errorContext.ErrorContext.Error.Message;
                }
                errorContext.ErrorContext.Handled = true;
            };
            // The first property named "response" at any depth supplies the code; if it is
            // missing, LoadFragment yields 0, and checkResponse decides on that value before any
            // typed parsing.
            checkResponse(LoadFragment<int>("response", request.response));
            // Deserializes the whole body, not just the "data" part, so T must be an envelope type
            // such as apiGeneric or apiDevices.
            var api = JsonConvert.DeserializeObject<T>(request.response, settings);
            // A null result, for example from a body that is the literal null, is logged with the
            // raw text and thrown using the transport error text.
            if (api == null)
            {
                Logger.Add(LogLevel.Error, string.Format("JSON ERROR MESSAGE: {0}", request.error));
                Logger.Add(LogLevel.Error, string.Format("JSON ENCODING ERROR \r\n{0}\r\n", request.response));
                throw new Exception(request.error);
            }
            return api;
        }
        /// <summary>
        /// HTTP ERROR Code
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        private static string checkError(int code)
        {
            // Maps a non-zero transport code to a message ending with the code in brackets, e.g.
            // "Request canceled [n]"; codes not listed fall to the same text as
            // WEBREQ_UNKNOWN_ERROR.
            switch (code)
            {
                case VPNBOX.WEBREQ_NAME_RESOLUTION_FAILURE: return string.Format("Name resolution failure [{0}]", code);
                case VPNBOX.WEBREQ_CONNECT_FAILURE: return string.Format("Connection failure [{0}]", code);
                case VPNBOX.WEBREQ_RECEIVE_FAILURE: return string.Format("The remote server has not received a full response [{0}]", code);
                case VPNBOX.WEBREQ_SEND_FAILURE: return string.Format("The remote server has not received a full request [{0}]", code);
                case VPNBOX.WEBREQ_PIPELINE_FAILURE: return string.Format("Connection from pipeline closed before the response [{0}]", code);
                case VPNBOX.WEBREQ_REQUEST_CANCELED: return string.Format("Request canceled [{0}]", code);
                case VPNBOX.WEBREQ_PROTOCOL_ERROR: return string.Format("Authentication failed [{0}]", code);
                case VPNBOX.WEBREQ_CONNECTION_CLOSED: return string.Format("Connection closed [{0}]", code);
                case VPNBOX.WEBREQ_TRUST_FAILURE: return string.Format("Not possible to validate the certificate [{0}]", code);
                case VPNBOX.WEBREQ_SECURE_CHANNEL_FAILURE: return string.Format("Error in setting the SSL connection [{0}]", code);
                case VPNBOX.WEBREQ_SERVER_PROTOCOL_VIOLATION: return string.Format("Not valid HTTP response [{0}]", code);
                case VPNBOX.WEBREQ_KEEP_ALIVE_FAILURE: return string.Format("A connection with keep alive was unexpectedly closed [{0}]", code);
                case VPNBOX.WEBREQ_PENDING: return string.Format("Internal request still pending [{0}]", code);
                case VPNBOX.WEBREQ_TIMEOUT: return string.Format("No response until the timeout [{0}]", code);
                case VPNBOX.WEBREQ_PROXY_NAME_RESOLUTION_FAILURE: return string.Format("Host name not resolved by DNS [{0}]", code);
                case VPNBOX.WEBREQ_UNKNOWN_ERROR: return string.Format("Unknown execution error [{0}]", code);
                case VPNBOX.WEBREQ_MESSAGE_LENGTH_LIMIT_EXCEEDED: return string.Format("Message length limit reached [{0}]", code);
                case VPNBOX.WEBREQ_CACHE_ENTRY_NOT_FOUND: return string.Format("Cache value not found [{0}]", code);
                case VPNBOX.WEBREQ_REQUEST_PROHIBITED_BY_CACHE_POLICY: return string.Format("Request blocked by the cache policy [{0}]", code);
                case VPNBOX.WEBREQ_REQUEST_PROHIBITED_BY_PROXY: return string.Format("Request blocked by proxy [{0}]", code);
                default: return string.Format("Unknown execution error [{0}]", code);
            }
        }
        /// <summary>
        /// API ERROR Code
        /// </summary>
        /// <param name="code"></param>
        private static void checkResponse(int code)
        {
            // Returns only for VPNBOX.EXIT_SUCCESS; every other code, listed or not, throws, so a
            // caller that gets past this can rely on a success code.
            switch (code)
            {
                case VPNBOX.EXIT_SUCCESS: return;
                case VPNBOX.RETURN_ERROR: throw new Exception(string.Format("General execution error [{0}]", code));
                case VPNBOX.RETURN_INVALID_DATA: throw new Exception(string.Format("Error, invalid data sent [{0}]", code));
                case VPNBOX.RETURN_AUTHENTICATION_FAILED: throw new Exception(string.Format("Error, authentication fail [{0}]", code));
                case VPNBOX.RETURN_INSUFFICIENT_PERMISSION: throw new Exception(string.Format("Error, insufficient permission [{0}]", code));
                case VPNBOX.RETURN_QUERY_ERROR: throw new Exception(string.Format("Error, database error [{0}]", code));
                case VPNBOX.RETURN_RECORD_NOT_FOUND: throw new Exception(string.Format("Error, record not found [{0}]", code));
                default: throw new Exception(string.Format("Execution error [{0}]", code));
            }
        }
        /// <summary>
        /// Json Response Parser 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="propertyname"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static T LoadFragment<T>(string propertyname, string data)
        {
            // Streams tokens and stops at the first property whose name matches case-insensitively
            // at any nesting depth; if none matches, it returns default(T).
            try
            {
                using (var jsonStream = new JsonTextReader(new StringReader(data)))
                {
                    while (jsonStream.Read())
                    {
                        // For T = object, a matching "data": [...] deserializes to a JArray and
                        // "data": {...} to a JObject, which the device-list calls use to choose
                        // how to parse.
                        if (jsonStream.TokenType == JsonToken.PropertyName && jsonStream.Value.ToString().ToLower() == propertyname.ToLower())
                        {
                            // Moves from the property name to its value token, so Deserialize
                            // reads the value and not the name.
                            jsonStream.Read();
                            var serializer = new JsonSerializer();
                            return serializer.Deserialize<T>(jsonStream);
                        }
                    }
                    return default(T);
                }
            }
            catch
            {
                // Any failure, such as malformed JSON or a value that will not convert to T, is
                // logged with the full text and rethrown as a generic Exception naming only the
                // property.
                Logger.Add(LogLevel.Error, string.Format("JSON ERROR {0}", propertyname));
                Logger.Add(LogLevel.Error, string.Format("JSON ERROR DATA {0}", data));
                throw new Exception(string.Format("Error on json property {0}", propertyname));
            }
        }



        /// <summary>
        /// VpnBox Configuration
        /// </summary>
        /// <param name="title"></param>
        /// <param name="mode"></param>
        /// <param name="lan"></param>
        /// <param name="password"></param>
        /// <param name="device"></param>
        /// <param name="dhcp"></param>
        /// <param name="ip"></param>
        /// <param name="dns"></param>
        /// <param name="gw"></param>
        /// <param name="netmask"></param>
        public static void Config(string title, int mode, bool lan, string password, string device, bool dhcp, string ip, string dns, string gw, string netmask, string gmap_key, string gmap_zoom, string gmap_type)
        {
            // Sends the system configuration first and then, if asked, the device and supervisor
            // passwords; a failure in a later call leaves the earlier changes applied on the box.
            var d = new Dictionary<string, string>();
            Logger.Add(LogLevel.Info, "CONFIG...");
            d.Add("CONFIG", "2");
            d.Add("NAME", title);
            d.Add("MODE", mode.ToString());
            d.Add("LAN", lan ? "1" : "0");
            d.Add("GMAP_KEY", gmap_key);
            d.Add("GMAP_TYPE", gmap_type);
            d.Add("GMAP_ZOOM", gmap_zoom);

            // The network block, including the DHCP flag, is sent only when an IP is given, so
            // dhcp, netmask, gw and dns have no effect when ip is null or empty.
            if (ip != null && ip != "")
            {
                d.Add("IP", ip);
                d.Add("DHCP", dhcp ? "1" : "0");
                d.Add("NETMASK", netmask);
                d.Add("GW", gw);
                d.Add("DNS", dns);
            }
            
            // The typed response field is checked again here, after jsonResponse has already
            // checked the raw property.
            checkResponse(jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.SYSTEM_CONFIG_ALL, d, "")).response);

            // An empty string leaves the device password unchanged; a null argument throws here,
            // after the configuration call has already gone out.
            if (device.Length > 0)
            {
                Logger.Add(LogLevel.Info, "DEVICE PASSWORD...");
                // The same dictionary is reused, so it is cleared to keep the configuration keys
                // out of the password request.
                d.Clear();
                d.Add("password", EncodePassword(device));
                checkResponse(jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.UPDATE_USER, d, VPNBOX.DEVICE)).response);
            }

            if (password.Length > 0)
            {
                Logger.Add(LogLevel.Info, "SUPERVISOR PASSWORD...");

                d.Clear();
                d.Add("password", EncodePassword(password));
                checkResponse(jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.UPDATE_USER, d, VPNBOX.SUPERVISOR)).response);
            }

            // Local state changes only after every call succeeds; P2P becomes true only for a mode
            // value of 1.
            Client = false;
            P2P = mode == 1;
        }


        /// <summary>
        /// Get device by imei
        /// </summary>
        /// <param name="imei"></param>
        public static void GetDeviceBy(string imei)
        {
            // The parsed reply is discarded, so the only observable effect is an exception on a
            // transport or API error.
            Logger.Add(LogLevel.Info, "GET DEVICE BY IMEI...");
            jsonResponse<apiGenericDictionary>(ApiParser.Call(API_METHOD.SYSTEM_GET_DEVICE_BY, null, imei));
        }

        /// <summary>
        /// Returns def when the key is missing; Status passes the current DATETIME so that an
        /// absent key keeps the old value.
        /// </summary>
        private static string GetFromResponse(apiGenericDictionary response, string key, string def = null)
        {
            if (response.data.ContainsKey(key))
                return response.data[key];
            return def;
        }
        /// <summary>
        /// Get device status
        /// </summary>
        public static void Status()
        {
            Logger.Add(LogLevel.Info, "STATUS...");

            // The fields up to CURRENT_NETMASK are read with the indexer and must all be present,
            // or a KeyNotFoundException stops the refresh partway.
            var r = jsonResponse<apiGenericDictionary>(ApiParser.Call(API_METHOD.SYSTEM_STATUS, null, ""));


            DNS = r.data["DNS"];
            IP = r.data["IP"];
            GW = r.data["GW"];
            NetMask = r.data["NETMASK"];
            Name = r.data["NAME"];
            Load = r.data["LOAD"];
            RAM = r.data["RAM"];
            BW = r.data["BW"];
            TEMP = r.data["TEMP"];


            // Only the exact text "1" counts as true for these flags.
            DHCP = r.data["DHCP"] == "1";
            LAN = r.data["LAN"] == "1";
            CURRENT_IP = r.data["CURRENT_IP"];
            CURRENT_NETMASK =  r.data["CURRENT_NETMASK"];

            DATETIME = GetFromResponse(r, "DATETIME", DATETIME);

            if (r.data.ContainsKey("LICENSE_VALID"))
            {
                LICENSED_NEEDED = true;
                // Validity is a lowercase comparison with "true", while expiry uses
                // Convert.ToBoolean, which throws on any text other than true or false.
                LICENSE_VALID = r.data["LICENSE_VALID"].ToLower() == "true";
                // Parsed as Int16, so a device count beyond 32767 throws an OverflowException.
                LICENSE_DEVICES = Convert.ToInt16(r.data["LICENSE_DEVICES"]);
                LICENSE_NAME = r.data["LICENSE_NAME"];
                LICENSE_EXPIRED = Convert.ToBoolean(r.data["LICENSE_EXPIRED"]);
            }
            else
                LICENSED_NEEDED = false;

            // Status uses upper-case map keys, while Init reads the lower-case ones.
            if ((r.data.ContainsKey("GMAP_KEY")))
            {
                GMAP = true;
                GMAP_KEY = r.data["GMAP_KEY"];
                GMAP_TYPE = r.data["GMAP_TYPE"];
                GMAP_ZOOM = r.data["GMAP_ZOOM"];
            }


            // In P2P mode, or when the key is absent, BLACKLIST keeps its previous value.
            if (!P2P && r.data.ContainsKey("BLACKLIST"))
            {
                BLACKLIST = r.data["BLACKLIST"];
            }
        }

        /// <summary>
        /// Devices blacklist
        /// </summary>
        /// <returns></returns>
        public static List<IPAddr> Blacklist_test()
        {
            List<IPAddr> rv = new List<IPAddr>();

            foreach (string s in BLACKLIST.Split(new char[] { ',' }))
            {
                var t = s.Split(new char[] { '|' });
                if (t.Length == 2)
                {
                    rv.Add(new IPAddr { IP = t[0], Netmask = t[1] });
                }
            }
            return rv;
        }
        /// <summary>
        /// Blacklist add iplist
        /// </summary>
        public static void AddBlackList_test()
        {
            Logger.Add(LogLevel.Info, "BLACKLIST ADD...");

            // The local interface addresses become keys, so two interfaces with the same IP make
            // Dictionary.Add throw an ArgumentException before anything is sent.
            var d = new Dictionary<string, string>();

            foreach (IPAddr addr in HelperNetwork.NetworkInterfacesIpList())
            {
                d.Add(addr.IP, addr.Netmask);
            }

            // The returned httpResponse is not passed to jsonResponse, so API result codes do not
            // raise an exception here.
            ApiParser.Call(API_METHOD.SYSTEM_BLACKLIST_ADD, d, "");
        }

        public static void AddLicense(string license)
        {
            // The license text is sent Base64-encoded under the single key "license".
            Logger.Add(LogLevel.Info, "LICENSE ADD...");
            var d = new Dictionary<string, string>()
            {
                { "license", Base64(license) }
            };
            ApiParser.Call(API_METHOD.SYSTEM_LICENSE, d, "");
        }
        /// <summary>
        /// Get all users
        /// </summary>
        public static void UsersList()
        {
            Logger.Add(LogLevel.Info, "USER LIST...");
            // Replaces the whole cached list with the reply's data, or with null if the envelope
            // has none.
            Users = jsonResponse<apiUsers>(ApiParser.Call(API_METHOD.ALL_USERS, null, "")).data;
        }
        /// <summary>
        /// Get all groups
        /// </summary>
        public static void GroupList()
        {
            Logger.Add(LogLevel.Info, "GROUP LIST...");

            Groups = jsonResponse<apiGroups>(ApiParser.Call(API_METHOD.ALL_GROUPS, null, "")).data;
        }
        /// <summary>
        /// Update user username
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="groupid"></param>
        /// <param name="ip"></param>
        /// <param name="netmask"></param>
        public static void UpdateUser(string username, string password, int groupid, string ip, string netmask)
        {
            Logger.Add(LogLevel.Info, "UPDATE USER...");

            var d = new Dictionary<string, string>();
            // A null or empty password is left out, so the update keeps the current password;
            // group, ip and netmask are always sent.
            if (password != "" && password != null)
                d.Add("password", EncodePassword(password));
            d.Add("group", groupid.ToString());
            d.Add("ip", ip);
            d.Add("netmask", netmask);
            jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.UPDATE_USER, d, username));
        }
        /// <summary>
        /// Add user
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="groupid"></param>
        /// <param name="ip"></param>
        /// <param name="netmask"></param>
        public static void UsersAdd(string username, string password, int groupid, string ip, string netmask)
        {
            Logger.Add(LogLevel.Info, "USER ADD...");

            // The password is hashed while the dictionary is built, so a null password throws
            // before any request is made.
            var d = new Dictionary<string, string>()
            {
                { "username", username },
                { "password", EncodePassword(password) },
                { "group", groupid.ToString() },
                { "ip", ip },
                { "netmask", netmask }
            };
            jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.ADD_USER, d, ""));
        }
        /// <summary>
        /// Delete user
        /// </summary>
        /// <param name="username"></param>
        public static void UsersDelete(string username)
        {
            Logger.Add(LogLevel.Info, "USER DELETE...");
            // The username travels as the path argument; the request has no body.
            jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.DELETE_USER, null, username));
        }
        /// <summary>
        /// Delete Group
        /// </summary>
        /// <param name="groupid"></param>
        public static void GroupDelete(int groupid)
        {
            Logger.Add(LogLevel.Info, "GROUP DELETE...");
            jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.DELETE_GROUP, null, groupid.ToString()));
        }
        /// <summary>
        /// Add group
        /// </summary>
        /// <param name="group"></param>
        public static int GroupAdd(string group)
        {
            Logger.Add(LogLevel.Info, "GROUP ADD...");
            var d = new Dictionary<string, string>()
            {
                { "group", group }
            };
            // Returns the new group's id, parsed from data["id"] with Convert.ToInt32.
            return Convert.ToInt32(jsonResponse<apiGenericDictionary>(ApiParser.Call(API_METHOD.ADD_GROUP, d, "")).data["id"]);
        }
        /// <summary>
        /// Update group
        /// </summary>
        /// <param name="group"></param>
        /// <param name="name"></param>
        public static void GroupUpdate(int group, string name)
        {
            Logger.Add(LogLevel.Info, "GROUP UPDATE...");
            var d = new Dictionary<string, string>()
            {
                { "group", name }
            };
            // The group id goes in the path, and the new name is sent under the key "group".
            jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.UPDATE_GROUP, d, group.ToString()));
        }
        /// <summary>
        /// Devices in group
        /// </summary>
        /// <param name="group"></param>
        public static List<Device> GroupDevices(int group)
        {
            Logger.Add(LogLevel.Info, "GROUP DEVICE...");
            // A transport failure throws the raw error text here, not the checkError message
            // jsonResponse would build.
            var r = ApiParser.Call(API_METHOD.GROUP_DEVICES, null, group.ToString());
            if (r.httpstatus != 0)
            {
                throw new Exception(r.error);
            }
            // An array under "data" is parsed as devices; otherwise the generic parse still raises
            // any API error code, and a success reply gives an empty list.
            if (LoadFragment<object>("data", r.response) is JArray)
                return jsonResponse<apiDevices>(r).data;
            else
            {
                jsonResponse<apiGenericDictionary>(r);
                return new List<Device>();
            }
        }
        /// <summary>
        /// Get free device
        /// </summary>
        /// <param name="group"></param>
        public static List<Device> GroupFreeDevices(int group)
        {
            Logger.Add(LogLevel.Info, "GROUP FREE DEVICE...");
            // Same flow as GroupDevices, but asks for the devices that can still join the group.
            var r = ApiParser.Call(API_METHOD.GROUP_DEVICES_FREE, null, group.ToString());
            if (r.httpstatus != 0)
            {
                throw new Exception(r.error);
            }
            if (LoadFragment<object>("data", r.response) is JArray)
                return jsonResponse<apiDevices>(r).data;
            else
            {
                jsonResponse<apiGenericDictionary>(r);
                return new List<Device>();
            }
        }
        /// <summary>
        /// Associate device to group
        /// </summary>
        /// <param name="group"></param>
        /// <param name="device"></param>
        public static void GroupAssociate(int group, string device)
        {
            Logger.Add(LogLevel.Info, "GROUP ASSOCIATE...");
            // The path joins group and device with a slash, e.g. group 3 and device "abc" give
            // "3/abc".
            checkResponse(jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.GROUP_ASSOCIATE, null, group.ToString() + "/" + device)).response);
        }
        /// <summary>
        /// Delete association
        /// </summary>
        public static void GroupDisassociate(string association)
        {
            Logger.Add(LogLevel.Info, "GROUP DISASSOCIATE...");
            checkResponse(jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.GROUP_DISASSOCIATE, null, association)).response);
        }
        /// <summary>
        /// Get all devices
        /// </summary>
        public static List<Device> Devices()
        {
            Logger.Add(LogLevel.Info, "DEVICES...");

            var r = ApiParser.Call(API_METHOD.ALL_DEVICES, null, "");
            if (r.httpstatus != 0)
            {
                throw new Exception(r.error);
            }
            // The refresh time is recorded before the body is parsed, so it moves forward even if
            // the parse below throws.
            _lastcheck = DateTime.Now;
            if (LoadFragment<object>("data", r.response) is JArray)
                return jsonResponse<apiDevices>(r).data;
            else
            {
                jsonResponse<apiGenericDictionary>(r);
                return new List<Device>();
            }
        }
        /// <summary>
        /// Set device status
        /// </summary>
        /// <param name="device"></param>
        /// <param name="status"></param>
        public static void DeviceStatusUpdate(string device, int status)
        {
            Logger.Add(LogLevel.Info, "DEVICE STATUS UPDATE...");

            var d = new Dictionary<string, string>()
            {
                { "status", status.ToString() }
            };
            // Sends the same request as DeviceUpdateStatus: only the status value, to
            // DEVICE_UPDATE.
            jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.DEVICE_UPDATE, d, device));
        }
        /// <summary>
        /// Uptime rest device
        /// </summary>
        /// <param name="device"></param>
        public static void DeviceUptimeReset(string device)
        {
            Logger.Add(LogLevel.Info, "DEVICE UPTIME RESET...");
            jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.DEVICE_RESET_UPTIME, null, device));
        }
        /// <summary>
        /// Generic command
        /// </summary>
        /// <param name="device"></param>
        /// <param name="cmd"></param>
        /// <param name="code"></param>
        public static void DeviceCommand(string device, string cmd, string code)
        {
            Logger.Add(LogLevel.Info, "DEVICE COMMAND...");
            // Both arguments are dereferenced, so a null cmd or code throws a
            // NullReferenceException before sending.
            var d = new Dictionary<string, string>()
            {
                { "cmd", cmd.ToString() },
                { "code", code.ToString() }
            };
            jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.DEVICE_COMMAND, d, device));
        }
        /// <summary>
        /// Status update
        /// </summary>
        /// <param name="device"></param>
        /// <param name="status"></param>
        public static void DeviceUpdateStatus(string device, int status)
        {
            Logger.Add(LogLevel.Info, "DEVICE UPDATE...");
            var d = new Dictionary<string, string>()
            {
                { "status", status.ToString() }
            };
            jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.DEVICE_UPDATE, d, device));
        }
        /// <summary>
        /// Device update
        /// </summary>
        /// <param name="device"></param>
        /// <param name="ip"></param>
        public static void DeviceUpdateConfiguration(string device, string tag, string ip, string netmask, int l2 = (int)use_l2.OFF, string l2_start = null, string l2_end = null, string description = null, string lat = null, string lng = null)
        {
            // The tag is always sent; the other fields are added only under the conditions checked
            // below.
            Logger.Add(LogLevel.Info, "DEVICE UPDATE...");
            var d = new Dictionary<string, string>()
            {
                { "tag", tag }
            };

            // ip and netmask are sent only when HelperValidator accepts ip, so the box keeps its
            // current address otherwise.
            if (HelperValidator.IsValidString(ip))
            {
                d.Add("ip", ip);
                d.Add("netmask", netmask);
            }
            //// GMAP
            if (GMAP)
            {
                d.Add("description", description);
                d.Add("default_lat", lat);
                d.Add("default_lng", lng);
            }

            // Both modes send status ENABLED; only P2P mode also sends the layer-2 settings, with
            // l2 defaulting to use_l2.OFF.
            if (!P2P)
            {
                // ONNLY ENABLED
                d.Add("status", ((int)device_status.ENABLED).ToString());
            }
            else
            {
                d.Add("status", ((int)device_status.ENABLED).ToString());
                d.Add("l2", l2.ToString());
                d.Add("l2_start", l2_start);
                d.Add("l2_end", l2_end);
            }
            jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.DEVICE_UPDATE, d, device));
        }
        /// <summary>
        /// Delete device
        /// </summary>
        public static void DeviceDelete(string device)
        {
            Logger.Add(LogLevel.Info, "DEVICE DELETE...");
            jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.DEVICE_DELETE, null, device));
        }
        /// <summary>
        /// Upgrade device
        /// </summary>
        /// <param name="device"></param>
        /// <param name="filename"></param>
        public static void DeviceUpgrade(string device, string filename)
        {
            Logger.Add(LogLevel.Info, "DEVICE UPGRADE...");
            // The package name goes under the key "upgrade"; DeviceUpgradeAvailable lists the
            // names the box offers.
            var d = new Dictionary<string, string>()
            {
                { "upgrade", filename }
            };
            jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.DEVICE_UPGRADE, d, device));
        }
        /// <summary>
        /// Get upgrade packages
        /// </summary>
        public static List<string> DeviceUpgradeAvailable()
        {
            Logger.Add(LogLevel.Info, "DEVICE UPGRADE AVAILABLE...");
            // Returns the data list of the upgrade envelope as it was parsed.
            return jsonResponse<apiUpgrades>(ApiParser.Call(API_METHOD.DEVICE_UPGRADE_AVAILABLE, null, "")).data;
        }
        public static List<Device> ClientDevices()
        {
            Logger.Add(LogLevel.Info, "CLIENT DEVICE...");

            // Same array-or-empty flow and refresh stamp as Devices, but for the client's own
            // device list.
            var r = ApiParser.Call(API_METHOD.CLIENT_DEVICES_V2, null, "");
            if (r.httpstatus != 0)
            {
                throw new Exception(r.error);
            }
            _lastcheck = DateTime.Now;
            if (LoadFragment<object>("data", r.response) is JArray)
                return jsonResponse<apiDevices>(r).data;
            else
            {
                jsonResponse<apiGenericDictionary>(r);
                return new List<Device>();
            }
        }
        /// <summary>
        /// Register device
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="imei"></param>
        /// <param name="mac"></param>
        /// <param name="ip"></param>
        /// <param name="netmask"></param>
        public static string Register(string tag, string imei, string mac, string ip, string netmask)
        {
            Logger.Add(LogLevel.Info, "REGISTER DEVICE...");
            var d = new Dictionary<string, string>()
            {
                { "tag", tag },
                { "mac", mac },
                { "imei", imei },
                { "ip", ip },
                { "netmask", netmask }
            };
            // Returns the id the box assigned, as text; Polling, Connect and Disconnect take this
            // id.
            return jsonResponse<apiGenericDictionary>(ApiParser.Call(API_METHOD.CLIENT_DEVICE_REGISTER_V1, d, "")).data["id"];
        }
        /// <summary>
        /// Client polling
        /// </summary>
        /// <param name="id"></param>
        public static string Polling(string id)
        {
            Logger.Add(LogLevel.Info, "POLLING DEVICE...");
            // Returns only the "status" entry of the reply; a reply without it throws a
            // KeyNotFoundException.
            return jsonResponse<apiGenericDictionary>(ApiParser.Call(API_METHOD.CLIENT_DEVICE_POLL_V1, null, id)).data["status"];
        }
        /// <summary>
        /// Client polling with I/O status
        /// </summary>
        /// <param name="id"></param>
        public static string PollingIO(string id, Dictionary<string, io> io)
        {
            Logger.Add(LogLevel.Info, "POLLING IO DEVICE...");
            // Sends the same CLIENT_DEVICE_POLL_V1 request as Polling and returns the same status
            // entry.
            return jsonResponse<apiGenericDictionary>(ApiParser.Call(API_METHOD.CLIENT_DEVICE_POLL_V1, null, id)).data["status"];
        }

        /// <summary>
        /// Client polling for SL device
        /// </summary>
        /// <param name="id"></param>
        public static Dictionary<string, string> SLConfigPoll(string id)
        {
            Logger.Add(LogLevel.Info, "POLLING DEVICE...");
            // Uses the same poll request as Polling but returns the whole dictionary, so SL-mode
            // callers can read every key.
            return jsonResponse<apiGenericDictionary>(ApiParser.Call(API_METHOD.CLIENT_DEVICE_POLL_V1, null, id)).data;
        }
        /// <summary>
        /// Client disconnection timeout
        /// </summary>
        /// <param name="id"></param>
        public static Dictionary<string, string> Disconnect(string id)
        {
            Logger.Add(LogLevel.Info, "DISCONNECT DEVICE...");

            try
            {
                // Transport errors throw the raw error text; together with API errors they are
                // logged once below and rethrown with their stack intact.
                var r = ApiParser.Call(API_METHOD.CLIENT_DISCONNECT_V2, null, id);
                if (r.httpstatus != 0)
                {
                    throw new Exception(r.error);
                }
                return jsonResponse<apiGenericDictionary>(r).data;
            }
            catch (Exception e)
            {
                Logger.Add(LogLevel.Error, string.Format("GENERIC ERROR: {0}", e.Message));
                throw;
            }
        }
        /// <summary>
        /// Client connection
        /// </summary>
        /// <param name="id"></param>
        public static Dictionary<string, string> Connect(string id)
        {
            Logger.Add(LogLevel.Info, "CONNECT DEVICE...");

            // Same flow as Disconnect without the extra logging; returns the reply's data
            // dictionary.
            var r = ApiParser.Call(API_METHOD.CLIENT_CONNECT_V2, null, id);
            if (r.httpstatus != 0)
            {
                throw new Exception(r.error);
            }
            return jsonResponse<apiGenericDictionary>(r).data;
        }

        public static void Set(string id, Dictionary<string, string> data)
        {
            Logger.Add(LogLevel.Info, "SET DEVICE...");
            // The caller's dictionary is sent unchanged, with the id as the path argument.
            checkResponse(jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.CLIENT_SET, data, id)).response);
        }

        /// <summary>
        /// Get Logging
        /// </summary>
        public static Dictionary<string, string> Logging()
        {
            Logger.Add(LogLevel.Info, "LOGGING...");
            return jsonResponse<apiGenericDictionary>(ApiParser.Call(API_METHOD.SYSTEM_LOGS, null, "")).data;

        }

        /// <summary>
        /// DB backup
        /// </summary>
        public static string Backup()
        {
            Logger.Add(LogLevel.Info, "BACKUP...");
            // Returns the "backup" entry as text; Restore sends that text back under the same key.
            return jsonResponse<apiGenericDictionary>(ApiParser.Call(API_METHOD.SYSTEM_BACKUP, null, "")).data["backup"];
        }
        /// <summary>
        /// DB restore
        /// </summary>
        public static void Restore(string backup)
        {
            Logger.Add(LogLevel.Info, "RESTORE...");
            var d = new Dictionary<string, string>
            {
                { "backup", backup }
            };
            jsonResponse<apiGeneric>(ApiParser.Call(API_METHOD.SYSTEM_RESTORE, d, ""));
        }

        public static DateTime ServerTime()
        {
            // Parses DATETIME with the current culture; text without an offset is treated as UTC
            // by ToLocalTime, and "UNKNOWN" throws a FormatException.
            return Convert.ToDateTime(DATETIME).ToLocalTime();

        }
        public static double ServerTimeDiff()
        {
            // Whole minutes of difference in either direction, rounded down, e.g. a 2.5-minute gap
            // gives 2.
            return Math.Floor(Math.Abs((DateTime.Now - ServerTime()).TotalMinutes));
        }
        public static bool TimeNotSync()
        {
            // The checks on null and "UNKNOWN" come first, so ServerTime is not parsed before
            // DATETIME is known; only a difference strictly above the limit counts.
            return DATETIME != null && DATETIME != "UNKNOWN" && ServerTimeDiff() > VPNBOX.MAX_CLIENT_SERVER_TIME_DIFFERENCE;
        }


        /// <summary>
        /// VPN FIRMWARE VERSION IS GREATER THAN OR EQUAL TO VERSION PARAMETER
        /// </summary>
        /// <param name="version"></param>
        public static bool IsGte(string version)
        {
            var c = new Version(Version);
            var o = new Version(version);
            return c.CompareTo(o) >= 0;

        }

        public static bool CanUpgradeDevices()
        {
            // CompareTo greater than -1 is the same as greater than or equal, so the box's own
            // version counts as the minimum.
            var min = new Version(VPNBOX.DEVICE_UPGRADE_MINIMUM_VERSION);
            var current = new Version(Version);
            return (current.CompareTo(min) > -1);
        }
    }
}
