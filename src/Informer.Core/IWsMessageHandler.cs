namespace Informer.Core
{
    /// <summary>
    /// Обработчик сообщений от вебсокета
    /// </summary>
    public interface IWsMessageHadler
    {
        /// <summary>
        /// Обработать сообщение
        /// </summary>
        /// <param name="message"></param>
        void Handle(ScanMessage message);
    }
}
