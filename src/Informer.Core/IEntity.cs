using System;

namespace Informer.Core
{
    /// <summary>
    /// Базовый интерфейс сущности
    /// </summary>
    public interface IEntity
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        Guid Id { get; }
    }

}
