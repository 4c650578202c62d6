using System;
using System.Management;
using System.Runtime.InteropServices;
using Styx.Token.UserManager.Common;

namespace Styx.Token.UserManager.Services
{
    /// <summary>
    /// Helper class for USB device detection and management
    /// </summary>
    public static class UsbDeviceHelper
    {
        /// <summary>
        /// Checks if a specific USB token is connected based on vendor and product IDs
        /// </summary>
        /// <returns>The type of token detected</returns>
        public static TokenType DetectConnectedToken()
        {
            try
            {
                // Matching runs on whatever text obj.ToString() yields for each association
                // instance. A device is recognised only when that text carries both the VID_ and
                // PID_ substrings of a known pair.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_USBControllerDevice"))
                {
                    using (ManagementObjectCollection collection = searcher.Get())
                    {
                        // The first matching device wins and the loop stops there. With two
                        // supported tokens plugged in, WMI enumeration order decides which one is
                        // reported.
                        foreach (ManagementBaseObject obj in collection)
                        {
                            string deviceInfo = obj.ToString();

                            // Check for BST token
                            if (IsBSTToken(deviceInfo))
                            {
                                return TokenType.BST;
                            }

                            // Check for CBS token (JavaCard)
                            if (IsCBSToken(deviceInfo))
                            {
                                return TokenType.CBS;
                            }
                            
                            // Check for IXLEREN token
                            if (IsIXLERENToken(deviceInfo))
                            {
                                return TokenType.IXLEREN;
                            }
                        }
                    }
                }
            }
            catch (ManagementException)
            {
                // If we can't access WMI, we can't detect USB devices
                return TokenType.None;
            }
            catch (COMException)
            {
                // COM error accessing WMI
                return TokenType.None;
            }

            return TokenType.None;
        }

        /// <summary>
        /// Checks if BST token is connected (checks for specific VID/PID)
        /// </summary>
        /// <returns>True if BST token is connected</returns>
        public static bool IsBSTTokenConnected()
        {
            // Each of these helpers runs a fresh WMI query. Several calls in a row can disagree if
            // a token is plugged in or removed between them.
            return DetectConnectedToken() == TokenType.BST;
        }

        /// <summary>
        /// Checks if CBS token is connected
        /// </summary>
        /// <returns>True if CBS token is connected</returns>
        public static bool IsCBSTokenConnected()
        {
            return DetectConnectedToken() == TokenType.CBS;
        }

        /// <summary>
        /// Checks if IXLEREN token is connected
        /// </summary>
        /// <returns>True if IXLEREN token is connected</returns>
        public static bool IsIXLERENTokenConnected()
        {
            return DetectConnectedToken() == TokenType.IXLEREN;
        }

        /// <summary>
        /// Checks if any supported token is connected
        /// </summary>
        /// <returns>True if any supported token is connected</returns>
        public static bool IsAnyTokenConnected()
        {
            return DetectConnectedToken() != TokenType.None;
        }

        /// <summary>
        /// Checks if the device info matches BST token
        /// </summary>
        /// <param name="deviceInfo">Device information string</param>
        /// <returns>True if matches BST token</returns>
        private static bool IsBSTToken(string deviceInfo)
        {
            if (string.IsNullOrEmpty(deviceInfo))
                return false;

            // BST token part 1: PID_0000 and VID_2C97
            bool bstPart1 = deviceInfo.Contains(TokenConstants.USB.BST.PID_1) && deviceInfo.Contains(TokenConstants.USB.BST.VID_1);
            
            // BST token part 2: PID_90CC and VID_072F
            bool bstPart2 = deviceInfo.Contains(TokenConstants.USB.BST.PID_2) && deviceInfo.Contains(TokenConstants.USB.BST.VID_2);

            // Either of the two VID/PID pairs counts as a BST token.
            return bstPart1 || bstPart2;
        }

        /// <summary>
        /// Checks if the device info matches CBS token
        /// </summary>
        /// <param name="deviceInfo">Device information string</param>
        /// <returns>True if matches CBS token</returns>
        private static bool IsCBSToken(string deviceInfo)
        {
            if (string.IsNullOrEmpty(deviceInfo))
                return false;

            // CBS/JavaCard token variations
            // PID_0603 or PID_080F with VID_096E
            return deviceInfo.Contains(TokenConstants.USB.CBS.PID_1) && deviceInfo.Contains(TokenConstants.USB.CBS.VID_1) ||
                   deviceInfo.Contains(TokenConstants.USB.CBS.PID_2) && deviceInfo.Contains(TokenConstants.USB.CBS.VID_2);
        }

        /// <summary>
        /// Checks if the device info matches IXLEREN token
        /// </summary>
        /// <param name="deviceInfo">Device information string</param>
        /// <returns>True if matches IXLEREN token</returns>
        private static bool IsIXLERENToken(string deviceInfo)
        {
            if (string.IsNullOrEmpty(deviceInfo))
                return false;

            // IXLEREN token (VID_07D4, PID_0326)
            return deviceInfo.Contains(TokenConstants.USB.IXLEREN.PID) && deviceInfo.Contains(TokenConstants.USB.IXLEREN.VID);
        }

        /// <summary>
        /// Creates a WMI event query for USB device insertion
        /// </summary>
        /// <returns>WMI event query for device insertion</returns>
        public static WqlEventQuery CreateInsertionQuery()
        {
            // The query has no device filter, so it fires for any device arrival, not only tokens.
            return new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
        }

        /// <summary>
        /// Creates a WMI event query for USB device removal
        /// </summary>
        /// <returns>WMI event query for device removal</returns>
        public static WqlEventQuery CreateRemovalQuery()
        {
            return new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
        }

        /// <summary>
        /// Token type enum
        /// </summary>
        public enum TokenType
        {
            /// <summary>
            /// None is the default value, and it covers both no match and WMI errors.
            /// </summary>
            None,
            BST,
            CBS,
            IXLEREN
        }
    }
}
