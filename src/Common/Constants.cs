/*
 * Central holder of compile-time values, grouped into nested static classes so callers write
 * Constants.Group.NAME. The values cover timeouts, elliptic-curve parameters, PINs, token labels,
 * APDU bytes, messages, license, network, registry and USB identifiers. Because each is a const,
 * its value is copied into every assembly that reads it, so changing one needs those assemblies
 * rebuilt.
 */
namespace Styx.Token.UserManager.Common
{
    /// <summary>
    /// Application constants to eliminate magic numbers and hardcoded values
    /// </summary>
    public static class Constants
    {
        // Timeout and Interval Constants
        public const int AUTH_TIMEOUT_MINUTES = 10;
        /// <summary>
        /// This is in milliseconds, unlike the minutes above, so a 600 ms check fits 1000 times
        /// into the ten-minute limit (600000 / 600).
        /// </summary>
        public const int AUTH_TIMER_CHECK_INTERVAL_MS = 600;
        /// <summary>
        /// 600000 ms / 1000 / 60 = 10 minutes, the same span as AUTH_TIMEOUT_MINUTES.
        /// </summary>
        public const int CRON_JOB_INTERVAL_MS = 600000; // 10 minutes
        
        // Certificate and Cryptographic Constants
        public const string ECC_PARAMETER_A = "115792089237316195423570985008687907853269984665640564039457584007913129639316";
        public const string ECC_PARAMETER_B = "166";
        /// <summary>
        /// A equals P minus 3 (they differ only in the final digits, 316 versus 319), so the
        /// coefficient a is -3 modulo P. All these values are decimal strings because they are far
        /// wider than any built-in integer type.
        /// </summary>
        public const string ECC_PARAMETER_P = "115792089237316195423570985008687907853269984665640564039457584007913129639319";
        public const string ECC_PARAMETER_N = "115792089237316195423570985008687907853073762908499243225378155805079068850323";
        public const string ECC_PARAMETER_GX = "1";
        public const string ECC_PARAMETER_GY = "64033881142927202683649881450433473985931760268884941288852745803908878638612";
        /// <summary>
        /// A Z of 1 makes the projective point (GX, GY, GZ) the same as the affine generator (GX,
        /// GY).
        /// </summary>
        public const string ECC_PARAMETER_GZ = "1";
        
        // Default Values
        public const string DEFAULT_PIN = "11111111";
        /// <summary>
        /// Both PINs are eight-digit strings kept as text rather than numbers, so their exact
        /// characters and length are preserved.
        /// </summary>
        public const string CLEAR_TOKEN_PIN = "22222222";
        
        // Token Types
        public const string TOKEN_TYPE_EPASS = "ePass/iKey";
        public const string TOKEN_TYPE_HARD = "hard";
        public const string TOKEN_TYPE_TOKEN = "token";
        public const string TOKEN_TYPE_SOFT = "soft";
        public const string TOKEN_TYPE_IXLEREN = "IXLEREN";
        
        // File Extensions
        public const string CERT_EXTENSION = "cer";
        public const string PFX_EXTENSION = "pfx";
        
        // Timeout Values
        public const int DATABASE_CONNECTION_TIMEOUT_SECONDS = 30;
        /// <summary>
        /// Database timeouts are in seconds, unlike the millisecond intervals around them.
        /// </summary>
        public const int DATABASE_COMMAND_TIMEOUT_SECONDS = 30;
        public const int THREAD_SLEEP_INTERVAL_MS = 100;
        
        // SmartCard Constants
        public const int MAX_OBJECT_FIND_COUNT = 255;
        
        // Logging Constants
        public const int MAX_LOG_SIZE_MB = 10;
        public const int LOG_RETENTION_DAYS = 30;
        
        // ActiveX Authorization Constants
        public static class ActiveXAuth
        {
            public const string CONFIG_KEY_REQUIRE_AUTH = "requireAuthForActiveX";
            public const string AUTH_STATUS_ENDPOINT = "/auth/status";
            public const string AUTH_REQUEST_ENDPOINT = "/auth/request";
            public const int HTTP_TIMEOUT_MS = 5000; // 5 seconds for HTTP requests
        }
        
        // SmartCard APDU Commands
        public static class ApduCommands
        {
            /// <summary>
            /// Status bytes SW1 SW2 are written as four hex characters, and 0x90 0x00 is the ISO
            /// 7816 success code. Matching against this needs the response status rendered as hex
            /// text.
            /// </summary>
            public const string SUCCESS = "9000";
            /// <summary>
            /// Class byte 0x00 is the ISO 7816 interindustry class, and 0xA4 below is the standard
            /// SELECT instruction.
            /// </summary>
            public const byte CLA_DEFAULT = 0x00;
            public const byte INS_SELECT = 0xa4;
            public const byte INS_VERIFY_PIN = 0x31;
            public const byte INS_CHANGE_PIN = 0x33;
            public const byte INS_GET_DATA = 0x20;
            public const byte INS_GET_SIZE = 0x22;
            public const byte INS_GET_SERIAL = 0x43;
        }
        
        // Error Messages
        public static class ErrorMessages
        {
            /// <summary>
            /// Two messages are Russian user-facing text ("incorrect PIN entered" and "token
            /// cleared successfully"), while the rest are English.
            /// </summary>
            public const string INVALID_PIN = "Введен неверный PIN";
            public const string TOKEN_NOT_FOUND = "Compatible token NOT FOUND";
            public const string CONNECTION_FAILED = "Database connection failed";
            public const string CERTIFICATE_NOT_FOUND = "Certificate not found";
            public const string TOKEN_CLEARED = "Токен успешно очищен";
        }
        
        // License Constants
        public static class License
        {
            /// <summary>
            /// A verbatim string, so the backslashes are literal key separators, and the registry
            /// hive is not part of the value.
            /// </summary>
            public const string REGISTRY_SUBKEY = @"SOFTWARE\VellaTor\StyxTokenManager";
            public const string REGISTRY_VALUE_LICENSE_KEY = "LicenseKey";
            public const string SECRET_KEY = "<LICENSE_SECRET_KEY>";
            /// <summary>
            /// Exact parsing with this pattern expects a four-digit year and a zero-padded
            /// two-digit month and day.
            /// </summary>
            public const string DATE_FORMAT = "yyyy-MM-dd";
            public const int MAX_LICENSE_DAYS = 365;
        }
        
        // Network Constants
        public static class Network
        {
            public const string DEFAULT_WEBSOCKET_PORT = "8181";
            /// <summary>
            /// Both prefixes end in a slash, which HttpListener requires, and HTTP and HTTPS use
            /// separate ports.
            /// </summary>
            public const string HTTP_LOCALHOST = "http://localhost:6210/";
            public const string HTTPS_LOCALHOST = "https://localhost:6211/";
            public const string SSL_APP_ID = @"{3B7A43D7-A4A4-4C75-8ADD-EC1C8FDFC329}";
        }
        
        // Registry Constants
        public static class Registry
        {
            public const string REGKEY_VALUE_ENCRYPT = "encrypt";
            public const string REGKEY_VALUE_SILENT = "silent";
        }
        
        // Smart Card Reader Names
        public static class SmartCardReaders
        {
            /// <summary>
            /// Reader names include the trailing space and digit.
            /// </summary>
            public const string USB_BST = "USB BST 0";
            public const string USB_CBS = "USB CBS 0";
        }
        
        // USB Device Identifiers
        public static class UsbDeviceIds
        {
            /// <summary>
            /// Vendor and product IDs are 16-bit values written as four hex digits without a 0x
            /// prefix, and BST and CBS each carry alternative IDs below.
            /// </summary>
            public const string BST_VID = "2C97";
            public const string BST_PID = "0000";
            public const string BST_VID_ALT = "072F"; // Alternative VID
            public const string BST_PID_ALT = "90CC"; // Alternative PID
            public const string CBS_VID = "096E"; // CBS token VID
            public const string CBS_PID = "0603"; // CBS token PID
            public const string CBS_PID_ALT = "080F"; // Alternative PID
            public const string IXLEREN_VID = "07D4";
            public const string IXLEREN_PID = "0326";
        }
    }
}
