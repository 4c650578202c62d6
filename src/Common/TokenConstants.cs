/*
 * Holds fixed values grouped by area: USB identifiers, PIN rules, exception and UI messages,
 * command bytes, timers and network defaults. The only logic is Auth.IsStandardPin, a rule-based
 * PIN strength check. The ErrorMessages CKR_* strings are matched by exact equality against
 * exception messages in EPassLoginStrategy.Authenticate, so their text must stay identical to what
 * the PKCS#11 layer reports.
 */
namespace Styx.Token.UserManager.Common
{
    /// <summary>
    /// Общие константы и перечисления для работы с токенами
    /// </summary>
    public static class TokenConstants
    {
        /// <summary>Константы USB вендоров и продуктов</summary>
        public static class USB
        {
            /// <summary>
            /// Two identifier pairs share the same vendor ID and differ only in product ID; the two
            /// reader-name strings are kept alongside them.
            /// </summary>
            public static class CBS
            {
                public const string PID_1 = "PID_0603";
                public const string VID_1 = "VID_096E";
                public const string PID_2 = "PID_080F";
                public const string VID_2 = "VID_096E";
                public const string ReaderName1 = "FeiTian Ltd JavaCard Token V1.0 0";
                public const string ReaderName2 = "FT Java Token 0";
            }

            public static class IXLEREN
            {
                public const string PID = "PID_0326";
                public const string VID = "VID_07D4";
            }

            /// <summary>
            /// Unlike CBS, the two BST pairs have different vendor IDs.
            /// </summary>
            public static class BST
            {
                public const string PID_1 = "PID_0000";
                public const string VID_1 = "VID_2C97";
                public const string PID_2 = "PID_90CC";
                public const string VID_2 = "VID_072F";
                public const string ReaderName = "USB BST 0";
            }
        }

        /// <summary>PIN коды по умолчанию</summary>
        public static class Auth
        {
            /// <summary>
            /// Also the first entry of STANDARD_PINS.
            /// </summary>
            public const string DEFAULT_PIN = "11111111";
            /// <summary>
            /// Not read by IsStandardPin, which applies rules rather than a list; "11111111" is
            /// still standard there, because it has no uppercase letter.
            /// </summary>
            public static readonly string[] STANDARD_PINS = { "11111111", "12345678", "22222222" };
            public const string CANCEL_PIN = "cancel";
            /// <summary>
            /// The lower bound used by IsStandardPin: 5 characters count as standard, and 6 are
            /// allowed through to the character checks.
            /// </summary>
            public const int MIN_PIN_LENGTH = 6;

            /// <summary>
            /// Проверяет является ли PIN стандартным/небезопасным согласно правилам:
            /// - менее 6 символов
            /// - нет хотя бы одной заглавной буквы А-Я (латинская и кириллица)
            /// - отсутствует специальный символ из набора "*-=+"
            /// </summary>
            public static bool IsStandardPin(string pin)
            {
                // Null or empty returns false ("not standard"), even though such a PIN is shorter
                // than MIN_PIN_LENGTH.
                if (string.IsNullOrEmpty(pin)) return false;

                // 1. Проверка на слишком короткий пароль
                if (pin.Length < MIN_PIN_LENGTH)
                    return true;

                // 2. Проверка на наличие заглавной буквы и специального символа
                // Кириллица и Латинница
                bool hasUpper = false;
                bool hasSpecial = false;
                
                // Every character is scanned with no early exit, so the cost grows with PIN length
                // times the number of SPECIAL_CHARS.
                foreach (char c in pin)
                {
                    // char.IsUpper uses Unicode categories, so both Latin and Cyrillic capitals
                    // count, as do capitals from other scripts; digits and symbols do not.
                    if (char.IsUpper(c)) hasUpper = true;
                    foreach (char s in SPECIAL_CHARS)
                    {
                        if (c == s) hasSpecial = true;
                    }
                }

                // Both conditions are needed. "Abc-12" has 'A' and '-', so it is not standard;
                // "abc-12" lacks an uppercase letter and "Abcd12" lacks a special character, so
                // both are standard.
                if (!hasUpper || !hasSpecial)
                    return true;

                return false;
            }

            /// <summary>
            /// A static readonly field initialised by the type's static initialiser before
            /// IsStandardPin can read it, even though it is declared below the method.
            /// </summary>
            private static readonly char[] SPECIAL_CHARS = { '*', '-', '=', '+' };
        }

        /// <summary>Сообщения об ошибках</summary>
        public static class ErrorMessages
        {
            public const string CKR_FUNCTION_FAILED = "Method C_WaitForSlotEvent returned CKR_FUNCTION_FAILED";
            public const string CKR_GENERAL_ERROR = "Method C_WaitForSlotEvent returned CKR_GENERAL_ERROR";
            public const string CKR_GENERAL_ERROR_LOGIN = "Method C_Login returned CKR_GENERAL_ERROR";
            public const string CKR_PIN_LEN_RANGE = "Method C_SetPIN returned CKR_PIN_LEN_RANGE";
            /// <summary>
            /// EPassLoginStrategy compares against this text to decide whether to log out and retry
            /// the login.
            /// </summary>
            public const string CKR_USER_ALREADY_LOGGED_IN = "Method C_Login returned CKR_USER_ALREADY_LOGGED_IN";
            /// <summary>
            /// The message form of a wrong-PIN error; the PKCS#11 return value is checked as an
            /// alternative.
            /// </summary>
            public const string CKR_PIN_INCORRECT = "Method C_Login returned CKR_PIN_INCORRECT";
            public const string INCORRECT_PIN = "Введен неверный PIN";
            public const string INCORRECT_PASSWORD_LENGTH = "Некорректная длина пароля";
            public const string PIN_CHANGE_ERROR = "Ошибка смены PIN: ";
            /// <summary>
            /// Contains embedded \n line breaks, so the message shows on three lines.
            /// </summary>
            public const string PIN_CHANGED_SUCCESS = "PIN успешно изменен.\nДля корректного продолжения работы необходимо\nизвлечь токен.";
            public const string ERROR_READING_CLPC = "Error reading CLPC";
            public const string ERROR_SELECTING_BANK_APPLET = "ERROR selecting bank applet";
        }

        /// <summary>Заголовки диалогов</summary>
        public static class DialogTitles
        {
            public const string TOKEN_MANAGER = "TorraVio";
            public const string PIN_CHANGE = "Смена PIN";
        }

        /// <summary>Команды и коды ответов</summary>
        public static class Commands
        {
            /// <summary>
            /// Kept as hex text, not as bytes, so it is compared against response codes rendered as
            /// strings.
            /// </summary>
            public const string SUCCESS_RESPONSE = "9000";
            /// <summary>
            /// Single-byte INS values for command APDUs.
            /// </summary>
            public const byte SELECT_APPLET_INS = 0xA4;
            public const byte READ_CLPC_INS = 0xCA;
            public const string CERT_MARKER = "cer";
            public const string PFX_MARKER = "pfx";
        }

        /// <summary>Размеры файлов</summary>
        public static class FileMarkers
        {
            public const int CER_MARKER_LENGTH = 6;
            public const int PFX_MARKER_LENGTH = 6;
        }

        /// <summary>Таймеры и интервалы</summary>
        public static class Timers
        {
            /// <summary>
            /// In milliseconds.
            /// </summary>
            public const int MODULE_HANDLER_SLEEP_MS = 100;
            public const int CRON_JOB_INTERVAL_MS = 600000; // 10 минут
        }

        /// <summary>Сетевые константы</summary>
        public static class Network
        {
            /// <summary>
            /// Stored as a string, unlike the timer values, which are ints.
            /// </summary>
            public const string DEFAULT_WEBSOCKET_PORT = "8181";
            public const string DEFAULT_HTTP_URL = "http://localhost:6210/";
            public const string DEFAULT_HTTPS_URL = "https://localhost:6211/";
        }
    }
}
