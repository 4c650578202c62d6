/*
 * Builds each AuthenticationResult factory output, an AuthenticationContext and a
 * TokenDisplayInfo, only to exercise their construction; it asserts nothing.
 */
using System;
using Styx.Token.UserManager.Authentication;
using Styx.Token.UserManager.Authentication.Strategies;

namespace Styx.Token.UserManager.Authentication.Test
{
    /// <summary>
    /// Простой тест для проверки компиляции типов
    /// </summary>
    internal class CompilationTest
    {
        public void TestTypes()
        {
            // Проверяем создание результатов
            var successResult = AuthenticationResult.CreateSuccess(TokenType.BST, "12345");
            var failureResult = AuthenticationResult.CreateFailure(AuthenticationErrorCode.IncorrectPin, "Test error");
            var cancelledResult = AuthenticationResult.CreateCancelled();
            
            // Проверяем контекст
            var context = new AuthenticationContext(TokenType.BST)
            {
                Pin = "test"
            };
            // Runs the clearing call on a context that actually holds a PIN, so that path is
            // exercised too.
            context.ClearSensitiveData();
            
            // Проверяем TokenDisplayInfo
            var displayInfo = new TokenDisplayInfo
            {
                TokenTypeName = "Test",
                TokenSerial = "123",
                ModuleName = "Test Module",
                Description = "Test Description"
            };
            
            // Printed on every run; reaching this line only means that nothing above threw.
            Console.WriteLine("Compilation test passed!");
        }
    }
}
