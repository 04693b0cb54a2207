/*
 * Keeps a list of callbacks, and Publish calls each of them synchronously in the order they
 * subscribed before returning an already completed task; there is no way to unsubscribe.
 */
using Informer.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Informer
{
    /// <summary>
    /// Сервис публикации сообщений подписчикам
    /// </summary>
    public class PublishService : IPublishService
    {
        private readonly List<Action<object>> _subscribers = new List<Action<object>>();

        /// <summary>
        /// Подписаться на сообщения
        /// </summary>
        /// <param name="subscriber">Подписчик</param>
        public void Subscribe(Action<object> subscriber)
        {
            _subscribers.Add(subscriber);
        }

        /// <inheritdoc />
        public Task Publish(object message)
        {
            foreach (var subscriber in _subscribers)
            {
                // An exception from a subscriber stops the loop and is thrown out of Publish
                // itself, not through the task.
                subscriber(message);
            }
            return Task.CompletedTask;
        }
    }
}
