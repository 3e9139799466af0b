using System.Linq;

using System.Windows.Forms;
using System.Net.Cache;
using System.Net;

using Newtonsoft.Json.Linq;

using it.dratefen.vpnbox.api;


namespace it.dratefen.vpnbox.api
{
    public class VPNBOX
    {
        public const string MACHINE_ID = "VPN Box";
        public const string DEVICE = "device";
        public const string SUPERVISOR = "supervisor";

        /// <summary>
        /// Largest tolerated clock gap between client and server, in minutes (VPNBox.TimeNotSync).
        /// </summary>
        public const int MAX_CLIENT_SERVER_TIME_DIFFERENCE = 2;
        
        /// <summary>
        /// Permission levels are compared as strings, not integers.
        /// </summary>
        public const string ADMIN_PERMISSION = "1";
        public const string CLIENT_PERMISSION = "2";
        public const string DEVICE_PERMISSION = "3";

        /// <summary>
        /// Connection modes are also strings; the box compatibility levels next to them are
        /// integers.
        /// </summary>
        public const string MODE_NEW = "0";
        public const string MODE_P2P = "1";
        public const string MODE_SL = "2";
        public const int BOX1_COMPATIBILITY = 1;
        public const int BOX2_COMPATIBILITY = 2;

        /// <summary>
        /// Header names that carry credentials on each service request; the server must expect the
        /// same names.
        /// </summary>
        public const string HEADER_USERNAME = "vpn-box-username";
        public const string HEADER_PASSWORD = "vpn-box-password";

        public const int DEVICE_STATUS_NEW = 0;
        public const int DEVICE_STATUS_CONFIGURATION_UPDATED = 1;
        public const int DEVICE_STATUS_CONFIGURED = 2;
        public const int DEVICE_STATUS_BAN = 3;
        public const int DEVICE_STATUS_NOT_FOUND = 4;
        public const int DEVICE_STATUS_UNKNOWN = 5;
        public const int DEVICE_STATUS_NOT_BOUND = 6;
        
        /// <summary>
        /// Codes 7 to 12 cover the upgrade cycle, and 13 comes after them, so new states should
        /// take numbers above 13.
        /// </summary>
        public const int DEVICE_STATUS_UPGRADE = 7;
        public const int DEVICE_STATUS_DOWNLOADED = 8;
        public const int DEVICE_STATUS_UPGRADE_FAILED = 9;
        public const int DEVICE_STATUS_DOWNLOADING = 10;
        public const int DEVICE_STATUS_DEVICE_UPGRADE_FAILED = 11;
        public const int DEVICE_STATUS_DEVICE_UPGRADE_TIMEOUT = 12; 
        

        public const int DEVICE_STATUS_DISCONNECTED = 13;

        public const string DEFAULT_DEVICE_NETMASK = "255.255.255.0";

        /// <summary>
        /// Seen and ping windows in seconds (Device.Online, the Point-to-Point ping wait); the
        /// upgrade window is longer, giving a device more time while it is upgrading.
        /// </summary>
        public const int DEVICE_SEEN_TIMEOUT = 180;
        public const int DEVICE_PING_TIMEOUT = 120;
        public const int DEVICE_SEEN_UPGRADE_TIMEOUT = 3600;
        public const string DEFAULT_DEVICE_PTP_VPN_ADDRESS = "10.9.0.1";

        /// <summary>
        /// Signal values above the normal range mark conditions rather than strength, and negative
        /// values mark unsupported or unassigned readings; callers should test these before
        /// treating the value as a level.
        /// </summary>
        public const int DEVICE_SIGNAL_NO_NET = 98;
        public const int DEVICE_SIGNAL_NO_MODEM = 99;
        public const int DEVICE_SIGNAL_UNSUPPORTED = -1;
        public const int DEVICE_SIGNAL_UNASSIGNED = -2;
        
        /// <summary>
        /// Zero means success and any positive code is a failure reason, so callers can test for
        /// non-zero.
        /// </summary>
        public const int EXIT_SUCCESS = 0;
        public const int RETURN_ERROR = 1;
        public const int RETURN_INVALID_DATA = 2;
        public const int RETURN_AUTHENTICATION_FAILED = 3;
        public const int RETURN_INSUFFICIENT_PERMISSION = 4;
        public const int RETURN_QUERY_ERROR = 5;
        public const int RETURN_RECORD_NOT_FOUND = 6;


        /// <summary>
        /// These codes are the WebExceptionStatus values that ApiParser.http passes on as
        /// httpstatus; VPNBox.checkError names them.
        /// </summary>
        public const int WEBREQ_NAME_RESOLUTION_FAILURE = 1;	//The server name could not be resolved.
        public const int WEBREQ_CONNECT_FAILURE = 2;            //A connection with the server could not be established.
        public const int WEBREQ_RECEIVE_FAILURE = 3;            //The expected response was not received from the server.
        public const int WEBREQ_SEND_FAILURE = 4;               //The request was not completely sent to the server.
        public const int WEBREQ_PIPELINE_FAILURE = 5;           //The request was a piplined operation; however, the connection was closed before the response was received.
        public const int WEBREQ_REQUEST_CANCELED = 6;           //The request was canceled before it was completed.	
        public const int WEBREQ_PROTOCOL_ERROR = 7;             //The response received from the server was complete but indicated a protocol-level error. (e.g. HTTP 401,402,403,404,etc.)
        public const int WEBREQ_CONNECTION_CLOSED = 8;          //The connection for a request that specifies the Keep-alive header was closed prematurely.
        public const int WEBREQ_TRUST_FAILURE = 9;              //ServicePointManager.ServerCertificateValidationCallback check failed
        public const int WEBREQ_SECURE_CHANNEL_FAILURE = 10;    //Could not create a SSL/TLS secure channel.
        public const int WEBREQ_SERVER_PROTOCOL_VIOLATION = 11; //The server response was not a valid HTTP response.
        public const int WEBREQ_KEEP_ALIVE_FAILURE = 12;        //Persistent connections were indicated by the ServicePoint object, but the server did not grant the persistent connection.
        public const int WEBREQ_PENDING = 13;                   //An internal asynchronous request is pending.
        public const int WEBREQ_TIMEOUT = 14;                   //A request did not finish during the specified time out period.           
        public const int WEBREQ_PROXY_NAME_RESOLUTION_FAILURE = 15; //The name resolver service could not resolve the proxy host name.
        public const int WEBREQ_UNKNOWN_ERROR = 16;             //An exception of unknown type has occurred.
        public const int WEBREQ_MESSAGE_LENGTH_LIMIT_EXCEEDED = 17; //The message length limit was exceeded.
        public const int WEBREQ_CACHE_ENTRY_NOT_FOUND = 18;         //When attempting to satisfy a request, the cache entry was not present.
        public const int WEBREQ_REQUEST_PROHIBITED_BY_CACHE_POLICY = 19; //The cache policy does not permit the response to be used for this request.
        public const int WEBREQ_REQUEST_PROHIBITED_BY_PROXY = 20;        //The request was not permitted by the proxy.



        /// <summary>
        /// Input modes use 0 to 2 and output modes start at 10, so the tens digit separates inputs
        /// from outputs; 99 is outside both ranges.
        /// </summary>
        public const int IO_GENERAL_INPUT = 0;
        public const int IO_LOCAL_ALARM = 1;
        public const int IO_REMOTE_ACCESS_ENABLE = 2;

        public const int IO_GENERAL_OUTPUT = 10;
        public const int IO_REMOTE_TOGGLE = 11;
        public const int IO_REMOTE_ACCESS_ACTIVE = 12;

        public const int IO_INVALID_MODE = 99;

        /// <summary>
        /// Negative alarm values mean there is no usable input, while 0 to 2 are reported states.
        /// </summary>
        public const int IO_ALARM_NOT_PRESENT = -1;
        public const int IO_ALARM_NOT_CONFIG = -2;
        public const int IO_ALARM_OFF = 0;
        public const int IO_ALARM_ON = 1;
        public const int IO_ALARM_NA = 2;

        /// <summary>
        /// A version string with four dot-separated parts; compare it part by part, because
        /// comparing it as text misorders parts with more than one digit.
        /// </summary>
        public const string DEVICE_UPGRADE_MINIMUM_VERSION = "1.2.1.0";
    }

    /// <summary>
    /// BOTH is 0, so a default-initialised value allows both protocols.
    /// </summary>
    public enum AVAILABLE_WEB_PROTOCOLS: int
    {
        BOTH = 0,
        HTTP = 1,
        HTTPS = 2
    };

    /// <summary>
    /// Values are implicit and sequential from 0, so inserting or reordering members shifts every
    /// later number; append new operations at the end if the integers are sent or stored.
    /// </summary>
    public enum API_METHOD: int
    {
        CLIENT_SERVICE = 0,
        CLIENT_MODE,
        CLIENT_SET,
        SYSTEM_CONFIG_ALL,
        SYSTEM_STATUS,
        SYSTEM_LOGS,
        SYSTEM_BACKUP,
        SYSTEM_RESTORE,
        SYSTEM_BLACKLIST_ADD,
        SYSTEM_BLACKLIST_UPDATE,
        SYSTEM_LICENSE,
        SYSTEM_GET_DEVICE_BY,
        ADD_USER,
        ALL_USERS,
        UPDATE_USER,
        DELETE_USER,
        ALL_GROUPS,
        DELETE_GROUP,
        ADD_GROUP,
        UPDATE_GROUP,
        GROUP_DEVICES,
        GROUP_DEVICES_FREE,
        GROUP_ASSOCIATE,
        GROUP_DISASSOCIATE,
        ALL_DEVICES,
        DEVICE_UPDATE,
        DEVICE_DELETE,
        DEVICE_RESET_UPTIME,
        DEVICE_COMMAND,
        DEVICE_UPGRADE,
        DEVICE_UPGRADE_AVAILABLE,
        CLIENT_DEVICES_V2,
        CLIENT_DEVICE_REGISTER_V1,
        CLIENT_DEVICE_POLL_V1,
        CLIENT_CONNECT_V2,
        CLIENT_DISCONNECT_V2
    };
}
