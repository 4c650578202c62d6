/*
 * Sets up a throwaway SoftHSM2 instance once per process, then hands out the loaded module. It
 * makes a fresh temp folder with a config that names its token directory and points SOFTHSM2_CONF
 * at it. It then creates two tokens with softhsm2-util, and only after that loads the library. The
 * first access to Module does this work, and TokenSlots then registers that module and its first
 * token's slot as the program does.
 */
using System;
using System.Diagnostics;
using System.IO;
using Styx.Cryptoki;

namespace Styx.Token.UserManager.Tests
{
    /// <summary>
    /// A SoftHSM2 module with two tokens, laid out once per test run in a temp folder.
    /// </summary>
    internal static class SoftHsm
    {
        public const string Pin = "123456";
        public const uint EPassModuleId = 2;
        /// <summary>
        /// Lazy runs Load once even if several tests touch Module at the same time, and it caches
        /// any exception Load throws, so every later Module access rethrows it.
        /// </summary>
        private static readonly Lazy<Pkcs11> _module = new Lazy<Pkcs11>(Load);

        public static Pkcs11 Module => _module.Value;

        /// <summary>A new slot list holding the slot of the first token, registered as the program does.</summary>
        public static SlotDataList TokenSlots(out SlotDataNode node)
        {
            var modules = new ModuleDataList();
            var moduleNode = modules[modules.AddNewOnly(Module, EPassModuleId)];
            var slots = new SlotDataList();
            // GetSlotList(true) lists only slots that hold a token, and the first of those is
            // taken.
            node = slots[slots.AddNewOnly(moduleNode, Module.GetSlotList(true)[0])];
            return slots;
        }

        private static Pkcs11 Load()
        {
            var dir = Path.Combine(Path.GetTempPath(), "softhsm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "tokens"));
            var conf = Path.Combine(dir, "softhsm2.conf");
            File.WriteAllText(conf, "directories.tokendir = " + Path.Combine(dir, "tokens") + "\n");
            // Set before the Pkcs11 object is created, so the module reads this config rather than
            // a system-wide one.
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
            for (int i = 0; i < 2; i++)
            {
                using (var p = Process.Start(new ProcessStartInfo("softhsm2-util",
                    $"--init-token --free --label ePass{i} --pin {Pin} --so-pin 12345678") { UseShellExecute = false }))
                {
                    p.WaitForExit();
                    // A non-zero exit stops the setup, so no module is handed out with a token
                    // missing.
                    if (p.ExitCode != 0)
                        throw new InvalidOperationException("softhsm2-util failed: " + p.ExitCode);
                }
            }
            return new Pkcs11("/usr/lib/softhsm/libsofthsm2.so");
        }
    }
}
