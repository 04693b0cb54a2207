namespace Informer.Core
{
    /// <summary>
    /// Обработчик сообщений от вебсокета
    /// </summary>
    public interface IWsMessageHandler
    {
        /// <summary>
        /// Обработать сообщение
        /// </summary>
        /// <param name="message"></param>
        void Handle(ScanMessage message);
    }
}
