/*
 * Logs in to the first token present in a PKCS#11 module as an ePass token and reports the outcome
 * as the exit code: 2 for wrong usage, and 1 for no token, a blocked token or a failed login. A
 * successful login exits with 0. The module is registered in a ModuleDataList under module id 2,
 * and its token slots go into a SlotDataList. The lockout state kept per token serial is checked
 * before the login and updated after it.
 */
using System;
using Styx.Cryptoki;
using Styx.Token.UserManager;
using Styx.Token.UserManager.Authentication;
using Styx.Token.UserManager.Authentication.Strategies;
using Styx.Token.UserManager.Services;

/// <summary>
/// Logs in to the first token of a PKCS#11 module with a PIN, as an ePass token:
/// mono Example.exe MODULE_PATH PIN
/// </summary>
internal static class Program
{
    private const uint EPassModuleId = 2;

    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Example.exe MODULE_PATH PIN");
            return 2;
        }

        var pkcs11 = new Pkcs11(args[0]);
        var modules = new ModuleDataList();
        // AddNewOnly returns the module's index in the list, and the indexer turns that index into
        // the node the slots hang from.
        var moduleNode = modules[modules.AddNewOnly(pkcs11, EPassModuleId)];
        var slots = new SlotDataList();
        foreach (var slot in pkcs11.GetSlotList(true))
            slots.AddNewOnly(moduleNode, slot);
        if (slots.Count == 0)
        {
            Console.WriteLine("No token found");
            return 1;
        }

        var node = slots[0];
        Console.WriteLine("Token " + node.TokenSerial + " (" + node.ModuleName + ")");
        var lockState = TokenLockoutService.GetState(node.TokenSerial);
        // Checking first means a blocked token gets no further PIN attempt.
        if (lockState.IsBlocked)
        {
            Console.WriteLine(TokenLockoutService.BlockMessage(lockState));
            return 1;
        }

        var strategy = new EPassLoginStrategy(LoggingService.Instance, new SecurityService(), slots);
        var context = new AuthenticationContext(TokenType.EPass) { SlotData = node, Pin = args[1] };
        var result = strategy.Authenticate(context);
        context.ClearSensitiveData();

        if (result.IsSuccess)
        {
            TokenLockoutService.ResetOnSuccess(node.TokenSerial);
            Console.WriteLine("Login succeeded" + (result.IsDefaultPin ? " (default PIN: change it)" : ""));
            return 0;
        }

        Console.WriteLine("Login failed: " + result.ErrorCode + ": " + result.ErrorMessage);
        // Only a wrong PIN counts toward the lockout; other errors leave the count as it is.
        if (result.ErrorCode == AuthenticationErrorCode.IncorrectPin)
        {
            var state = TokenLockoutService.RegisterWrongPin(node.TokenSerial);
            Console.WriteLine(state.IsBlocked
                ? TokenLockoutService.BlockMessage(state)
                : "Attempts left: " + state.AttemptsLeft);
        }
        return 1;
    }
}
