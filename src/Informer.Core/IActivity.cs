using System;

namespace Informer.Core
{
    /// <summary>
    /// NotificationType is the only settable member. Status, Type and Category are compared with
    /// the Guids in Constants, so they hold record identifiers, not display names.
    /// </summary>
    public interface IActivity : IEntity
    {
        /// <summary>
        /// Наименование
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Дата старта
        /// </summary>
        DateTime StartDate { get; }

        /// <summary>
        /// Дата окончания
        /// </summary>
        DateTime DueDate { get; }
        
        /// <summary>
        /// Наименование ответственного лица
        /// </summary>
        string Owner { get; }

        /// <summary>
        /// Идентификатор приоритета
        /// </summary>
        Guid Priority { get; }

        /// <summary>
        /// Идентификатор типа
        /// </summary>
        Guid Type { get; }

        /// <summary>
        /// Идентификатор статуса
        /// </summary>
        Guid Status { get; }

        /// <summary>
        /// Идентификатор автора
        /// </summary>
        Guid Author { get; }

        /// <summary>
        /// Идентификатор категории
        /// </summary>
        Guid Category { get; }

        /// <summary>
        /// Идентификатор документа
        /// </summary>
        Guid Document { get; }

        /// <summary>
        /// Тип уведомления
        /// </summary>
        ActivityNotificationState NotificationType { get; set; }

    }
}
