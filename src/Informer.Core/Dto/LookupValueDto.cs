using System;

namespace Informer.Core.Dto
{
    /// <summary>
    /// Значение справочников
    /// </summary>
    public class LookupValueDto
    {
        /// <summary>
        /// Идентификатор записи
        /// </summary>
        public Guid Value { get; set; }
        /// <summary>
        /// Значение
        /// </summary>
        public string DisplayValue { get; set; }
    }
}
