/*
 * Tests three services against controlled inputs. Token type detection reads a fake USB device
 * tree named by STYX_USB_DEVICES. Licence checks must fail for a missing, malformed or foreign
 * key. TokenStateManager must follow connect and disconnect. LicenseManager and TokenStateManager
 * are shared singletons, so these tests change process-wide state and registry values.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Styx.Token.UserManager.Authentication;
using Styx.Token.UserManager.Services;
using Xunit;

namespace Styx.Token.UserManager.Tests
{
    /// <summary>What WMI answers, through its stand-in; the tests of one class run one at a time.</summary>
    public class UsbAndLicenseTests
    {
        /// <summary>
        /// The row with a known vendor but an unlisted product expects None, so a match needs both
        /// ids.
        /// </summary>
        [Theory]
        [InlineData("2c97", "0000", UsbDeviceHelper.TokenType.BST)]
        [InlineData("072f", "90cc", UsbDeviceHelper.TokenType.BST)]
        [InlineData("096e", "0603", UsbDeviceHelper.TokenType.CBS)]
        [InlineData("096e", "080f", UsbDeviceHelper.TokenType.CBS)]
        [InlineData("07d4", "0326", UsbDeviceHelper.TokenType.IXLEREN)]
        [InlineData("096e", "0000", UsbDeviceHelper.TokenType.None)]
        public void DetectConnectedTokenTellsTheTokenByItsIds(string vid, string pid, UsbDeviceHelper.TokenType expected)
        {
            var devices = Path.Combine(Path.GetTempPath(), "usb-" + Guid.NewGuid().ToString("N"));
            // Each entry gives a folder name, a vendor id and a product id. The first device is
            // always present, so detection must pick the token out from among several devices.
            foreach (var device in new[] { new[] { "usb1", "1d6b", "0002" }, new[] { "1-2", vid, pid } })
            {
                var dir = Directory.CreateDirectory(Path.Combine(devices, device[0])).FullName;
                File.WriteAllText(Path.Combine(dir, "idVendor"), device[1] + "\n");
                File.WriteAllText(Path.Combine(dir, "idProduct"), device[2] + "\n");
            }
            // An interface folder with no id files sits beside the device, and detection must
            // still give the expected type.
            Directory.CreateDirectory(Path.Combine(devices, "1-2:1.0"));
            Environment.SetEnvironmentVariable("STYX_USB_DEVICES", devices);
            try
            {
                Assert.Equal(expected, UsbDeviceHelper.DetectConnectedToken());
            }
            finally
            {
                // Cleared in finally so a failed assertion doesn't leave later tests reading this
                // temp folder.
                Environment.SetEnvironmentVariable("STYX_USB_DEVICES", null);
            }
        }

        [Fact]
        public void LicenceStaysRefusedWithoutAValidKey()
        {
            var licence = LicenseManager.Instance;
            Assert.Matches("^[0-9a-f]{64}$", licence.HWID);
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\SyrerelTech\StyxTokenManager"))
                key.DeleteValue("LicenseKey", false);
            licence.ValidateLicense();
            Assert.False(licence.IsLicenseValid);

            Assert.False(licence.ActivateLicense("not Base64!"));
            // Base64 text that is too short to be a key is refused just as plain non-Base64 text
            // is.
            Assert.False(licence.ActivateLicense(Convert.ToBase64String(new byte[] { 1, 2, 3 })));

            TokenStateManager.Instance.HasSoftwareLicense = true;
            // This key is well formed but issued for a hardware id other than this machine's, so
            // activation must fail and also clear the flag set just before.
            var otherMachine = LicenseManager.GenerateLicenseKey(new string('0', 64), DateTime.Today.AddDays(30), "key");
            Assert.False(licence.ActivateLicense(otherMachine));
            Assert.False(TokenStateManager.Instance.HasSoftwareLicense);
            Assert.Null(licence.ExpiryDate);
        }

        [Fact]
        public void TokenStateFollowsTheConnection()
        {
            var state = TokenStateManager.Instance;
            state.SetTokenConnected("SN1", TokenType.EPass);
            Assert.True(state.IsAnyTokenConnected());
            Assert.Equal(TokenType.EPass, state.ConnectedTokenType);

            state.Disconnect();
            Assert.False(state.IsAnyTokenConnected());
            Assert.Null(state.ConnectedTokenType);
            // Disconnect clears the type and the serial as well as the connected state.
            Assert.Null(state.TokenSerialNumber);
        }
    }
}
