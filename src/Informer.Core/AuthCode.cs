namespace Informer.Core
{
    /// <summary>
    /// Success is value 0, so default(AuthCode) reads as a successful result rather than an error.
    /// </summary>
    public enum AuthCode
    {
        /// <summary>
        /// Успешная аутентификация
        /// </summary>
        Success,

        /// <summary>
        /// Ошибка аутентификации
        /// </summary>
        Error,

        /// <summary>
        /// Неправильный логин или Пароль
        /// </summary>
        InCorrectLoginPassword,

        /// <summary>
        /// Сервер недоступен
        /// </summary>
        ServerUnavailable
    }

    /// <summary>
    /// Unsuccess is value 0, so an unset AuthState means failure.
    /// </summary>
    public enum AuthState
    {
        /// <summary>
        /// Неуспешно
        /// </summary>
        Unsuccess,

        /// <summary>
        /// Успешно
        /// </summary>
        Success
    }

    /// <summary>
    /// Form is value 0 and is the default when no type is given.
    /// </summary>
    public enum AuthType
    {
        /// <summary>
        /// Форма
        /// </summary>
        Form,

        /// <summary>
        /// Ntlm
        /// </summary>
        Ntlm
    }
}
