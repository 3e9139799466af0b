/*
 * Maps each API_METHOD to a URL path and an HTTP verb on ConnectionManager.Host, then sends it
 * through one shared request routine. That routine adds credential headers, writes an optional
 * JSON body and turns request failures into an httpResponse instead of throwing. The other classes
 * are response envelopes (an int response code plus data) and the Device model, whose computed
 * members turn raw fields into labels, colours, online state, firmware parts and alarm or GPS
 * readings for the UI. ConnectionManager's static Host, Username and Password are read on every
 * request, so they must be set before Call, and changing them redirects later calls, as TestApi
 * does when it switches accounts.
 */
using Newtonsoft.Json;

using it.dratefen.utility;

using it.dratefen.logger;

using System;

using System.Collections.Generic;

using System.Drawing;

using System.IO;

using System.Linq;

using System.Net;

using System.Net.NetworkInformation;

using System.Windows.Forms;

using System.Net.Security;

using System.Security.Cryptography.X509Certificates;

namespace it.dratefen.vpnbox.api
{
    /// <summary>
    /// Stateless gateway to the HTTP API: the only state is the static Debug switch, and every
    /// request is built from ConnectionManager's static settings at call time.
    /// </summary>
    public class ApiParser
    {
        /// <summary>
        /// Timeout in milliseconds for every request, whatever its verb: 20000 ms is 20 seconds,
        /// covering both request-stream and response waits.
        /// </summary>
        static private int POST_TIMEOUT = 20000;
        /// <summary>
        /// Codes stored in httpResponse.httpstatus by http; when a WebException is caught,
        /// httpstatus holds the numeric WebExceptionStatus instead of one of these.
        /// </summary>
        private const int RESULT_OK = 0;
        private const int RESULT_HTTP_ERROR = 1;
        private const int RESULT_HTTP_CODE_ERROR = 2;
        private const int RESULT_ERROR_READING_RESPONSE = 1;

        /// <summary>
        /// Process-wide flag; when false only errors are logged, and all INFO-level tracing of URL,
        /// verb, user and payload is skipped.
        /// </summary>
        static bool _debug = false;
        public static bool Debug
        {
            get { return _debug; }
            set { _debug = value; }
        }

        /// <summary>
        /// Builds the full URL from the host, a fixed path per method and the caller's methodparams
        /// suffix, then delegates to http. parameters, when given, becomes the JSON body for any
        /// verb; methodparams is appended as is, with no escaping, so callers pass ready-made path
        /// segments. Unmapped methods throw instead of returning an httpResponse.
        /// </summary>
        public static httpResponse Call(API_METHOD method, Dictionary<string, string> parameters = null, string methodparams = "")
        {
            string serveraddr = string.Format("https://{0}/", ConnectionManager.Host);
            string jsonData = null;

            if (Debug)
                Logger.Add(LogLevel.INFO, "API NAME " + method.ToString());

            // A null dictionary leaves jsonData null, which makes http send no body; otherwise
            // {"key":"value"} pairs are sent as a flat JSON object.
            if (parameters != null)
                jsonData = JsonConvert.SerializeObject(parameters);

            if (method == API_METHOD.CLIENT_SERVICE)
                return http(serveraddr + "client/service" + methodparams, "GET", jsonData);
            else if (method == API_METHOD.CLIENT_MODE)
                return http(serveraddr + "client/mode" + methodparams, "GET", jsonData);
            else if (method == API_METHOD.CLIENT_SET)
                return http(serveraddr + "/client/set/" + methodparams, "POST", jsonData);
            else if (method == API_METHOD.SYSTEM_CONFIG_ALL)
                return http(serveraddr + "admin/system" + methodparams, "POST", jsonData);
            else if (method == API_METHOD.SYSTEM_STATUS)
                return http(serveraddr + "admin/system" + methodparams, "GET", jsonData);
            else if (method == API_METHOD.SYSTEM_LOGS)
                return http(serveraddr + "admin/system/logging" + methodparams, "GET", jsonData);


            else if (method == API_METHOD.ALL_USERS)
                return http(serveraddr + "admin/users/" + methodparams, "GET", jsonData);
            else if (method == API_METHOD.UPDATE_USER)
                return http(serveraddr + "admin/users/" + methodparams, "POST", jsonData);
            else if (method == API_METHOD.ADD_USER)
                return http(serveraddr + "admin/users/" + methodparams, "POST", jsonData);
            else if (method == API_METHOD.DELETE_USER)
                return http(serveraddr + "admin/users/" + methodparams, "DELETE", jsonData);


            else if (method == API_METHOD.ALL_GROUPS)
                return http(serveraddr + "admin/groups/" + methodparams, "GET", jsonData);
            else if (method == API_METHOD.DELETE_GROUP)
                return http(serveraddr + "admin/groups/" + methodparams, "DELETE", jsonData);
            else if (method == API_METHOD.ADD_GROUP)
                return http(serveraddr + "admin/groups/" + methodparams, "POST", jsonData);
            else if (method == API_METHOD.UPDATE_GROUP)
                return http(serveraddr + "admin/groups/" + methodparams, "POST", jsonData);

            else if (method == API_METHOD.GROUP_DEVICES)
                return http(serveraddr + "admin/groups/devices/" + methodparams, "GET", jsonData);
            else if (method == API_METHOD.GROUP_DEVICES_FREE)
                return http(serveraddr + "admin/groups/devices-free/" + methodparams, "GET", jsonData);
            else if (method == API_METHOD.GROUP_ASSOCIATE)
                return http(serveraddr + "admin/groups/associate/" + methodparams, "POST", jsonData);
            else if (method == API_METHOD.GROUP_DISASSOCIATE)
                return http(serveraddr + "admin/groups/associate/" + methodparams, "DELETE", jsonData);

            else if (method == API_METHOD.ALL_DEVICES)
                return http(serveraddr + "admin/devices" + methodparams, "GET", jsonData);
            else if (method == API_METHOD.DEVICE_DELETE)
                return http(serveraddr + "admin/devices/" + methodparams, "DELETE", jsonData);
            else if (method == API_METHOD.DEVICE_UPDATE)
                return http(serveraddr + "admin/devices/" + methodparams, "POST", jsonData);
            else if (method == API_METHOD.DEVICE_RESET_UPTIME)
                return http(serveraddr + "admin/devices/reset/" + methodparams, "GET", jsonData);
            else if (method == API_METHOD.DEVICE_COMMAND)
                return http(serveraddr + "admin/devices/command/" + methodparams, "POST", jsonData);
            else if (method == API_METHOD.DEVICE_UPGRADE)
                return http(serveraddr + "admin/devices/upgrade/" + methodparams, "POST", jsonData);
            else if (method == API_METHOD.DEVICE_UPGRADE_AVAILABLE)
                return http(serveraddr + "admin/upgrade-available", "GET", jsonData);
            else if (method == API_METHOD.CLIENT_DEVICE_REGISTER_V1)
                return http(serveraddr + "client/devices/v1" + methodparams, "POST", jsonData);
            else if (method == API_METHOD.CLIENT_DEVICE_POLL_V1)
                return http(serveraddr + "client/devices/v1/" + methodparams, "POST", jsonData);
            else if (method == API_METHOD.CLIENT_DEVICES_V2)
                return http(serveraddr + "client/devices/v2" + methodparams, "GET", jsonData);
            else if (method == API_METHOD.CLIENT_CONNECT_V2)
                return http(serveraddr + "client/devices/v2/connect/" + methodparams, "GET", jsonData);
            else if (method == API_METHOD.CLIENT_DISCONNECT_V2)
                return http(serveraddr + "client/devices/v2/disconnect/" + methodparams, "GET", jsonData);

            else if (method == API_METHOD.SYSTEM_BACKUP)
                return http(serveraddr + "admin/system/backup" + methodparams, "GET", jsonData);
            else if (method == API_METHOD.SYSTEM_RESTORE)
                return http(serveraddr + "admin/system/restore" + methodparams, "POST", jsonData);
            else if (method == API_METHOD.SYSTEM_BLACKLIST_ADD)
                return http(serveraddr + "admin/system/blacklist", "POST", jsonData);
            else if (method == API_METHOD.SYSTEM_BLACKLIST_UPDATE)
                return http(serveraddr + "admin/system/blacklist/update", "POST", jsonData);
            else if (method == API_METHOD.SYSTEM_LICENSE)
                return http(serveraddr + "admin/system/license", "POST", jsonData);




            else if (method == API_METHOD.SYSTEM_GET_DEVICE_BY)
                return http(serveraddr + "admin/devices/by/" + methodparams, "GET", jsonData);

            // Reached only for enum values with no branch above; callers get an exception here,
            // unlike network failures, which come back inside httpResponse.
            throw new ArgumentOutOfRangeException("method", string.Format("No URL mapping defined for method {0}", method));
        }


        /// <summary>
        /// Sends one request and always returns an httpResponse: response is filled only on HTTP
        /// 200, and error holds a message otherwise. Exceptions are caught at two levels, so a
        /// failure while reading the body is told apart from a failure to connect or a rejected
        /// status.
        /// </summary>
        private static httpResponse http(string url, string method, string data)
        {
            httpResponse httpData = new httpResponse();

            // ServicePointManager is process-wide, so this restricts every later HttpWebRequest in
            // the application to TLS 1.2, not just this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // The outer try catches connection, timeout and HTTP-status failures; the inner try
            // catches only failures while reading the response body.
            try
            {
                if (Debug)
                    Logger.Add(LogLevel.INFO, "".PadLeft(100, '-'));

                if (url.Contains("//client/"))
                    url = url.Replace("//client", "/client");

                if (Debug)
                    Logger.Add(LogLevel.INFO, "URL " + url);

                if (Debug)
                    Logger.Add(LogLevel.INFO, "METHOD " + method);

                if (Debug)
                    Logger.Add(LogLevel.INFO, "USERNAME " + ConnectionManager.Username);

                // The password is only ever logged masked; an empty or null password logs as an
                // empty string, so the log still shows whether one was set.
                if (Debug)
                    Logger.Add(LogLevel.INFO, "PASSWORD " + (string.IsNullOrEmpty(ConnectionManager.Password) ? "" : "********"));


                // WebRequest.Create returns an HttpWebRequest for http and https URLs; any other
                // scheme would make this cast throw, which the general catch below turns into an
                // error result.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.Timeout = POST_TIMEOUT;
                req.ContentType = "application/json";
                // Disables caching so repeated status and device polls always reach the server
                // instead of returning stale responses.
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                // Credentials travel as custom headers on every request rather than as HTTP
                // authentication, using the header names defined in VPNBOX.
                req.Headers.Add(VPNBOX.HEADER_USERNAME, ConnectionManager.Username);
                req.Headers.Add(VPNBOX.HEADER_PASSWORD, ConnectionManager.Password);

                // The body must be fully written and its stream disposed before GetResponse;
                // disposing the writer flushes the JSON into the request stream.
                if (data != null)
                {
                    if (Debug)
                        Logger.Add(LogLevel.INFO, "DATA" + data);

                    // StreamWriter(Stream) encodes the JSON as UTF-8 without a byte order mark.
                    using (Stream stream = req.GetRequestStream())
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        writer.Write(data);
                    }
                }
                else
                {
                    if (Debug)
                        Logger.Add(LogLevel.INFO, "DATA NULL");
                }



                // For 4xx/5xx status codes and timeouts, HttpWebRequest.GetResponse throws
                // WebException, so those cases end in the WebException catch, not in the non-OK
                // branch below.
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                HttpStatusCode statusCode = resp.StatusCode;
                using (Stream stream = resp.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    // Separates body-read failures so they get RESULT_ERROR_READING_RESPONSE
                    // instead of a WebExceptionStatus value.
                    try
                    {
                        string response = reader.ReadToEnd();
                        // Only exactly 200 counts as success; other non-throwing codes such as 201
                        // or 204 are reported as RESULT_HTTP_CODE_ERROR with the server's status
                        // description, and their body is discarded.
                        if (statusCode == HttpStatusCode.OK)
                        {
                            httpData.httpstatus = RESULT_OK;
                            httpData.response = response;

                            if (Debug)
                                Logger.Add(LogLevel.INFO, "HTTP OK");

                            if (Debug)
                                Logger.Add(LogLevel.INFO, "RESPONSE: " + response);
                        }
                        else
                        {
                            httpData.httpstatus = RESULT_HTTP_CODE_ERROR;
                            httpData.error = string.Format("HTTP ERROR: {0}", resp.StatusDescription);

                            if (Debug)
                                Logger.Add(LogLevel.INFO, "HTTP ERROR STATUS CODE: " + statusCode.ToString());

                            if (Debug)
                                Logger.Add(LogLevel.INFO, "HTTP ERROR DESCRIPTION: " + resp.StatusDescription);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors here are logged at ERROR level whatever the Debug setting.
                        httpData.httpstatus = RESULT_ERROR_READING_RESPONSE;
                        httpData.error = ex.Message;

                        Logger.Add(LogLevel.ERROR, ex.Message, ex);
                    }
                }
            }
            catch (WebException ex)
            {
                // Stores the WebExceptionStatus as an int, e.g. ProtocolError for an HTTP error
                // status or Timeout once POST_TIMEOUT expires, so callers can tell transport
                // failures apart.
                httpData.httpstatus = (int)ex.Status;
                httpData.error = ex.Message;

                Logger.Add(LogLevel.ERROR, string.Format("{0} - {1}", ex.Status, ex.Message), ex);
            }
            catch (Exception ex)
            {
                // Any other failure, such as a malformed URL or an invalid header value, is
                // reported with the reading-error code.
                httpData.httpstatus = RESULT_ERROR_READING_RESPONSE;
                httpData.error = ex.Message;

                Logger.Add(LogLevel.ERROR, ex.Message, ex);
            }

            // Never null: callers check httpstatus for RESULT_OK (0) before using response.
            return httpData;
        }
    }

    /// <summary>
    /// Envelope for replies that carry only a numeric result code.
    /// </summary>
    public class apiGeneric
    {
        public int response { get; set; }
    }

    /// <summary>
    /// Envelope whose data is a flat string-to-string map.
    /// </summary>
    public class apiGenericDictionary
    {
        public int response { get; set; }
        public Dictionary<string, string> data { get; set; }
    }

    /// <summary>
    /// A user record as listed in apiUsers.data.
    /// </summary>
    public class User
    {
        public string username { get; set; }
        public string group_id { get; set; }

        public string group { get; set; }

        public string permission { get; set; }

        public string vpn { get; set; }
        public string ip { get; set; }
        public string netmask { get; set; }

        /// <summary>
        /// Display label built only from the vpn field; ip and netmask are not used.
        /// </summary>
        public string Network()
        {
            return string.Format("VPN {0}", vpn);
        }
    }
    /// <summary>
    /// Envelope for the user list.
    /// </summary>
    public class apiUsers
    {
        public int response { get; set; }
        public List<User> data { get; set; }
    }

    /// <summary>
    /// Envelope whose data is a list of plain strings, such as upgrade names.
    /// </summary>
    public class apiUpgrades
    {
        public int response { get; set; }
        public List<string> data { get; set; }
    }

    /// <summary>
    /// Group record with a numeric id, which the group calls in TestApi pass back to the server.
    /// </summary>
    public class Group
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Envelope for the group list.
    /// </summary>
    public class apiGroups
    {
        public int response { get; set; }
        public List<Group> data { get; set; }
    }

    /// <summary>
    /// Envelope for the device list; each element is a Device.
    /// </summary>
    public class apiDevices
    {
        public int response { get; set; }
        public List<Device> data { get; set; }
    }

    /// <summary>
    /// Device record as listed in apiDevices.data, plus computed members that derive display text,
    /// colours, online state, addresses and alarm or GPS data from the raw fields. Several members
    /// read static state on VPNBox (P2P mode, LastRefresh) and constants on VPNBOX, so their
    /// results depend on that global state at the moment they are read.
    /// </summary>
    public class Device
    {
        public string id { get; set; }
        public string mac { get; set; }
        public string imei { get; set; }
        public string tag { get; set; }
        public string seen { get; set; }
        public string port { get; set; }
        public string ip { get; set; }
        public string netmask { get; set; }
        public string vpn { get; set; }
        /// <summary>
        /// Defaults to empty, so a record without this field reads as not supporting the service
        /// VPN instead of null.
        /// </summary>
        public string serviceConnected { get; set; } = string.Empty;
        public int status { get; set; }
        public int groups { get; set; }
        public bool up { get; set; }
        public string logged_user { get; set; }
        public int mobile_sig_lvl { get; set; }
        public int conn_uptime { get; set; }
        public string conn_last_reconnect { get; set; }
        public int conn_recconnect_count { get; set; }
        /// <summary>
        /// Per-port I/O entries keyed by port name; the entry under the lowercase key "gps" carries
        /// the position fields, and the other entries carry alarm status and configuration.
        /// </summary>
        public Dictionary<string, io> io { get; set; }
        public int l2 { get; set; }
        public string l2_start { get; set; }
        public string l2_end { get; set; }
        public int hwver { get; set; }
        public string fwver { get; set; }
        public string prodname { get; set; }
        public int ethmode { get; set; }
        /// <summary>
        /// When true, Online trusts mqttConnected and ignores the seen timestamp.
        /// </summary>
        public bool mqtt { get; set; }
        public bool mqttConnected { get; set; }
        public bool bridge { get; set; }
        public string description { get; set; }
        public string default_lat { get; set; }
        public string default_lng { get; set; }

        public bool HasVerData { get { return fwver != null; } }
        public bool HasLanWan { get { return ethmode == 1; } } // 1:LANWAN 0:SWITCH
        /// <summary>
        /// Layer-2 access needs LAN/WAN mode and a known firmware string; PingIP, OpenWebAdmin and
        /// PingTest all use this test.
        /// </summary>
        public bool HasL2 { get { return HasLanWan && fwver != null; } }
        public bool HasIO { get { return io != null; } }

        /// <summary>
        /// In P2P mode a bridged layer-2 device is reached on its LAN ip; every other case uses the
        /// vpn address.
        /// </summary>
        public string PingIP
        {
            get
            {
                if (VPNBox.P2P)
                {
                    if (HasL2 && bridge)
                        return ip;
                    else
                        return vpn;
                }
                else
                {
                    return vpn;
                }
            }
        }

        /// <summary>
        /// Text before the first underscore of fwver: "X_320_Y-1.2.3" gives "X". A null fwver
        /// throws inside the try and yields "SWUNKN".
        /// </summary>
        public string Model
        {
            get
            {
                try
                {
                    return fwver.Split('_')[0];
                }
                catch
                {
                    return "SWUNKN";
                }
            }
        }

        /// <summary>
        /// Second underscore-separated part parsed as an integer: "X_320_Y-1.2.3" gives 320. A
        /// missing or non-numeric part yields 0, which makes Upgradable return false.
        /// </summary>
        public int FwNbPart
        {
            get
            {
                try
                {
                    return Convert.ToInt32(fwver.Split('_')[1]);
                }
                catch
                {
                    return 0;
                }
            }
        }

        public string FwRevPart
        {
            get
            {
                try
                {
                    return fwver.Split('-')[1];
                }
                catch
                {
                    return "0.0.0.0";
                }
            }
        }

        public string fwverToString()
        {
            return fwver == null ? "UNKNOWN" : fwver;
        }

        /// <summary>
        /// The null and HasGPS checks come first because GPS returns null when there is no "gps"
        /// entry.
        /// </summary>
        public bool GpSIsValid
        {
            get
            {
                if (io == null || !HasGPS)
                    return false;

                return GPS.valid;
            }
        }

        /// <summary>
        /// Falls back to default_lat when there is no GPS entry or it has no valid fix, so the
        /// "Fixing..." text from gps is never returned here.
        /// </summary>
        public string Latitude
        {
            get
            {
                if (io == null || !HasGPS)
                    return default_lat;

                if (GPS.valid)
                    return GPS.latToString;
                else
                    return default_lat;
            }
        }

        public string Longitude
        {
            get
            {
                if (io == null || !HasGPS)
                    return default_lng;

                if (GPS.valid)
                    return GPS.lngToString;
                else
                    return default_lng;
            }
        }

        /// <summary>
        /// Gated on fwver instead of hwver: a device with no firmware string reports UNKNOWN even
        /// when hwver is set.
        /// </summary>
        public string hwverToString()
        {
            if (fwver == null)
                return "UNKNOWN";

            switch (hwver)
            {
                case 0: return "Z-TWS4, Z-PASS1/2/2-S, SMART-DISPLAY, R-PASS";
                case 1: return "S6001-RTU";
                case 2: return "Z-TWS4 R01, Z-PASS1/2/2-S R01";
                case 3: return "Z-TWS4 R02, Z-PASS/1/2/2-S R02";
                default: return "UNKNOWN";
            }
        }
        /// <summary>
        /// Display name for an exact, case-sensitive pair of prodname and hwver; the first matching
        /// pair wins, and any other combination, including a null prodname, gives "NA".
        /// </summary>
        public string prodnameToString()
        {
            if (prodname == "SMART-DISPLAY" && hwver == 0)
                return "SMART-DISPLAY";

            if (prodname == "R-PASS" && hwver == 0)
                return "R-PASS";

            if (prodname == "Z-TWS4" && hwver == 0)
                return "Z-TWS4";

            if (prodname == "Z-TWS4" && hwver == 2)
                return "Z-TWS4-R01";

            if (prodname == "Z-TWS4" && hwver == 3)
                return "Z-TWS4-IO";

            if (prodname == "Z-PASS2-S" && hwver == 0)
                return "Z-PASS2-S";

            if (prodname == "Z-PASS2-S" && hwver == 2)
                return "Z-PASS2-S-R01";

            if (prodname == "Z-PASS2-S" && hwver == 3)
                return "Z-PASS2-S-IO";

            if (prodname == "S6001-RTU" && hwver == 1)
                return "S6001-RTU";



            if (prodname == "Z-PASS" && hwver == 0)
                return "Z-PASS1/Z-PASS2";

            if (prodname == "Z-PASS" && hwver == 2)
                return "Z-PASS1-R01/Z-PASS2-R01";

            if (prodname == "Z-PASS" && hwver == 3)
                return "Z-PASS1-R02/Z-PASS2-IO";


            if (prodname == "Z-PASS1" && hwver == 0)
                return "Z-PASS1";

            if (prodname == "Z-PASS1" && hwver == 2)
                return "Z-PASS1-R01";

            if (prodname == "Z-PASS1" && hwver == 3)
                return "Z-PASS1-IO";



            if (prodname == "Z-PASS2" && hwver == 0)
                return "Z-PASS2";

            if (prodname == "Z-PASS2" && hwver == 2)
                return "Z-PASS2-R01";

            if (prodname == "Z-PASS2" && hwver == 3)
                return "Z-PASS2-IO";

            return "NA";
        }


        /// <summary>
        /// 0 and 1 are the only known modes, matching the convention noted on HasLanWan.
        /// </summary>
        public string ethmodeToString()
        {
            switch (ethmode)
            {
                case 0: return "Switch";
                case 1: return "LAN/WAN";
                default: return "UNKNOWN";
            }
        }

        /// <summary>
        /// Parses with the current culture, then converts to local time; a string without offset
        /// information is treated as UTC by ToLocalTime. A null string gives DateTime.MinValue.
        /// </summary>
        private DateTime ConvertDate(string date)
        {
            DateTime dt;

            try
            {
                dt = Convert.ToDateTime(date);

                // set local
                dt = dt.ToLocalTime();
            }
            catch
            {
                // Unparsable text gives the default DateTime instead of throwing, so callers must
                // not treat the result as a real timestamp.
                dt = new DateTime();
            }

            return dt;
        }

        public string Configuration()
        {
            if (VPNBox.P2P)
            {
                if (HelperValidator.IsValidString(port))
                {
                    if (l2 == 1)
                        return string.Format("Port: {0} network {1}/{2} - LAYER 2", port, ip, netmask);
                    else
                        return string.Format("Port: {0} network {1}/{2} (VPN {3})", port, ip, netmask, vpn);
                }
                else
                {
                    return "NO CONFIGURATION";
                }
            }
            else
            {
                // ip and netmask are validated as one concatenated string before the network line
                // is built.
                if (HelperValidator.IsValidString(netmask + ip))
                    return string.Format("Network {0}/{1} (VPN {2})", ip, netmask, vpn);
                else
                    return "NO CONFIGURATION";
            }
        }

        /// <summary>
        /// MQTT devices report connection state directly; the others count as online when last seen
        /// recently enough. Any parsing failure, including a null seen, makes the device offline.
        /// </summary>
        public bool Online()
        {
            try
            {
                if (mqtt)
                {
                    return mqttConnected;
                }
                else
                {
                    // Threshold in seconds; upgrading devices are judged by the separate upgrade
                    // timeout because they may stop reporting while they flash.
                    int onlineRecency = VPNBOX.DEVICE_SEEN_TIMEOUT;

                    if (Upgrading())
                        onlineRecency = VPNBOX.DEVICE_SEEN_UPGRADE_TIMEOUT;

                    // Measured against VPNBox.LastRefresh, not the current time, so the result
                    // stays stable between refreshes. Example: seen 30 s before the last refresh
                    // with a 60 s threshold is online.
                    DateTime deviceSeen = Convert.ToDateTime(seen).ToLocalTime();
                    return (VPNBox.LastRefresh - deviceSeen).TotalSeconds <= onlineRecency;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Support is signalled only by the field being present and non-empty.
        /// </summary>
        public bool IsServiceVPNSupported()
        {
            return !string.IsNullOrEmpty(serviceConnected);
        }
        /// <summary>
        /// Convert.ToBoolean accepts "true" or "false" in any case; any other text throws
        /// FormatException, which is not caught here.
        /// </summary>
        public bool IsServiceVPNActive()
        {
            return IsServiceVPNSupported() && Convert.ToBoolean(serviceConnected);
        }
        /// <summary>
        /// bridge decides whether the LAN ip is used instead of the VPN address.
        /// </summary>
        public bool UseLocalAddress()
        {
            return bridge;
        }
        /// <summary>
        /// Local-time view of seen; it is MinValue or the default DateTime when the text is missing
        /// or unparsable.
        /// </summary>
        public DateTime Seen()
        {
            return ConvertDate(seen);
        }

        /// <summary>
        /// Switch labels are VPNBOX constants, so they must stay compile-time constants with
        /// distinct values; unlisted codes show "UNKNOWN".
        /// </summary>
        public string Status()
        {
            switch (status)
            {
                case VPNBOX.DEVICE_STATUS_NEW: return "NEW";
                case VPNBOX.DEVICE_STATUS_CONFIGURATION_UPDATED: return "CONFIGURING...";
                case VPNBOX.DEVICE_STATUS_CONFIGURED: return "CONFIGURED";
                case VPNBOX.DEVICE_STATUS_BAN: return "DISABLED";
                case VPNBOX.DEVICE_STATUS_UPGRADE: return "SENDING UPGRADE";
                case VPNBOX.DEVICE_STATUS_DOWNLOADED: return "UPGRADING...";
                case VPNBOX.DEVICE_STATUS_UPGRADE_FAILED: return "UPGRADE FAILED";
                case VPNBOX.DEVICE_STATUS_DOWNLOADING: return "DOWNLOADING UPGRADE";
                case VPNBOX.DEVICE_STATUS_DEVICE_UPGRADE_FAILED: return "DEVICE UPGRADE FAILED";
                case VPNBOX.DEVICE_STATUS_DEVICE_UPGRADE_TIMEOUT: return "UPGRADE TIMEOUT";
                case VPNBOX.DEVICE_STATUS_DISCONNECTED: return "DISCONNECTED";
                default: return "UNKNOWN";
            }
        }

        /// <summary>
        /// Upgrades count as configuring, so this is true for the configuration-updated status and
        /// for the three upgrade-in-progress statuses.
        /// </summary>
        public bool IsConfiguring()
        {
            return status == VPNBOX.DEVICE_STATUS_CONFIGURATION_UPDATED || Upgrading();
        }

        /// <summary>
        /// Only the in-progress upgrade statuses count; the failed and timed-out upgrade statuses
        /// do not.
        /// </summary>
        public bool Upgrading()
        {
            return new[] { VPNBOX.DEVICE_STATUS_UPGRADE, VPNBOX.DEVICE_STATUS_DOWNLOADED, VPNBOX.DEVICE_STATUS_DOWNLOADING }.Contains(status);
        }

        /// <summary>
        /// Each product family has its own minimum firmware build number; unknown product names, or
        /// an unparsable build (FwNbPart 0), are never upgradable.
        /// </summary>
        public bool Upgradable()
        {
            if (prodname == "Z-PASS1" || prodname == "Z-PASS2")
            {
                if (FwNbPart >= 320)
                    return true;
            }

            if (prodname == "Z-TWS4" || prodname == "Z-PASS2-S" || prodname == "S6001-RTU")
            {
                if (FwNbPart >= 282)
                    return true;
            }

            if (prodname == "SMART-DISPLAY" || prodname == "R-PASS")
            {
                if (FwNbPart >= 112)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Picks a colour from the status, then overrides it with red for offline devices.
        /// Upgrading devices skip that override and show YellowGreen or IndianRed by their online
        /// state instead. An unlisted status stays DarkGray only while online.
        /// </summary>
        public Color ForeColor()
        {
            bool upgrading = false;
            Color color = Color.DarkGray;

            switch (status)
            {
                case VPNBOX.DEVICE_STATUS_NEW: color = Color.Orange; break;
                case VPNBOX.DEVICE_STATUS_CONFIGURED: color = Color.ForestGreen; break;
                case VPNBOX.DEVICE_STATUS_CONFIGURATION_UPDATED: color = Color.YellowGreen; break;
                case VPNBOX.DEVICE_STATUS_BAN: color = Color.Black; break;
                case VPNBOX.DEVICE_STATUS_UPGRADE:
                case VPNBOX.DEVICE_STATUS_DOWNLOADED:
                case VPNBOX.DEVICE_STATUS_DOWNLOADING:
                    color = Online() ? Color.YellowGreen : Color.IndianRed;
                    upgrading = true;
                    break;
                case VPNBOX.DEVICE_STATUS_UPGRADE_FAILED:
                case VPNBOX.DEVICE_STATUS_DEVICE_UPGRADE_FAILED:
                case VPNBOX.DEVICE_STATUS_DEVICE_UPGRADE_TIMEOUT: color = Color.IndianRed; break;
            }

            // Online() runs a second time here and may run a third time for upgrading devices, so
            // each call re-parses seen.
            if (!Online() && !upgrading)
                color = Color.Red;

            return color;
        }
        /// <summary>
        /// Constant text colour for selected rows, whatever the status.
        /// </summary>
        public Color SelectionForeColor()
        {
            return Color.White;
        }

        /// <summary>
        /// Both conditions are needed: a configured device that stopped reporting is not ready.
        /// </summary>
        public bool Ready()
        {
            return Online() && status == VPNBOX.DEVICE_STATUS_CONFIGURED;
        }


        String GetWebServerAddress()
        {
            if (new Version(FwRevPart) < new Version(VPNBox.MIN_PASS_FAMILY_HTTPS_FWVER))
                return "http://{0}:8080";

            return "https://{0}";

        }
        /// <summary>
        /// Chooses the address as PingIP does, pings it, and opens the device's web page only after
        /// a successful reply; a missing address, failed ping or any exception returns false.
        /// </summary>
        public bool OpenWebAdmin()
        {
            try
            {
                string address = null;

                if (VPNBox.P2P)
                {
                    if (HasL2 && UseLocalAddress())
                        address = ip;
                    else
                        address = vpn;
                }
                else
                {
                    address = vpn;
                }

                if (string.IsNullOrEmpty(address))
                    return false;

                // Ping.Send(string) waits up to its default timeout of 5 seconds, blocking the
                // calling thread.
                using (Ping ping = new Ping())
                {
                    PingReply reply = ping.Send(address);

                    if (reply.Status == IPStatus.Success)
                    {
                        // Starting a URL as a process hands it to the system's default browser.
                        System.Diagnostics.Process.Start(string.Format(GetWebServerAddress(), address));
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Unlike OpenWebAdmin, a missing vpn falls back to VPNBOX.DEFAULT_DEVICE_PTP_VPN_ADDRESS,
        /// so only an empty result from the L2 branch makes this return false without pinging.
        /// </summary>
        public bool PingTest()
        {
            try
            {
                string address = !string.IsNullOrEmpty(vpn) ? vpn : VPNBOX.DEFAULT_DEVICE_PTP_VPN_ADDRESS;

                if (VPNBox.P2P)
                {
                    if (HasL2 && UseLocalAddress())
                        address = ip;
                }

                if (string.IsNullOrEmpty(address))
                    return false;

                using (Ping ping = new Ping())
                {
                    PingReply reply = ping.Send(address);

                    return reply.Status == IPStatus.Success;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Offline devices show "-". Sentinel codes get labels, and any other level is shown out of
        /// 7: level 5 gives "5/7".
        /// </summary>
        public string Signal()
        {
            if (Online())
            {
                switch (mobile_sig_lvl)
                {
                    case VPNBOX.DEVICE_SIGNAL_UNASSIGNED: return "-";
                    case VPNBOX.DEVICE_SIGNAL_UNSUPPORTED: return "UNSUPPORTED";
                    case VPNBOX.DEVICE_SIGNAL_NO_MODEM: return "NO MODEM";
                    case VPNBOX.DEVICE_SIGNAL_NO_NET: return "NOT REG";
                    default: return string.Format("{0}/7", mobile_sig_lvl);
                }
            }

            return "-";
        }

        /// <summary>
        /// conn_uptime is in minutes; hh:mm drops whole days, so days are prefixed separately.
        /// Example: 3000 minutes gives "02:00" from the TimeSpan, and 3000 / 1440 = 2 days, so the
        /// result is "02:02:00".
        /// </summary>
        public string Uptime()
        {
            if (Online())
            {
                string upstringconv = TimeSpan.FromMinutes(conn_uptime).ToString(@"hh\:mm");
                DateTime conn_last_reconnect_date = ConvertDate(conn_last_reconnect);

                if (conn_uptime > 1440)
                    upstringconv = (conn_uptime / 1440).ToString().PadLeft(2, '0') + ":" + upstringconv;

                // Argument order differs from placeholder order: {0} is the last reconnect, {2}
                // the reconnect count and {1} the uptime; a null reconnect time shows "never ".
                return string.Format("Last {0}, N {2} (up {1})", conn_last_reconnect == null ? "never " : conn_last_reconnect_date.ToString(), upstringconv, conn_recconnect_count);
            }

            return "-";
        }

        /// <summary>
        /// Uses the first I/O entry configured as a local alarm; STS is true only for the ON state.
        /// </summary>
        public bool Alarm
        {
            get
            {
                if (io == null)
                    return false;

                foreach (var entry in io.Values)
                {
                    if (entry.cfg == VPNBOX.IO_LOCAL_ALARM)
                        return entry.STS();
                }

                return false;
            }
        }

        /// <summary>
        /// Returns the raw sts of the alarm entry. IO_ALARM_NOT_PRESENT means there is no I/O data;
        /// IO_ALARM_NOT_CONFIG means no port is configured as an alarm.
        /// </summary>
        public int AlarmIcon
        {
            get
            {
                if (io == null)
                    return VPNBOX.IO_ALARM_NOT_PRESENT;

                foreach (var entry in io.Values)
                {
                    if (entry.cfg == VPNBOX.IO_LOCAL_ALARM)
                        return entry.sts;
                }

                return VPNBOX.IO_ALARM_NOT_CONFIG;
            }
        }

        /// <summary>
        /// Keys are looked up upper-cased, so "di1" finds "DI1"; a null id throws
        /// NullReferenceException.
        /// </summary>
        public int ToAlarmIcon(string id)
        {
            if (io == null)
                return VPNBOX.IO_ALARM_NOT_PRESENT;

            if (io.ContainsKey(id.ToUpper()))
                return io[id.ToUpper()].sts;

            return VPNBOX.IO_ALARM_NOT_CONFIG;
        }

        /// <summary>
        /// "NP" means no I/O data and "NA" means no alarm-configured port, mirroring AlarmIcon's
        /// two sentinels.
        /// </summary>
        public string AlarmLabel
        {
            get
            {
                if (io == null)
                    return "NP";

                foreach (var entry in io.Values)
                {
                    if (entry.cfg == VPNBOX.IO_LOCAL_ALARM)
                        return entry.STSToString();
                }

                return "NA";
            }
        }

        /// <summary>
        /// Gray covers both the no-I/O and the no-alarm-port cases.
        /// </summary>
        public Color AlarmColor
        {
            get
            {
                if (io == null)
                    return Color.Gray;

                foreach (var entry in io.Values)
                {
                    if (entry.cfg == VPNBOX.IO_LOCAL_ALARM)
                        return entry.STSToColor();
                }

                return Color.Gray;
            }
        }

        /// <summary>
        /// An empty io map counts as having no ports, like a null one.
        /// </summary>
        public bool HasIOPorts
        {
            get
            {
                if (io == null)
                    return false;

                return io.Count > 0;
            }
        }

        /// <summary>
        /// The GPS key is the lowercase "gps", unlike the upper-cased lookups in ToAlarmIcon.
        /// </summary>
        public bool HasGPS
        {
            get
            {
                return HasIOPorts && io.ContainsKey("gps");
            }
        }

        /// <summary>
        /// Builds a new gps snapshot on every access, with is_valid == 1 mapped to valid; it is
        /// null when there are no ports or no "gps" entry.
        /// </summary>
        public gps GPS
        {
            get
            {
                if (HasIOPorts)
                {
                    if (io.ContainsKey("gps"))
                    {
                        return new gps
                        {
                            valid = io["gps"].is_valid == 1,
                            lat = io["gps"].lat,
                            lng = io["gps"].lng
                        };
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Snapshot of one GPS reading with display helpers.
        /// </summary>
        public class gps
        {
            public bool valid { get; set; }
            public double lat { get; set; }
            public double lng { get; set; }

            public string latToString
            {
                get
                {
                    // double.ToString uses the current culture, which may write a decimal comma;
                    // replacing it keeps coordinates usable in the map URL, e.g. "45,5" becomes
                    // "45.5".
                    return valid ? lat.ToString().Replace(",", ".") : "Fixing...";
                }
            }

            public string lngToString
            {
                get
                {
                    return valid ? lng.ToString().Replace(",", ".") : "Fixing...";
                }
            }

            /// <summary>
            /// Green for a valid fix, orange while still fixing.
            /// </summary>
            public Color ToColor()
            {
                return valid ? Color.ForestGreen : Color.Orange;
            }

            /// <summary>
            /// Does nothing without a fix, so no map opens with the "Fixing..." text in the query.
            /// </summary>
            public void OpenMap()
            {
                if (valid)
                    System.Diagnostics.Process.Start(string.Format("http://maps.google.com/maps?q={0},{1}", latToString, lngToString));
            }
        }
    }

    /// <summary>
    /// One port's state: sts and cfg are codes compared with VPNBOX constants, and is_valid, lat
    /// and lng are filled only for the GPS entry.
    /// </summary>
    public class io
    {
        public int sts { get; set; }
        public int cfg { get; set; }
        public int is_valid { get; set; }
        public double lat { get; set; }
        public double lng { get; set; }

        /// <summary>
        /// Only IO_ALARM_ON is true; NA and unknown codes read as inactive.
        /// </summary>
        public bool STS()
        {
            switch (sts)
            {
                case VPNBOX.IO_ALARM_OFF: return false;
                case VPNBOX.IO_ALARM_ON: return true;
                case VPNBOX.IO_ALARM_NA: return false;
                default: return false;
            }
        }
        /// <summary>
        /// Unknown codes show "?", as opposed to "-" for NA.
        /// </summary>
        public string STSToString()
        {
            switch (sts)
            {
                case VPNBOX.IO_ALARM_OFF: return "OFF";
                case VPNBOX.IO_ALARM_ON: return "ON";
                case VPNBOX.IO_ALARM_NA: return "-";
                default: return "?";
            }
        }
        /// <summary>
        /// Unknown codes are coloured like an active alarm (red), not like NA.
        /// </summary>
        public Color STSToColor()
        {
            switch (sts)
            {
                case VPNBOX.IO_ALARM_OFF: return Color.ForestGreen;
                case VPNBOX.IO_ALARM_ON: return Color.Red;
                case VPNBOX.IO_ALARM_NA: return Color.Orange;
                default: return Color.Red;
            }
        }
        /// <summary>
        /// Prefixes the caller's port name to a label for the configured function; unknown codes
        /// give "name ?".
        /// </summary>
        public string CFGToString(string name)
        {
            switch (cfg)
            {
                case VPNBOX.IO_GENERAL_INPUT: return string.Format("{0} INPUT", name);
                case VPNBOX.IO_LOCAL_ALARM: return string.Format("{0} ALARM", name);
                case VPNBOX.IO_REMOTE_ACCESS_ENABLE: return string.Format("{0} CONNECTION DISABLE", name);
                case VPNBOX.IO_GENERAL_OUTPUT: return string.Format("{0} OUTPUT", name);
                case VPNBOX.IO_REMOTE_TOGGLE: return string.Format("{0} TOGGLE", name);
                case VPNBOX.IO_REMOTE_ACCESS_ACTIVE: return string.Format("{0} VPN STATUS", name);
                case VPNBOX.IO_INVALID_MODE: return string.Format("{0} NA", name);
                default: return string.Format("{0} ?", name);
            }
        }
    }

    /// <summary>
    /// Connected is static, so it is shared by every subclass instance; subclasses supply the
    /// busy-indicator hooks.
    /// </summary>
    public abstract class ServiceVPNConnectionManager
    {
        public static bool Connected { get; set; }

        public abstract void ShowWaiter(string label);

        public abstract void HideWaiter();
    }

    /// <summary>
    /// Host, Username and Password are static and are read by ApiParser on every request, so the
    /// last assignment wins for all later calls; the abstract members are UI hooks for subclasses.
    /// </summary>
    public abstract class ConnectionManager
    {
        public static bool Connected { get; set; }
        public static string Host { get; set; }
        public static string Username { get; set; }
        public static string Password { get; set; }




        public abstract void ShowWaiter();

        public abstract void HideWaiter();
    }








    /// <summary>
    /// Scripted run through the API: it sets up as one account, creates a user and group, exercises
    /// devices and groups, calls a client endpoint as the new user, then switches back and deletes
    /// what it created.
    /// </summary>
    class TestApi
    {
        public static void Run()
        {
            // Must be set before the first call, because ApiParser builds every URL and header
            // from these values.
            ConnectionManager.Host = "192.168.85.100";
            ConnectionManager.Username = "supervisor";
            ConnectionManager.Password = "PASSWORD_PLACEHOLDER";

            // INIT
            VPNBox.Init();

            // STATUS
            VPNBox.Status();

            // CONFIG ALL 
            VPNBox.Config("TEST CONFG",
                        1,
                        true,
                        "dratefen",
                        "device",
                        true,
                        "192.168.128.1",
                        "192.168.128.2",
                        "192.168.128.3",
                        "0.0.0.0",
                        "12345",
                        "10",
                        "satellite");

            // USERS
            VPNBox.UsersList();
            VPNBox.GroupList();
            VPNBox.UsersAdd("test_user", "test_password", 0, "127.0.0.1", "0.0.0.0");
            VPNBox.UpdateUser("test_user", "test_user", 1, "127.0.0.1", "0.0.0.0");

            // DEVICES
            List<Device> devices = VPNBox.Devices();
            // Stops the run when the list is empty, because the group association steps need a
            // device id.
            if (devices.Count == 0)
                throw new Exception("NESSUN DEVICE REGISTRATO");

            // Only the first listed device is used for the association and status steps.
            string deviceid = devices[0].id;

            // GROUPS
            int groupid = VPNBox.GroupAdd("test_group");
            VPNBox.GroupUpdate(groupid, "test_group_changed");
            VPNBox.GroupDevices(groupid);
            VPNBox.GroupFreeDevices(groupid);
            VPNBox.GroupAssociate(groupid, deviceid);
            // Disassociation takes group and device joined as one "group/device" path suffix,
            // unlike GroupAssociate, which takes them separately.
            VPNBox.GroupDisassociate(groupid + "/" + deviceid);

            // DEVICE STATUS
            VPNBox.DeviceStatusUpdate(deviceid, 0);

            // CLIENT
            ConnectionManager.Username = "test_user";
            // Later calls now authenticate as the user created above, since http reads these
            // values per request.
            ConnectionManager.Password = "test_user";
            VPNBox.ClientDevices();






            // CANCELLO GLI UTENTI
            ConnectionManager.Host = "192.168.85.100";
            // Switches back to the first account before cleanup, so the delete calls run with the
            // same credentials as the setup calls.
            ConnectionManager.Username = "supervisor";
            ConnectionManager.Password = "PASSWORD_PLACEHOLDER";
            VPNBox.GroupDelete(groupid);
            VPNBox.UsersDelete("test_user");
        }
    }
}
