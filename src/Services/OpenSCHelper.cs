using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Styx.Token.UserManager.Services
{
    /// <summary>
    /// Вспомогательный класс для работы с OpenSC на Windows
    /// Используется для:
    /// - Поиска OpenSC-библиотеки (opensc-pkcs11.dll)
    /// - Очистки и форматирования токенов
    /// - Создания структуры PKCS#15
    /// </summary>
    public static class OpenSCHelper
    {
        private static readonly LoggingService _logger = LoggingService.Instance;

        // Declared before the two lists below, which are built from it.
        private static readonly string OpenSCHome = Environment.GetEnvironmentVariable("OPENSC_HOME");

        // Пути к OpenSC на Windows
        private static readonly string[] OpenSCPaths = new[]
        {
            @"C:\Program Files\OpenSC Project\OpenSC\tools",
            @"C:\Program Files (x86)\OpenSC Project\OpenSC\tools",
            string.IsNullOrEmpty(OpenSCHome) ? null : OpenSCHome + @"\tools"
        };

        // Пути к библиотеке OpenSC PKCS#11
        private static readonly string[] OpenSCPkcs11Paths = new[]
        {
            @"C:\Program Files\OpenSC Project\OpenSC\pkcs11\opensc-pkcs11.dll",
            @"C:\Program Files (x86)\OpenSC Project\OpenSC\pkcs11\opensc-pkcs11.dll",
            string.IsNullOrEmpty(OpenSCHome) ? null : OpenSCHome + @"\pkcs11\opensc-pkcs11.dll"
        };

        /// <summary>
        /// Находит путь к opensc-pkcs11.dll (PKCS#11 библиотеке OpenSC)
        /// </summary>
        public static string FindOpenSCPkcs11ModulePath()
        {
            // Fixed install locations are checked before PATH, and the first existing file wins,
            // so an installed copy takes precedence over one found on PATH.
            foreach (var path in OpenSCPkcs11Paths)
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    _logger.LogInfo($"[OpenSC] Found opensc-pkcs11.dll at: {path}");
                    return path;
                }
            }

            // Пробуем найти в PATH
            string pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(pathEnv))
            {
                // PATH entries are tried in order. An empty entry gives a bare file name, which
                // File.Exists resolves against the current directory.
                foreach (var dir in pathEnv.Split(';'))
                {
                    string fullPath = Path.Combine(dir.Trim(), "opensc-pkcs11.dll");
                    if (File.Exists(fullPath))
                    {
                        _logger.LogInfo($"[OpenSC] Found opensc-pkcs11.dll in PATH at: {fullPath}");
                        return fullPath;
                    }
                }
            }

            _logger.LogInfo("[OpenSC] opensc-pkcs11.dll not found");
            // Callers get null, not an exception, when the library is found nowhere.
            return null;
        }

        /// <summary>
        /// Проверяет, установлен ли OpenSC
        /// </summary>
        public static bool IsOpenSCInstalled()
        {
            string pkcs15InitPath = FindPkcs15InitPath();
            // Only pkcs15-init.exe is checked. A missing opensc-pkcs11.dll does not make this
            // return false.
            return !string.IsNullOrEmpty(pkcs15InitPath) && File.Exists(pkcs15InitPath);
        }

        /// <summary>
        /// Находит путь к pkcs15-init.exe
        /// </summary>
        public static string FindPkcs15InitPath()
        {
            // Uses the same search order as the PKCS#11 library lookup: fixed tools folders, then
            // PATH. It returns the full path of the first match, or null.
            foreach (var path in OpenSCPaths)
            {
                if (!string.IsNullOrEmpty(path))
                {
                    string fullPath = Path.Combine(path, "pkcs15-init.exe");
                    if (File.Exists(fullPath))
                    {
                        return fullPath;
                    }
                }
            }
            
            // Пробуем найти в PATH
            string pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(pathEnv))
            {
                foreach (var dir in pathEnv.Split(';'))
                {
                    string fullPath = Path.Combine(dir.Trim(), "pkcs15-init.exe");
                    if (File.Exists(fullPath))
                    {
                        return fullPath;
                    }
                }
            }
            
            return null;
        }

        /// <summary>
        /// Очищает токен с помощью OpenSC
        /// pkcs15-init -E -T
        /// </summary>
        public static OpenSCResult EraseToken()
        {
            _logger.LogInfo("[OpenSC] Erasing token: pkcs15-init -E -T");
            // -E erases the token and -T applies the tool's default transport key without
            // prompting. The process has no input to answer a prompt.
            return RunPkcs15Init("-E -T");
        }

        /// <summary>
        /// Создаёт структуру PKCS#15 на токене
        /// pkcs15-init --create-pkcs15 -T -p pkcs15+onepin --pin {pin} --puk {puk}
        /// </summary>
        /// <param name="pin">PIN-код токена</param>
        /// <param name="puk">PUK-код токена</param>
        public static OpenSCResult CreatePkcs15Structure(string pin, string puk)
        {
            // Lengths are checked here, before pkcs15-init is started, so a short PIN or PUK never
            // reaches the tool.
            if (string.IsNullOrEmpty(pin) || pin.Length < 6)
            {
                return new OpenSCResult(false, "PIN должен содержать минимум 6 символов");
            }

            if (string.IsNullOrEmpty(puk) || puk.Length < 8)
            {
                return new OpenSCResult(false, "PUK должен содержать минимум 8 символов");
            }

            string args = $"--create-pkcs15 -T -p pkcs15+onepin --pin {QuoteArgument(pin)} --puk {QuoteArgument(puk)}";
            // PIN and PUK are masked with a fixed number of asterisks, so the log shows neither
            // the values nor their lengths.
            _logger.LogInfo($"[OpenSC] Creating PKCS#15 structure: pkcs15-init --create-pkcs15 -T -p pkcs15+onepin --pin ****** --puk ********");
            return RunPkcs15Init(args);
        }

        /// <summary>
        /// Инициализирует токен для работы на macOS
        /// Полный цикл: очистка + создание структуры PKCS#15
        /// </summary>
        /// <param name="pin">PIN-код токена</param>
        /// <param name="puk">PUK-код токена</param>
        public static OpenSCResult InitializeTokenForMacOS(string pin, string puk)
        {
            _logger.LogInfo("[OpenSC] Starting token initialization for macOS");

            // A short PIN or PUK is refused before the token is erased.
            if (string.IsNullOrEmpty(pin) || pin.Length < 6 || string.IsNullOrEmpty(puk) || puk.Length < 8)
                return CreatePkcs15Structure(pin, puk);

            // 1. Очищаем токен
            var eraseResult = EraseToken();
            // Each step returns the first failing result as it is. Structure creation does not run
            // if the erase fails.
            if (!eraseResult.Success)
            {
                _logger.LogError("[OpenSC] Failed to erase token");
                return eraseResult;
            }

            // 2. Создаём структуру PKCS#15
            var createResult = CreatePkcs15Structure(pin, puk);
            if (!createResult.Success)
            {
                _logger.LogError("[OpenSC] Failed to create PKCS#15 structure");
                return createResult;
            }

            _logger.LogInfo("[OpenSC] Token initialized successfully for macOS");
            return new OpenSCResult(true, "Токен успешно инициализирован для macOS");
        }

        /// <summary>
        /// Сохраняет закрытый ключ в токен
        /// pkcs15-init --store-private-key {file.key} --auth-id 01
        /// </summary>
        /// <param name="keyFilePath">Путь к файлу с закрытым ключом</param>
        /// <param name="pin">PIN-код токена</param>
        /// <param name="label">Метка ключа (опционально)</param>
        public static OpenSCResult StorePrivateKey(string keyFilePath, string pin, string label = null)
        {
            if (!File.Exists(keyFilePath))
            {
                return new OpenSCResult(false, $"Файл ключа не найден: {keyFilePath}");
            }

            // Only the PIN and label go through QuoteArgument. The file path is wrapped in plain
            // quotes. Auth id 01 ties the object to the PIN set up by CreatePkcs15Structure.
            string args = $"--store-private-key \"{keyFilePath}\" --auth-id 01 --pin {QuoteArgument(pin)}";
            if (!string.IsNullOrEmpty(label))
            {
                args += $" --label {QuoteArgument(label)}";
            }

            // The file path and PIN are left out of the logged command line.
            _logger.LogInfo($"[OpenSC] Storing private key: pkcs15-init --store-private-key ... --auth-id 01 --pin ******");
            return RunPkcs15Init(args);
        }

        /// <summary>
        /// Сохраняет сертификат в токен
        /// pkcs15-init --store-certificate {file.crt} --auth-id 01
        /// </summary>
        /// <param name="certFilePath">Путь к файлу сертификата (PEM или DER)</param>
        /// <param name="pin">PIN-код токена</param>
        /// <param name="label">Метка сертификата (опционально)</param>
        public static OpenSCResult StoreCertificate(string certFilePath, string pin, string label = null)
        {
            if (!File.Exists(certFilePath))
            {
                return new OpenSCResult(false, $"Файл сертификата не найден: {certFilePath}");
            }

            string args = $"--store-certificate \"{certFilePath}\" --auth-id 01 --pin {QuoteArgument(pin)}";
            if (!string.IsNullOrEmpty(label))
            {
                args += $" --label {QuoteArgument(label)}";
            }

            _logger.LogInfo($"[OpenSC] Storing certificate: pkcs15-init --store-certificate ... --auth-id 01 --pin ******");
            return RunPkcs15Init(args);
        }

        /// <summary>
        /// Сохраняет произвольные данные (например, PFX файл) в токен
        /// pkcs15-init --store-data {file.pfx} --label "Label" --auth-id 01
        /// </summary>
        /// <param name="dataFilePath">Путь к файлу с данными (PFX, PEM и т.д.)</param>
        /// <param name="pin">PIN-код токена</param>
        /// <param name="label">Метка объекта (обязательна для data object)</param>
        public static OpenSCResult StoreData(string dataFilePath, string pin, string label)
        {
            if (!File.Exists(dataFilePath))
            {
                return new OpenSCResult(false, $"Файл данных не найден: {dataFilePath}");
            }

            // A data object is rejected without a label before the tool runs, unlike keys and
            // certificates where the label is optional.
            if (string.IsNullOrEmpty(label))
            {
                return new OpenSCResult(false, "Метка (label) обязательна для записи данных");
            }

            string args = $"--store-data \"{dataFilePath}\" --label {QuoteArgument(label)} --auth-id 01 --pin {QuoteArgument(pin)}";
            // Unlike the other store methods, the label appears in clear in the log. Only the PIN
            // is masked.
            _logger.LogInfo($"[OpenSC] Storing data object: pkcs15-init --store-data ... --label \"{label}\" --auth-id 01 --pin ******");
            return RunPkcs15Init(args);
        }

        /// <summary>
        /// Полная подготовка токена для macOS: очистка, создание структуры, запись PFX как data object
        /// </summary>
        /// <param name="pfxFilePath">Путь к PFX файлу</param>
        /// <param name="pin">PIN-код пользователя</param>
        /// <param name="puk">PUK-код для разблокировки</param>
        /// <param name="label">Метка для PFX данных</param>
        public static OpenSCResult PrepareTokenWithPfxForMacOS(string pfxFilePath, string pin, string puk, string label)
        {
            _logger.LogInfo("[OpenSC] Starting full token preparation for macOS with PFX");

            // Bad input is refused, with the message of the step that would refuse it, before
            // the token is erased.
            if (string.IsNullOrEmpty(pin) || pin.Length < 6 || string.IsNullOrEmpty(puk) || puk.Length < 8)
                return CreatePkcs15Structure(pin, puk);
            if (!File.Exists(pfxFilePath) || string.IsNullOrEmpty(label))
                return StoreData(pfxFilePath, pin, label);

            // 1. Очищаем токен
            var eraseResult = EraseToken();
            // Steps run strictly in order: erase, create structure, store PFX. The first failure
            // is returned and later steps are skipped.
            if (!eraseResult.Success)
            {
                _logger.LogError("[OpenSC] Failed to erase token");
                return eraseResult;
            }

            // 2. Создаём структуру PKCS#15
            var createResult = CreatePkcs15Structure(pin, puk);
            if (!createResult.Success)
            {
                _logger.LogError("[OpenSC] Failed to create PKCS#15 structure");
                return createResult;
            }

            // 3. Записываем PFX файл как data object
            var storeResult = StoreData(pfxFilePath, pin, label);
            if (!storeResult.Success)
            {
                _logger.LogError("[OpenSC] Failed to store PFX data");
                return storeResult;
            }

            _logger.LogInfo("[OpenSC] Token prepared successfully for macOS with PFX");
            return new OpenSCResult(true, "Токен успешно подготовлен для macOS");
        }

        /// <summary>
        /// Заключает значение в кавычки для безопасной передачи в командную строку
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // An empty or null value becomes an explicit empty argument "" so that the following
            // arguments keep their positions.
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }

            var sb = new StringBuilder("\"");
            int backslashes = 0;
            // Backslashes are counted rather than copied, because their meaning depends on what
            // follows them under Windows command-line parsing.
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (ch == '"')
                {
                    // Before a quote, the backslashes are doubled and one more escapes the quote.
                    // For example a\"b becomes "a\\\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    // Backslashes not followed by a quote are literal and are copied unchanged.
                    sb.Append('\\', backslashes);
                    sb.Append(ch);
                }
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped. For example
            // C:\dir\ becomes "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Запускает команду pkcs15-init
        /// </summary>
        private static OpenSCResult RunPkcs15Init(string arguments)
        {
            string pkcs15InitPath = FindPkcs15InitPath();
            // Each call searches for the tool again, so an install made while the program is
            // running is picked up.
            if (string.IsNullOrEmpty(pkcs15InitPath))
            {
                return new OpenSCResult(false, "OpenSC не установлен. Пожалуйста, установите OpenSC с https://github.com/OpenSC/OpenSC/releases");
            }

            try
            {
                using (var process = Process.Start(new ProcessStartInfo
                {
                    FileName = pkcs15InitPath,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(pkcs15InitPath)
                }))
                {
                    // Both streams are read at once while the process runs, so neither pipe can
                    // fill and block it, and the 60 second limit holds.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    var errorTask = process.StandardError.ReadToEndAsync();
                    // The value 60000 ms is 60 seconds. Kill only runs if the process is still
                    // alive after that.
                    process.WaitForExit(60000); // Таймаут 60 секунд

                    if (!process.HasExited)
                    {
                        process.Kill();
                        return new OpenSCResult(false, "Таймаут выполнения команды pkcs15-init");
                    }
                    string output = outputTask.Result;
                    string error = errorTask.Result;

                    _logger.LogInfo($"[OpenSC] Exit code: {process.ExitCode}");
                    if (!string.IsNullOrWhiteSpace(output))
                    {
                        _logger.LogInfo($"[OpenSC] Output: {output}");
                    }
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        _logger.LogInfo($"[OpenSC] Error: {error}");
                    }

                    // Only exit code 0 counts as success. On success, stdout becomes the message.
                    if (process.ExitCode == 0)
                    {
                        return new OpenSCResult(true, output);
                    }
                    else
                    {
                        // stderr is preferred for the failure text. stdout is used when stderr is
                        // blank.
                        string errorMessage = !string.IsNullOrWhiteSpace(error) ? error : output;
                        return new OpenSCResult(false, $"Ошибка pkcs15-init (код {process.ExitCode}): {errorMessage}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from starting or reading the process are logged and turned into a
                // failure result.
                _logger.LogError("[OpenSC] Exception running pkcs15-init", ex);
                return new OpenSCResult(false, $"Ошибка выполнения pkcs15-init: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Результат выполнения команды OpenSC
    /// </summary>
    public class OpenSCResult
    {
        public bool Success { get; }
        public string Message { get; }
        public string Output { get; }

        /// <summary>
        /// When output is omitted, Output repeats Message. Every result built in OpenSCHelper
        /// passes no output, so the two are equal.
        /// </summary>
        public OpenSCResult(bool success, string message, string output = null)
        {
            Success = success;
            Message = message;
            Output = output ?? message;
        }
    }
}
