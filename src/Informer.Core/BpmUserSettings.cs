namespace Informer.Core
{
    /// <summary>
    /// Настройки пользователя, полученные со страницы BPMSoft
    /// </summary>
    public class BpmUserSettings
    {
        /// <summary>
        /// Текущий контакт
        /// </summary>
        public IContact CurrentContact { get; set; }

        /// <summary>
        /// Адрес канала сообщений
        /// </summary>
        public string WebSocketServiceUrl { get; set; }
    }
}
