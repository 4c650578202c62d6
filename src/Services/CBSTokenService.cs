/*
 * Drives a CBS JavaCard token over a shared WinSCard connection by building raw command APDUs byte
 * by byte and checking the reply status against the hex string "9000". FindReader picks a reader
 * by exact name. SelectBankApplet, VerifyPin, ReadCLPC and ReadCertificate each send their own
 * commands, and Disconnect deselects the applet and then releases the card context. None of these
 * methods connects to the card itself, so the caller must connect to the reader that FindReader
 * returns before sending commands. Errors are logged and turned into null or false rather than
 * thrown.
 */
using System;
using GS.SCard;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Styx.Token.UserManager.Services
{
    /// <summary>
    /// Service for CBS/JavaCard token operations
    /// </summary>
    public class CBSTokenService
    {
        /// <summary>
        /// Shared connection whose context Disconnect releases, so no command here works after
        /// Disconnect unless the caller sets the connection up again.
        /// </summary>
        private readonly WinSCard _scard;
        private readonly LoggingService _logger;

        /// <summary>
        /// Both dependencies are required; a null for either throws ArgumentNullException
        /// immediately.
        /// </summary>
        public CBSTokenService(WinSCard scard, LoggingService logger)
        {
            _scard = scard ?? throw new ArgumentNullException(nameof(scard));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Attempts to find CBS token reader
        /// </summary>
        /// <returns>Reader name or null if not found</returns>
        public string FindReader()
        {
            try
            {
                // A null reader list and a list with no matching name both return null.
                string[] readers = _scard.ListReaders();
                if (readers == null)
                    return null;

                // Readers are checked in list order, and the first exact, case-sensitive match of
                // either name wins.
                foreach (string reader in readers)
                {
                    // Check for common JavaCard reader names
                    if (reader == "FeiTian Ltd JavaCard Token V1.0 0" || 
                        reader == "FT Java Token 0")
                    {
                        return reader;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.Log($"Error finding CBS reader: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads CLPC from card
        /// </summary>
        /// <returns>CLPC string or null</returns>
        public string ReadCLPC()
        {
            try
            {
                // 47 bytes are expected; the status is read from the last two bytes of this fixed
                // buffer, not from the length the card reports in rLen.
                byte[] recvBuff = new byte[47];
                int rLen = recvBuff.Length;
                byte[] capdu = new byte[5];

                // Five-byte header written as CLA, INS, P1, P2 and a final length byte of 0x00.
                TokenHelper.SetBytes(0x80, capdu, 0);
                TokenHelper.SetBytes(0xCA, capdu, 1);
                TokenHelper.SetBytes(0x9F, capdu, 2);
                TokenHelper.SetBytes(0x7F, capdu, 3);
                TokenHelper.SetBytes(0x00, capdu, 4);

                _scard.Transmit(capdu, capdu.Length, recvBuff, ref rLen);

                string response = TokenHelper.ByteArrayToHex(recvBuff);

                // The last four hex characters stand for the buffer's last two bytes; anything
                // other than "9000" returns null.
                if (response.Substring(response.Length - 4) != "9000")
                {
                    _logger.Log("Error reading CLPC: response != 9000");
                    return null;
                }

                // Returns the first 42 hex characters, the first 21 bytes of the reply, and drops
                // the rest.
                return response.Substring(0, 42);
            }
            catch (Exception ex)
            {
                _logger.Log($"Error reading CLPC: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Selects the bank applet
        /// </summary>
        /// <returns>True if successful</returns>
        public bool SelectBankApplet()
        {
            try
            {
                byte[] recvBuff = new byte[2];
                int rLen = recvBuff.Length;

                byte[] capdu = TokenHelper.CreateSelectBankAppletCommand();
                _scard.Transmit(capdu, capdu.Length, recvBuff, ref rLen);

                // Exact equality on the whole two-byte buffer, so any other status word counts as
                // failure and is logged.
                bool success = TokenHelper.ByteArrayToHex(recvBuff) == "9000";

                if (!success)
                {
                    _logger.Log("Error selecting bank applet: " + 
                        TokenHelper.ByteArrayToHex(recvBuff));
                }

                return success;
            }
            catch (Exception ex)
            {
                _logger.Log($"Error selecting bank applet: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Verifies CBS token PIN
        /// </summary>
        /// <param name="pin">PIN to verify</param>
        /// <returns>True if PIN is correct</returns>
        public bool VerifyPin(string pin)
        {
            try
            {
                // A null or empty PIN returns false before any command is built.
                if (string.IsNullOrEmpty(pin))
                    return false;

                byte[] pinBytes = Encoding.UTF8.GetBytes(pin);
                // The command is a five-byte header followed by the PIN's UTF-8 bytes, with byte 4
                // holding their count: "1234" gives a 9-byte command with 4 in byte 4.
                byte[] capdu = new byte[5 + pinBytes.Length];
                
                TokenHelper.SetBytes(0x00, capdu, 0);
                TokenHelper.SetBytes(0x20, capdu, 1);
                TokenHelper.SetBytes(0x00, capdu, 2);
                TokenHelper.SetBytes(0x00, capdu, 3);
                TokenHelper.SetBytes(pinBytes.Length, capdu, 4);

                Array.Copy(pinBytes, 0, capdu, 5, pinBytes.Length);

                byte[] recvBuff = new byte[2];
                int rLen = recvBuff.Length;

                _scard.Transmit(capdu, capdu.Length, recvBuff, ref rLen);

                // false covers a rejected PIN and any other status word, and exceptions below also
                // end as false.
                return TokenHelper.ByteArrayToHex(recvBuff) == "9000";
            }
            catch (Exception ex)
            {
                _logger.Log($"Error verifying CBS PIN: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads certificate from CBS token
        /// </summary>
        /// <returns>Certificate bytes or null</returns>
        public byte[] ReadCertificate()
        {
            try
            {
                // The first command has all-zero parameters with INS 0x22, and only its status
                // decides whether the certificate read is sent.
                byte[] capduSize = new byte[5];
                TokenHelper.SetBytes(0x00, capduSize, 0);
                TokenHelper.SetBytes(0x22, capduSize, 1);
                TokenHelper.SetBytes(0x00, capduSize, 2);
                TokenHelper.SetBytes(0x00, capduSize, 3);
                TokenHelper.SetBytes(0x00, capduSize, 4);

                byte[] abyRecvBuff1 = new byte[128];
                int recvLen = abyRecvBuff1.Length;

                _scard.Transmit(capduSize, capduSize.Length, abyRecvBuff1, ref recvLen);

                string sHex = TokenHelper.ByteArrayToHex(abyRecvBuff1);

                // The status is taken from the first two bytes of the 128-byte buffer; anything
                // but "9000" returns null without sending the second command.
                if (sHex.Substring(0, 4) != "9000")
                {
                    _logger.Log("Error reading certificate size: " + sHex.Substring(0, 4));
                    return null;
                }

                byte[] capdu = new byte[5];
                TokenHelper.SetBytes(0x00, capdu, 0);
                TokenHelper.SetBytes(0x20, capdu, 1);
                TokenHelper.SetBytes(0x00, capdu, 2);
                TokenHelper.SetBytes(0x00, capdu, 3);
                TokenHelper.SetBytes(0x00, capdu, 4);

                // The full 4096-byte buffer is returned as is, including its unused zero bytes,
                // whatever length the card writes back into recvLen.
                byte[] abyRecvBuff = new byte[4096];
                recvLen = abyRecvBuff.Length;

                _scard.Transmit(capdu, capdu.Length, abyRecvBuff, ref recvLen);

                return abyRecvBuff;
            }
            catch (Exception ex)
            {
                _logger.Log($"Error reading CBS certificate: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Disconnects from CBS token
        /// </summary>
        public void Disconnect()
        {
            try
            {
                byte[] recvBuff = new byte[2];
                int rLen = recvBuff.Length;

                // Deselect applet
                byte[] capdu = new byte[5];
                TokenHelper.SetBytes(0x00, capdu, 0);
                TokenHelper.SetBytes(0xA4, capdu, 1);
                TokenHelper.SetBytes(0x04, capdu, 2);
                TokenHelper.SetBytes(0x00, capdu, 3);
                TokenHelper.SetBytes(0x00, capdu, 4);

                // A failed deselect is only logged, and disconnect still follows, also when
                // Transmit throws.
                try
                {
                    _scard.Transmit(capdu, capdu.Length, recvBuff, ref rLen);

                    if (TokenHelper.ByteArrayToHex(recvBuff) != "9000")
                    {
                        _logger.Log("Error deselecting applet: " + 
                            TokenHelper.ByteArrayToHex(recvBuff));
                    }
                }
                finally
                {
                    // The card connection is closed before its context is released, and both run
                    // even if the deselect transmit throws.
                    _scard.Disconnect();
                    _scard.ReleaseContext();
                }
            }
            catch (Exception ex)
            {
                // Errors from Disconnect, ReleaseContext or the deselect are only logged, so
                // callers get no failure signal.
                _logger.Log($"Error disconnecting CBS token: {ex.Message}");
            }
        }
    }
}
