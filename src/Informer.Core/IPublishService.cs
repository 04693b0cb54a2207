using System.Threading.Tasks;

namespace Informer.Core
{
    /// <summary>
    /// Returns a Task, but WebSocketChannel calls Publish without awaiting it.
    /// </summary>
    public interface IPublishService
    {
        /// <summary>
        /// Публиковать сообщение подписчикам
        /// </summary>
        /// <param name="message">Сообщение</param>
        Task Publish(object message);
    }
}
