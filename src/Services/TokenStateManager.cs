/*
 * Holds process-wide token and license flags in one lazily created shared object whose properties
 * any caller can read and write without locking. IsConnected carries the one side rule: setting it
 * to false clears ConnectedTokenType, so every path that disconnects also forgets the token type.
 * SetTokenConnected, Disconnect and the Reset methods update related groups of properties
 * together, while LicenseManager writes HasSoftwareLicense after activating a key.
 */
using System;
using Styx.Token.UserManager.Authentication;

namespace Styx.Token.UserManager.Services
{
    /// <summary>
    /// Centralized state manager for all token-related state.
    /// Single source of truth to eliminate scattered state variables.
    /// </summary>
    public class TokenStateManager
    {
        private static TokenStateManager _instance;
        private static readonly object _lock = new object();

        // Connection state
        private bool _isConnected;

        // Token serial numbers
        public string TokenSerialNumber { get; set; }
        public string VirtualTokenSerialNumber { get; set; }
        public string CertSerialNumber { get; set; }

        // License state
        public bool HasLicense { get; set; }
        public bool HasSoftwareLicense { get; set; }

        // Connection status
        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                _isConnected = value;
                // Reset token type if disconnected
                if (!value)
                {
                    // Only false clears the type; setting true leaves it as it was, so
                    // SetTokenConnected must assign the type itself.
                    ConnectedTokenType = null;
                }
            }
        }

        // Track operation results
        public bool HasRun { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsLoggedIn { get; set; }
        public bool IsSignatureReady { get; set; }

        // Track token state
        public bool IsDefaultPin { get; set; }
        public bool IsInitialized { get; set; }

        /// <summary>
        /// Assigning IsConnected here goes through its setter and leaves ConnectedTokenType null;
        /// IsInitialized starts as true.
        /// </summary>
        private TokenStateManager()
        {
            IsInitialized = true;
            HasRun = false;
            IsCancelled = false;
            IsLoggedIn = false;
            IsSignatureReady = false;
            IsDefaultPin = false;
            IsConnected = false;
            HasLicense = false;
            HasSoftwareLicense = false;
        }

        public static TokenStateManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // Second check under the lock, so a thread that waited does not replace an
                        // instance another thread just built.
                        if (_instance == null)
                        {
                            _instance = new TokenStateManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Reset all connection states (IsConnected, ConnectedTokenType)
        /// </summary>
        public void ResetConnectionStates()
        {
            // Goes through the IsConnected setter, which also clears ConnectedTokenType.
            IsConnected = false;
        }

        /// <summary>
        /// Reset token serial numbers
        /// </summary>
        public void ResetSerialNumbers()
        {
            // CertSerialNumber is not touched here.
            TokenSerialNumber = null;
            VirtualTokenSerialNumber = null;
        }

        /// <summary>
        /// Reset operation status (HasRun, IsCancelled, etc.)
        /// </summary>
        public void ResetOperationStatus()
        {
            HasRun = false;
            IsCancelled = false;
            IsLoggedIn = false;
            IsSignatureReady = false;
            IsDefaultPin = false;
        }

        /// <summary>
        /// Reset all state to default values
        /// </summary>
        public void ResetAll()
        {
            // The license flags and CertSerialNumber are kept; only connection, serial number and
            // operation state go back to defaults.
            ResetConnectionStates();
            ResetSerialNumbers();
            ResetOperationStatus();
            IsInitialized = true;
        }

        /// <summary>
        /// Check if any token is currently connected
        /// </summary>
        public bool IsAnyTokenConnected()
        {
            // Only one connection flag exists, so this simply mirrors IsConnected.
            return IsConnected;
        }

        /// <summary>
        /// Set token connection state with detected token type
        /// </summary>
        public void SetTokenConnected(string serialNumber, TokenType tokenType)
        {
            // Overwrites any previous serial number and type without going through Disconnect.
            IsConnected = true;
            TokenSerialNumber = serialNumber;
            ConnectedTokenType = tokenType;
        }

        /// <summary>
        /// Clear token connection state
        /// </summary>
        public void Disconnect()
        {
            // Clears the type through the setter; VirtualTokenSerialNumber and IsLoggedIn are
            // kept.
            IsConnected = false;
            TokenSerialNumber = null;
            IsSignatureReady = false;
        }

        /// <summary>
        /// Get a summary of current state for debugging
        /// </summary>
        public string GetStateSummary()
        {
            // Built only from the connection flag and three status flags; serial numbers and
            // license state are left out.
            return $"Tokens: Connected: {IsConnected}," +
                   $"Status: Logged={IsLoggedIn}, Signed={IsSignatureReady}, Init={IsInitialized}";
        }

        /// <summary>
        /// Connected token type
        /// </summary>
        public TokenType? ConnectedTokenType { get; set; }
    }
}
