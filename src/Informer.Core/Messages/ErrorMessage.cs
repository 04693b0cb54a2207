using System;

namespace Informer.Core.Messages
{
    /// <summary>
    /// Сообщение ответа об ошибке
    /// </summary>
    public class ErrorMessage
    {
        /// <summary>
        /// Ошибка
        /// </summary>
        public Exception Exception { get; }

        /// <summary>
        /// Инициализация класса ErrorMessage
        /// </summary>
        /// <param name="exception">Ошибка</param>
        public ErrorMessage(Exception exception) => Exception = exception;
    }
}
