/*
 * Runs OpenSCHelper against a pkcs15-init script copied from stubs/opensc into a private
 * OPENSC_HOME, with a per-run token folder in which the script keeps what it writes. The static
 * constructor sets both environment variables before any test runs. The last test swaps the script
 * for another and puts it back.
 */
using System;
using System.IO;
using Styx.Token.UserManager.Services;
using Xunit;

namespace Styx.Token.UserManager.Tests
{
    /// <summary>OpenSCHelper over the pkcs15-init stand-in in stubs/opensc; one test at a time.</summary>
    public class OpenSCTests
    {
        /// <summary>
        /// A random name keeps runs apart; the tool's home is this path plus -home.
        /// </summary>
        private static readonly string TokenDir = Path.Combine(Path.GetTempPath(), "opensc-" + Guid.NewGuid().ToString("N"));
        private static readonly string Tool = Path.Combine(TokenDir + "-home", "tools", "pkcs15-init.exe");

        /// <summary>OPENSC_HOME is a copy of stubs/opensc, so that a test can put another tool in its place.</summary>
        static OpenSCTests()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs from the test's base folder until a parent holds stubs/opensc.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "opensc")))
                dir = dir.Parent;
            Directory.CreateDirectory(Path.GetDirectoryName(Tool));
            File.Copy(Path.Combine(dir.FullName, "stubs", "opensc", "tools", "pkcs15-init.exe"), Tool);
            Environment.SetEnvironmentVariable("OPENSC_HOME", TokenDir + "-home");
            Environment.SetEnvironmentVariable("OPENSC_TOKEN_DIR", TokenDir);
        }

        private static string TempFile(string extension)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            // Each call gives a new file holding the same four bytes.
            File.WriteAllBytes(path, new byte[] { 0x30, 0x82, 0x01, 0x00 });
            return path;
        }

        [Fact]
        public void PrepareTokenWithPfxStoresTheDataObject()
        {
            Assert.True(OpenSCHelper.IsOpenSCInstalled());
            var result = OpenSCHelper.PrepareTokenWithPfxForMacOS(TempFile(".pfx"), "123456", "12345678", "My PFX");
            Assert.True(result.Success, result.Message);
            // The data object shows up as a file named data- plus the label in the token folder.
            Assert.True(File.Exists(Path.Combine(TokenDir, "data-My PFX")));
        }

        [Fact]
        public void ErrorsAreReportedAndBadInputNeverReachesTheTool()
        {
            Assert.True(OpenSCHelper.InitializeTokenForMacOS("123456", "12345678").Success);

            Assert.Equal("PIN должен содержать минимум 6 символов", OpenSCHelper.CreatePkcs15Structure("12345", "12345678").Message);
            Assert.Equal("PUK должен содержать минимум 8 символов", OpenSCHelper.CreatePkcs15Structure("123456", "1234567").Message);

            // With a wrong PIN the tool fails, and the message carries its exit code and its
            // output.
            var cert = OpenSCHelper.StoreCertificate(TempFile(".crt"), "654321");
            Assert.False(cert.Success);
            Assert.Contains("(код 1)", cert.Message);
            Assert.Contains("PIN code incorrect", cert.Message);

            Assert.StartsWith("Файл данных не найден", OpenSCHelper.StoreData("/nonexistent/x.pfx", "123456", "x").Message);
            Assert.Equal("Метка (label) обязательна для записи данных", OpenSCHelper.StoreData(TempFile(".pfx"), "123456", null).Message);
        }

        [Fact]
        public void AToolThatWritesMuchToStderrDoesNotHang()
        {
            var stubTool = File.ReadAllText(Tool);
            // The script writes 200000 bytes to stderr, more than a pipe buffer holds, before its
            // one line to stdout, so a caller that does not drain stderr while waiting would leave
            // the tool blocked.
            File.WriteAllText(Tool, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x >&2\necho erased\n");
            try
            {
                var erase = System.Threading.Tasks.Task.Run(() => OpenSCHelper.EraseToken());
                // Running on a task with a 30-second wait turns a hang into a failed assertion.
                Assert.True(erase.Wait(TimeSpan.FromSeconds(30)));
                Assert.True(erase.Result.Success);
                // Only stdout becomes the message.
                Assert.Equal("erased\n", erase.Result.Message);
            }
            finally
            {
                File.WriteAllText(Tool, stubTool);
            }
        }
    }
}
