namespace Informer.Core.Messages
{
    /// <summary>
    /// Сообщение для аутентификации
    /// </summary>
    public class AuthMessage
    {
        /// <summary>
        /// Успешная аутентификация
        /// </summary>
        public bool Success { get; }

        /// <summary>
        /// Инициализация класса AuthMessage
        /// </summary>
        public AuthMessage(bool success) => Success = success;
    }
}
