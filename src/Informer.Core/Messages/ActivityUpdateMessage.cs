using System.Collections.Generic;

namespace Informer.Core.Messages
{
    /// <summary>
    /// Сообщение об обновлении активностей
    /// </summary>
    public class ActivityUpdateMessage
    {
        /// <summary>
        /// Список активностей
        /// </summary>
        public IList<IActivity> Activities { get; }

        /// <summary>
        /// Инициализация класса ActivityUpdateMessage
        /// </summary>
        /// <param name="activities">Список активностей</param>
        public ActivityUpdateMessage(IList<IActivity> activities) => Activities = activities;
    }
}
