namespace Informer.Core
{
    /// <summary>
    /// Настройки хранящиеся между сессиями
    /// </summary>
    public interface ISettings
    {
        /// <summary>
        /// Login
        /// </summary>
        string Login { get; }

        /// <summary>
        /// Пароль Зашифрованный
        /// </summary>
        string Password { get; }

        /// <summary>
        /// Url сервера
        /// </summary>
        string Uri { get; }

        /// <summary>
        /// Тип аутентификации
        /// </summary>
        AuthType AuthType { get; }

        /// <summary>
        /// Настройки валидны
        /// </summary>
        bool Valid { get; }
    }
}
