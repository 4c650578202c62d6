namespace Styx.Token.UserManager.Authentication
{
    /// <summary>
    /// Типы поддерживаемых токенов
    /// </summary>
    public enum TokenType
    {
        /// <summary>
        /// ePass токены (PKCS#11)
        /// </summary>
        EPass = 0,

        /// <summary>
        /// BST токены
        /// </summary>
        BST = 1,

        /// <summary>
        /// IXLEREN токены  
        /// </summary>
        IXLEREN = 2,

        /// <summary>
        /// CBS токены (FeiTian JavaCard)
        /// </summary>
        CBS = 3,

        /// <summary>
        /// Автоматический выбор токена
        /// </summary>
        Auto = 99
    }
}
