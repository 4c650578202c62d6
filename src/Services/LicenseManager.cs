/*
 * Decides whether this machine holds a valid software license by fingerprinting its hardware and
 * checking a key kept under the current user's registry hive. The single shared instance derives
 * the hardware ID once, from the processor ID and baseboard serial read through WMI and hashed
 * with SHA-256. ValidateLicense reads the stored key and Base64-decodes it into hardware ID,
 * expiry and hash. It accepts the key only if the ID matches, the hash recomputes and the expiry
 * is not past, and caches the outcome and expiry. ActivateLicense writes a new key, revalidates
 * and copies the result into TokenStateManager, and GenerateLicenseKey produces keys in the same
 * format.
 */
using Microsoft.Win32;
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Styx.Token.UserManager.Services
{
    /// <summary>
    /// Manages software license validation based on hardware ID (HWID).
    /// License keys are stored in registry.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Created lazily by Instance; the lock plus the second null check make two threads racing
        /// on first access build only one object.
        /// </summary>
        private static LicenseManager _instance;
        private static readonly object _lock = new object();

        /// <summary>
        /// Filled on the first read of HWID and never cleared, so a hardware change is only seen by
        /// a new process.
        /// </summary>
        private string _cachedHwid;
        /// <summary>
        /// Null means not validated yet; ValidateLicense sets it to false first and to true only
        /// when every check passes.
        /// </summary>
        private bool? _cachedLicenseValid;
        /// <summary>
        /// Set once the hash and date checks pass, so it can hold a past date even when the license
        /// is rejected as expired.
        /// </summary>
        private DateTime? _cachedExpiryDate;

        private readonly LoggingService _logger;

        private LicenseManager()
        {
            _logger = LoggingService.Instance;
        }

        public static LicenseManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new LicenseManager();
                    }
                }
                return _instance;
            }
        }

        /// <summary>Get the hardware ID for this machine</summary>
        public string HWID
        {
            get
            {
                // If WMI fails, the error text from GenerateHWID is cached as well, so later reads
                // do not retry.
                if (_cachedHwid == null)
                    _cachedHwid = GenerateHWID();
                return _cachedHwid;
            }
        }

        /// <summary>Check if the license is valid and not expired</summary>
        public bool IsLicenseValid
        {
            get
            {
                // Validation runs at most once through this property; later reads reuse the cached
                // result until ValidateLicense or ActivateLicense runs again.
                if (_cachedLicenseValid == null)
                    ValidateLicense();
                return _cachedLicenseValid == true;
            }
        }

        /// <summary>Get license expiry date (if valid)</summary>
        public DateTime? ExpiryDate => _cachedExpiryDate;

        /// <summary>
        /// Generate Hardware ID from CPU ID and Baseboard Serial Number
        /// </summary>
        private string GenerateHWID()
        {
            try
            {
                string cpuId = GetWmiProperty("Win32_Processor", "ProcessorId");
                string baseboardSerial = GetWmiProperty("Win32_BaseBoard", "SerialNumber");

                // A property that is not found contributes an empty string, so the hash still has
                // 64 hex characters and depends only on the values that were found.
                string combined = cpuId + baseboardSerial;
                return ComputeSHA256(combined);
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to generate HWID", ex);
                // Returned instead of throwing, so readers of HWID always get a string.
                return "HWID_ERROR";
            }
        }

        private string GetWmiProperty(string wmiClass, string propertyName)
        {
            // Selects just the requested property; the first instance with a non-null value wins,
            // so on a machine with several processors only one ProcessorId is used.
            using (var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {wmiClass}"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    var value = obj[propertyName];
                    if (value != null)
                        return value.ToString().Trim();
                }
            }
            // Reached when the query yields no instances or every value is null.
            return string.Empty;
        }

        /// <summary>Validate stored license key against HWID</summary>
        public void ValidateLicense()
        {
            // Reset before any check so that every early return below leaves the license invalid
            // with no expiry.
            _cachedLicenseValid = false;
            _cachedExpiryDate = null;

            try
            {
                string licenseKey = ReadLicenseFromRegistry();
                if (string.IsNullOrEmpty(licenseKey))
                {
                    _logger.LogInfo("No software license found in registry");
                    return;
                }

                // Decode and validate license
                byte[] decoded;
                try
                {
                    decoded = Convert.FromBase64String(licenseKey);
                }
                catch (FormatException)
                {
                    _logger.LogWarning("Invalid license key format (not valid Base64)");
                    return;
                }

                string decodedStr = Encoding.UTF8.GetString(decoded);
                // The hardware ID and hash are hex and the date contains no pipe, so a well-formed
                // key splits into exactly three parts; any extra pipe makes it fail.
                string[] parts = decodedStr.Split('|');
                
                if (parts.Length != 3)
                {
                    _logger.LogWarning("Invalid license key format (expected 3 parts)");
                    return;
                }

                string licenseHwid = parts[0];
                string expiryStr = parts[1];
                string hash = parts[2];

                // Step 1: Check HWID match
                if (licenseHwid != HWID)
                {
                    _logger.LogWarning("License HWID does not match this machine");
                    return;
                }

                // Step 2: Verify hash
                string salt = "LICENSE_SALT_PLACEHOLDER";
                // The hash input joins the ID, the date text and the salt with no separators, as
                // GenerateLicenseKey does, so a key made there passes only if its secretKey equals
                // the salt string above.
                string expectedHash = ComputeSHA256(licenseHwid + expiryStr + salt);
                // An ordinal comparison against lowercase hex, so a hash written in uppercase is
                // rejected.
                if (hash != expectedHash)
                {
                    _logger.LogWarning("License hash verification failed");
                    return;
                }

                // Step 3: Parse and check expiry date
                if (!DateTime.TryParseExact(expiryStr, "yyyy-MM-dd", 
                    System.Globalization.CultureInfo.InvariantCulture, 
                    System.Globalization.DateTimeStyles.None, out DateTime expiryDate))
                {
                    // Reached when the date text is not a four-digit year, two-digit month and
                    // two-digit day under the invariant culture.
                    _logger.LogWarning("Invalid license expiry date format");
                    return;
                }

                _cachedExpiryDate = expiryDate;

                // The parsed date has no time part and is compared with today's midnight, so a
                // license stays valid through the whole of its expiry day.
                if (expiryDate < DateTime.Today)
                {
                    _logger.LogWarning($"Software license expired on {expiryDate:yyyy-MM-dd}");
                    return;
                }

                // All checks passed
                _cachedLicenseValid = true;
                _logger.LogInfo($"Software license valid until {expiryDate:yyyy-MM-dd}");
            }
            catch (Exception ex)
            {
                // Any unexpected error leaves the false result that was set at the start.
                _logger.LogError("Error validating software license", ex);
            }
        }

        /// <summary>
        /// Store and validate a new license key
        /// </summary>
        public bool ActivateLicense(string licenseKey)
        {
            // Blank input is rejected before touching the registry, so the stored key and the
            // cached result stay as they were.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return false;

            try
            {
                // Store key in registry
                StoreLicenseInRegistry(licenseKey.Trim());

                // Revalidate with new key
                _cachedLicenseValid = null;
                _cachedExpiryDate = null;
                // The key is written before it is checked, so an invalid key still replaces the
                // stored one and leaves the license invalid.
                ValidateLicense();

                // Both reads return the freshly cached result; copying it keeps the shared token
                // state in step with this class.
                TokenStateManager.Instance.HasSoftwareLicense = IsLicenseValid;
                return IsLicenseValid;
            }
            catch (Exception ex)
            {
                // If the registry write throws, the caches are left untouched and the previous
                // result still holds.
                _logger.LogError("Error activating license", ex);
                return false;
            }
        }

        /// <summary>Read license key from registry</summary>
        private string ReadLicenseFromRegistry()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SyrerelTech\StyxTokenManager"))
                {
                    // Null when the subkey is absent or the value is not a string.
                    return key?.GetValue("LicenseKey") as string;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error reading license from registry", ex);
                return null;
            }
        }

        /// <summary>Store license key in registry</summary>
        private void StoreLicenseInRegistry(string licenseKey)
        {
            // CreateSubKey opens the subkey or creates it if missing, and SetValue overwrites any
            // earlier key.
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\SyrerelTech\StyxTokenManager"))
            {
                key.SetValue("LicenseKey", licenseKey, RegistryValueKind.String);
            }
        }

        /// <summary>Generate SHA-256 hash of a string</summary>
        public static string ComputeSHA256(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input);
                byte[] hash = sha256.ComputeHash(bytes);
                // SHA-256 gives 32 bytes, each written as two lowercase hex digits, for 64
                // characters; for example, a byte of 10 becomes 0a.
                var sb = new StringBuilder(64);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Generate a license key for given HWID and expiry date
        /// Format: Base64(HWID + "|" + ExpiryDate + "|" + SHA256(HWID + ExpiryDate + SecretKey))
        /// </summary>
        public static string GenerateLicenseKey(string hwid, DateTime expiryDate, string secretKey)
        {
            string expiryStr = expiryDate.ToString("yyyy-MM-dd");
            string hash = ComputeSHA256(hwid + expiryStr + secretKey);
            string raw = hwid + "|" + expiryStr + "|" + hash;
            // With a 64-character hardware ID, the raw text is 64+1+10+1+64 = 140 bytes, which
            // encodes to 4*ceil(140/3) = 188 Base64 characters.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
        }
    }
}
