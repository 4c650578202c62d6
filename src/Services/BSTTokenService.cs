/*
 * Talks to a BST smart-card token through a shared WinSCard connection: it verifies a PIN, reads
 * the serial number, the certificate size and the raw certificate bytes, parses those bytes into
 * certificate objects, and writes settings to the registry. Each reading method sends its own
 * command and never opens or closes the connection, so the caller must connect the WinSCard before
 * calling any of them. ReadCertificateData takes an expected size, such as the one
 * ReadCertificateSize returns. Its raw buffer is then checked by the Is...Response methods and
 * parsed by the Extract methods. Certificates here are the Styx.Crypto X509Certificate2 type
 * chosen by the alias, not the System one. Apart from the constructor's null checks, failures are
 * logged and returned as false, null or 0 rather than thrown.
 */
using System;
using GS.SCard;
using Microsoft.Win32;
using Styx.Crypto.X509Certificates;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using X509Certificate2 = Styx.Crypto.X509Certificates.X509Certificate2;

namespace Styx.Token.UserManager.Services
{
    /// <summary>
    /// Service for BST token operations
    /// </summary>
    public class BSTTokenService
    {
        /// <summary>
        /// Shared card connection that every command in this class goes through, so it must already
        /// be connected to the BST reader before any read or verify call.
        /// </summary>
        private readonly WinSCard _scard;
        private readonly LoggingService _logger;

        /// <summary>
        /// Both dependencies are required; a null for either throws ArgumentNullException at
        /// construction rather than failing on first use.
        /// </summary>
        public BSTTokenService(WinSCard scard, LoggingService logger)
        {
            _scard = scard ?? throw new ArgumentNullException(nameof(scard));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Verifies the token PIN
        /// </summary>
        /// <param name="pin">PIN to verify</param>
        /// <returns>True if PIN is correct</returns>
        public bool VerifyPin(string pin)
        {
            // A null or empty PIN returns false without sending anything, so it never reaches the
            // token as a PIN attempt.
            if (string.IsNullOrEmpty(pin))
                return false;

            try
            {
                // Create PIN verification command
                byte[] pinBytes = TokenHelper.CreatePinCommand(pin);
                // Room for only two bytes, the status word; success is decided by
                // TokenHelper.IsSuccessResponse on exactly these bytes.
                byte[] response = new byte[2];
                int responseLength = response.Length;

                // Debug: log PIN info
                _logger.Log($"[DEBUG] PIN to send: length={pin.Length}, UTF8 bytes={System.Text.Encoding.UTF8.GetByteCount(pin)}");
                _logger.Log($"[DEBUG] Sending to token: {pinBytes.Length} bytes");

                // Send to token
                _scard.Transmit(pinBytes, pinBytes.Length, response, ref responseLength);

                _logger.Log("[DEBUG] BST token response: " + TokenHelper.ByteArrayToHex(response));

                // Check response (should be 90 00)
                return TokenHelper.IsSuccessResponse(response);
            }
            catch (Exception ex)
            {
                // Any exception, including a failed transmit, yields false, so callers cannot tell
                // a wrong PIN from a communication failure.
                _logger.Log($"Error verifying PIN: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads the token serial number
        /// </summary>
        /// <returns>Serial number or null if not found</returns>
        public string ReadSerialNumber()
        {
            try
            {
                // Asks for 14 bytes; if fewer come back, the copy below throws and the method
                // returns null.
                byte[] serialResponse = TokenHelper.SendCommand(_scard, 
                    TokenHelper.CreateGetSerialNumberCommand(), 14);

                // Keep the first 12 bytes
                byte[] cleanSerial = new byte[12];
                // Only the first 12 bytes form the serial; the last two of the 14 are dropped
                // before hex conversion.
                Array.Copy(serialResponse, cleanSerial, 12);

                string serialNumber = TokenHelper.ByteArrayToHex(cleanSerial);

                return serialNumber;
            }
            catch (Exception ex)
            {
                _logger.Log($"Error reading serial number: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads the certificate size from token
        /// </summary>
        /// <returns>Certificate size in bytes</returns>
        public int ReadCertificateSize()
        {
            try
            {
                byte[] response = TokenHelper.SendCommand(_scard, 
                    TokenHelper.CreateGetCertificateSizeCommand(), 6);

                // The first two response bytes are reversed before hex parsing, so response[0] is
                // the low-order byte: with 0x34 then 0x12 and two hex digits per byte, the string
                // is "1234", which parses as 4660.
                string hexSize = TokenHelper.ByteArrayToHex(new byte[] { response[1], response[0] });
                return int.Parse(hexSize, System.Globalization.NumberStyles.HexNumber);
            }
            catch (Exception ex)
            {
                _logger.Log($"Error reading certificate size: {ex.Message}");
                // Zero doubles as the error value, so a failed read looks the same as a size of
                // zero.
                return 0;
            }
        }

        /// <summary>
        /// Reads the certificate data from token
        /// </summary>
        /// <param name="expectedSize">Expected certificate size</param>
        /// <returns>Certificate bytes</returns>
        public byte[] ReadCertificateData(int expectedSize)
        {
            try
            {
                // The buffer holds the certificate plus two extra bytes, and the whole buffer is
                // returned as is, whatever length the card writes back into responseLength.
                byte[] response = new byte[expectedSize + 2];
                int responseLength = response.Length;

                byte[] certCommand = TokenHelper.CreateReadCertificateCommand();
                _scard.Transmit(certCommand, certCommand.Length, response, ref responseLength);

                return response;
            }
            catch (Exception ex)
            {
                _logger.Log($"Error reading certificate data: {ex.Message}");
                // On failure the result is null, which IsCertificateResponse and IsPfxResponse
                // both answer with false.
                return null;
            }
        }

        /// <summary>
        /// Stores certificate information in registry
        /// </summary>
        /// <param name="serialNumber">Serial number to store</param>
        public void StoreCertificateInRegistry(string serialNumber)
        {
            try
            {
                // CreateSubKey opens the key under HKEY_CURRENT_USER, or creates it if missing;
                // the using block closes it after the three writes.
                using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(Resource.ASCLIENT_REGKEY))
                {
                    regKey.SetValue(Resource.REGKEY_VALUE_SIGNCERTNUMBST, serialNumber);
                    // Both flags are written as DWORD 0 on every call, overwriting any earlier
                    // values.
                    regKey.SetValue(Resource.REGKEY_VALUE_ENCRYPT, 0, RegistryValueKind.DWord);
                    regKey.SetValue(Resource.REGKEY_VALUE_SILENT, 0, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                // Registry failures are only logged and the method returns normally, so callers
                // get no sign that nothing was stored.
                _logger.Log($"Error storing certificate in registry: {ex.Message}");
            }
        }

        /// <summary>
        /// Extracts X509 certificate from response
        /// </summary>
        /// <param name="responseData">Response data from token</param>
        /// <param name="serialNumber">Output serial number</param>
        /// <returns>X509Certificate2 or null</returns>
        public X509Certificate2 ExtractCertificate(byte[] responseData, out string serialNumber)
        {
            // Set first so the out parameter is null on every early return and on the exception
            // path.
            serialNumber = null;
            
            try
            {
                byte[] certHeader = new byte[6];
                // No length check comes before this copy; input shorter than 6 bytes throws and
                // ends in the catch as null.
                Array.Copy(responseData, 0, certHeader, 0, 6);

                // The header is six bytes of UTF-16LE text, so "cer" is 'c',0,'e',0,'r',0; any
                // other header returns null.
                string type = Encoding.Unicode.GetString(certHeader);
                if (type != "cer")
                    return null;

                // Bytes 6–7 hold the certificate length as a 16-bit integer in host byte order,
                // and the certificate starts at offset 8; a length above 32767 comes out negative
                // and the allocation throws.
                int dataLength = BitConverter.ToInt16(responseData, 6);
                byte[] certData = new byte[dataLength];
                Array.Copy(responseData, 8, certData, 0, dataLength);

                X509Certificate2 certificate = new X509Certificate2(certData);
                serialNumber = certificate.SerialNumber;

                return certificate;
            }
            catch (Exception ex)
            {
                _logger.Log($"Error extracting certificate: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Extracts PFX certificate from response
        /// </summary>
        /// <param name="responseData">Response data</param>
        /// <param name="offset">Offset to PFX data</param>
        /// <returns>X509Certificate2 with private key</returns>
        public X509Certificate2 ExtractPfxCertificate(byte[] responseData, int offset)
        {
            try
            {
                // Layout from offset: one length byte, that many UTF-16LE password bytes, a 16-bit
                // certificate length, then the certificate; e.g. offset 10 with length byte 8
                // reads the password from 11–18, the length from 19–20 and the certificate from
                // 21.
                int passwordLength = BitConverter.ToInt16(new byte[] { responseData[offset], 0 }, 0);
                byte[] passwordBytes = new byte[passwordLength];
                Array.Copy(responseData, offset + 1, passwordBytes, 0, passwordLength);

                int certLength = BitConverter.ToInt16(responseData, offset + 1 + passwordLength);
                byte[] certData = new byte[certLength];
                Array.Copy(responseData, offset + 1 + passwordLength + 2, certData, 0, certLength);

                string password = Encoding.Unicode.GetString(passwordBytes);
                return new X509Certificate2(certData, password, X509KeyStorageFlags.PersistKeySet);
            }
            catch (Exception ex)
            {
                // Short buffers, a wrong password or bad certificate data all end here as null.
                _logger.Log($"Error extracting PFX certificate: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Checks if response contains certificate data
        /// </summary>
        /// <param name="responseData">Response data</param>
        /// <returns>True if response contains certificate</returns>
        public bool IsCertificateResponse(byte[] responseData)
        {
            // Null or fewer than six bytes returns false instead of throwing, unlike
            // ExtractCertificate.
            if (responseData == null || responseData.Length < 6)
                return false;

            byte[] header = new byte[6];
            Array.Copy(responseData, 0, header, 0, 6);
            // The same six-byte UTF-16LE test against "cer" that ExtractCertificate applies before
            // parsing.
            return Encoding.Unicode.GetString(header) == "cer";
        }

        /// <summary>
        /// Checks if response contains PFX data
        /// </summary>
        /// <param name="responseData">Response data</param>
        /// <returns>True if response contains PFX</returns>
        public bool IsPfxResponse(byte[] responseData)
        {
            if (responseData == null || responseData.Length < 6)
                return false;

            byte[] header = new byte[6];
            Array.Copy(responseData, 0, header, 0, 6);
            // The same header test as IsCertificateResponse, but for "pfx", so a buffer can match
            // at most one of the two.
            return Encoding.Unicode.GetString(header) == "pfx";
        }
    }
}
