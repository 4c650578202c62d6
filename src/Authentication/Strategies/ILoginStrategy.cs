using System.Security.Principal;
using Styx.Token.UserManager.Authentication;

namespace Styx.Token.UserManager.Authentication.Strategies
{
    /// <summary>
    /// Интерфейс стратегии аутентификации для различных типов токенов
    /// </summary>
    public interface ILoginStrategy
    {
        /// <summary>
        /// Тип токена, который поддерживает данная стратегия
        /// </summary>
        TokenType TokenType { get; }

        /// <summary>
        /// Проверяет доступность токена данного типа в системе
        /// </summary>
        /// <returns>True, если токен доступен</returns>
        bool IsTokenAvailable();

        /// <summary>
        /// Попытка автоматического входа с сохраненным PIN кодом
        /// </summary>
        /// <param name="context">Контекст аутентификации</param>
        /// <returns>Результат аутентификации</returns>
        AuthenticationResult TryAutoLogin(AuthenticationContext context);

        /// <summary>
        /// Попытка аутентификации с заданным PIN кодом
        /// </summary>
        /// <param name="context">Контекст аутентификации с PIN кодом</param>
        /// <returns>Результат аутентификации</returns>
        AuthenticationResult Authenticate(AuthenticationContext context);

        /// <summary>
        /// Получает информацию для отображения пользователю
        /// </summary>
        /// <param name="context">Контекст аутентификации</param>
        /// <returns>Информация о токене для отображения</returns>
        TokenDisplayInfo GetDisplayInfo(AuthenticationContext context);

        /// <summary>
        /// Проверяет является ли PIN код стандартным/небезопасным
        /// </summary>
        /// <param name="pin">PIN код для проверки</param>
        /// <returns>True, если PIN стандартный</returns>
        bool IsDefaultPin(string pin);
    }
}
