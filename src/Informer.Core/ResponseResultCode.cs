namespace Informer.Core
{
    /// <summary>
    /// Success is value 0, so an unset code reads as success.
    /// </summary>
    public enum ResponseResultCode
    {
        /// <summary>
        /// Запрос успешно обработан
        /// </summary>
        Success,

        /// <summary>
        /// Ошибка аутентификации
        /// </summary>
        Unauthorized,

        /// <summary>
        /// истекло время выполнения запроса
        /// </summary>
        GatewayTimeout,

        /// <summary>
        /// Произошла ошибка на сервере
        /// </summary>
        Error
    }
}
